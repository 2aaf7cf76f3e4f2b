/*
 * Turns incoming jobs into action plans. Each plan carries a class, a rule key and approval flags,
 * plus a Run delegate that does the work only when called. Argument checks happen while planning,
 * so a bad job fails with a ToolException before anything runs. Hook plans look up the matching
 * hook groups, run their commands at the same time as child processes (Git Bash if found, else
 * PowerShell), and collect bounded output. MCP plans pass JSON-RPC messages to the McpHost. Server
 * add and remove rewrite mcp.json under a lock and then close live connections, so the next use
 * picks up the new entry. The smaller types are helpers for MCP connections: error types, text
 * expansion, id parsing and a bounded stderr buffer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Microsoft.Win32;

/// <summary>
/// Owns the plugin manager, discovery and MCP host. Each public Plan method checks one kind of job
/// and returns its ActionPlan.
/// </summary>
internal sealed class Extensions {
    private readonly Settings settings;
    private readonly FileTools files;
    public readonly PluginManager Plugins;
    public readonly Discovery Discovery;
    public readonly McpHost Mcp;
    /// <summary>
    /// Only one read-modify-write of mcp.json runs at a time through this instance.
    /// </summary>
    private readonly object configGate=new object();

    /// <summary>
    /// Discovery and McpHost get the same settings, files and PluginManager objects that this class
    /// keeps. When a plugin changes, the MCP connections whose config Source is "plugin:" plus that
    /// id are closed. For example, a change to plugin "abc" closes every connection with Source
    /// "plugin:abc".
    /// </summary>
    public Extensions(Settings settings,FileTools files){
        this.settings=settings;
        this.files=files;
        Plugins=new PluginManager();
        Discovery=new Discovery(settings,Plugins);
        Mcp=new McpHost(files);
        Plugins.PluginChanged += delegate(string id){Mcp.Close(delegate(McpConfig config){return config.Source=="plugin:"+id;});};
    }

    /// <summary>
    /// Errors from disposing the MCP host are swallowed, so shutdown goes on.
    /// </summary>
    public void Shutdown(){
        try{Mcp.Dispose();}catch(Exception){}
    }

    /// <summary>
    /// The job is not read. The context is built only when Run is invoked, not while planning.
    /// </summary>
    public ActionPlan PlanContext(Job job){
        var plan=new ActionPlan();
        plan.Class=ToolClass.Read;
        plan.Kind="read";
        plan.Label="context";
        plan.RuleKey="read";
        plan.Run=delegate(CancellationToken cancel){return Discovery.Context(cancel);};
        return plan;
    }

    /// <summary>
    /// The event name must be one of Discovery.Events. tool_names may be absent or null; if
    /// present, it must be a list. The payload is serialized once here, so every hook of the event
    /// gets the same text. No approval is asked, but the plan is refused in read-only mode.
    /// </summary>
    public ActionPlan PlanHook(Job job){
        string name=Arg.Required(job.Args,"event");
        if(!Discovery.Events.Contains(name))throw new ToolException("不认识的 hook 事件："+name,"invalid_arguments");
        var tools=new List<string>();
        object listed;
        if(job.Args.TryGetValue("tool_names",out listed)&&listed!=null){
            IList array=listed as IList;
            if(array==null)throw new ToolException("tool_names 应该是文字数组。","invalid_arguments");
            // Entries that are not strings are skipped silently, not refused.
            foreach(object item in array)if(item is string)tools.Add((string)item);
        }
        object raw;
        // A missing or null payload is serialized from an empty dictionary.
        if(!job.Args.TryGetValue("payload",out raw)||raw==null)raw=new Dictionary<string,object>();
        string payload=Json.Serialize(raw);
        var plan=new ActionPlan();
        plan.Class=ToolClass.Execute;
        plan.Kind="hook";
        plan.Label=name;
        plan.RuleKey="hook:"+name;
        plan.NoApproval=true;
        plan.DenyWhenReadOnly=true;
        plan.Run=delegate(CancellationToken cancel){return RunHooks(name,tools,payload,cancel);};
        return plan;
    }

    /// <summary>
    /// Only these events filter groups by their matcher. For any other event, every group
    /// registered for that event runs.
    /// </summary>
    private static readonly HashSet<string> ToolEvents=new HashSet<string>{"PreToolUse","PostToolUse"};

    /// <summary>
    /// A null, empty or "*" matcher matches everything. Otherwise the matcher is anchored as a
    /// whole-name regex, so "Read|Write" matches "Write" but "Read" does not match "ReadFile". A
    /// matcher that is not a valid regex falls back to exact string equality. With an empty tool
    /// list, only the wildcard cases return true.
    /// </summary>
    public static bool Matches(string matcher,List<string> tools){
        if(string.IsNullOrEmpty(matcher)||matcher=="*")return true;
        Regex regex=null;
        try{regex=new Regex("^(?:"+matcher+")$",RegexOptions.CultureInvariant,TimeSpan.FromSeconds(1));}catch(ArgumentException){}
        foreach(string tool in tools){
            if(regex==null?tool==matcher:SafeMatch(regex,tool))return true;
        }
        return false;
    }

    // A regex that cannot finish on an ordinary tool name is the same as no match.
    private static bool SafeMatch(Regex regex,string text){
        try{return regex.IsMatch(text);}catch(RegexMatchTimeoutException){return false;}
    }

    private object RunHooks(string name,List<string> tools,string payload,CancellationToken cancel){
        // Scan(false) runs on every call, so hooks are read fresh each time, not from the plan.
        var groups=Discovery.Scan(false).Hooks.Where(delegate(HookGroup group){return group.Event==name&&(!ToolEvents.Contains(name)||Matches(group.Matcher,tools));}).ToList();
        // Every matching command of one event runs at the same time.
        var planned=new List<KeyValuePair<HookGroup,HookCommand>>();
        // Only entries of type "command" with a non-blank command run. Other hook types are
        // ignored.
        foreach(HookGroup group in groups)foreach(HookCommand hook in group.Hooks)if(hook.Type=="command"&&!string.IsNullOrWhiteSpace(hook.Command))planned.Add(new KeyValuePair<HookGroup,HookCommand>(group,hook));
        string project=settings.ProjectFolder;
        string directory=files.DefaultDirectory();
        // The tasks array keeps the planned order, so results line up with the group and command
        // order.
        var tasks=new Task<object>[planned.Count];
        for(int i=0;i<planned.Count;i++){
            var item=planned[i];
            tasks[i]=Task.Run<object>(delegate{return RunHook(item.Key,item.Value,payload,project,directory,cancel);});
        }
        // Faults are reported per task below, not thrown here. A cancelled RunHook throws, and the
        // token check that follows rethrows cancellation for the whole run.
        try{Task.WaitAll(tasks);}catch(AggregateException){}
        cancel.ThrowIfCancellationRequested();
        var results=new List<object>();
        foreach(Task<object> task in tasks){
            // A task that faulted or never ran still adds an entry, with exit_code -1 and the
            // inner exception message as stderr. The keys match the entries a normal run returns.
            if(task.Status==TaskStatus.RanToCompletion)results.Add(task.Result);
            else results.Add(new Dictionary<string,object>{{"source",""},{"command",""},{"exit_code",-1},{"stdout",""},{"stderr",task.Exception==null?"hook 没有运行。":task.Exception.InnerException.Message},{"timed_out",false}});
        }
        Dictionary<string,object> output=Result.Ok();
        output["results"]=results.ToArray();
        return output;
    }

    /// <summary>
    /// The test override wins ("none" means no bash). Then candidates are tried in order: the
    /// environment variable, folders near git on PATH, the Program Files roots and the per-user
    /// Programs folder. The first existing file wins. Errors from a bad path only skip that
    /// candidate.
    /// </summary>
    public static string GitBashPath(){
        if(Program.TestGitBash!=null)return Program.TestGitBash=="none"?null:Program.TestGitBash;
        var candidates=new List<string>();
        string environment=Environment.GetEnvironmentVariable("CLAUDE_CODE_GIT_BASH_PATH");
        // Surrounding spaces and double quotes are stripped from the variable's value.
        if(!string.IsNullOrWhiteSpace(environment))candidates.Add(environment.Trim().Trim('"'));
        string git=SystemTools.FindOnPath("git");
        // Up to three levels are tried, starting at git's own folder. For C:\Git\cmd\git.exe the
        // candidates are C:\Git\cmd\bin\bash.exe, C:\Git\bin\bash.exe and C:\bin\bash.exe.
        if(git!=null){string dir=Path.GetDirectoryName(git);for(int level=0;level<3&&!string.IsNullOrEmpty(dir);level++,dir=Path.GetDirectoryName(dir))candidates.Add(Path.Combine(dir,"bin","bash.exe"));}
        foreach(string name in new[]{"ProgramW6432","ProgramFiles","ProgramFiles(x86)"}){
            string root=Environment.GetEnvironmentVariable(name);
            if(!string.IsNullOrEmpty(root))candidates.Add(Path.Combine(root,"Git","bin","bash.exe"));
        }
        string local=Environment.GetEnvironmentVariable("LOCALAPPDATA");
        if(!string.IsNullOrEmpty(local))candidates.Add(Path.Combine(local,"Programs","Git","bin","bash.exe"));
        // Anything under the Windows folder is skipped, so System32\bash.exe is never taken.
        string windows=Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        foreach(string raw in candidates){
            try{
                string full=Path.GetFullPath(raw);
                // A backslash is appended to the Windows folder before the prefix check, so a
                // sibling such as C:\WindowsApps is not taken as being inside C:\Windows.
                if(!string.IsNullOrEmpty(windows)&&full.StartsWith(windows.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase))continue;
                if(File.Exists(full))return full;
            }catch(Exception){}
        }
        return null;
    }

    // bash.exe and powershell.exe do not take every argument the same way (a Windows path with colons, for one),
    // so the command itself goes through an environment variable and a base64 script.
    private static ProcessStartInfo HookProcess(string command){
        // Bash expands the variable inside eval, so the command text never passes through
        // command-line quoting.
        string bash=GitBashPath();
        if(bash!=null){
            var info=new ProcessStartInfo(bash,"-c \"eval \\\"$NETACCESS_HOOK_COMMAND\\\"\"");
            info.EnvironmentVariables["NETACCESS_HOOK_COMMAND"]=command;
            return info;
        }
        // The script switches console input and output to UTF-8 without a BOM and hides progress
        // output. It resets LASTEXITCODE so that a nonzero code from the last native program
        // becomes the process exit code. -EncodedCommand takes base64 of UTF-16LE text, which is
        // why Encoding.Unicode is used.
        var text=new StringBuilder();
        text.Append("$ProgressPreference = 'SilentlyContinue'\n");
        text.Append("try { [Console]::InputEncoding = New-Object System.Text.UTF8Encoding($false) } catch {}\n");
        text.Append("try { [Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false) } catch {}\n");
        text.Append("$OutputEncoding = New-Object System.Text.UTF8Encoding($false)\n");
        text.Append("$global:LASTEXITCODE = 0\n");
        text.Append(command).Append('\n');
        text.Append("if ($global:LASTEXITCODE) { exit $global:LASTEXITCODE }\n");
        string encoded=Convert.ToBase64String(Encoding.Unicode.GetBytes(text.ToString()));
        return new ProcessStartInfo(ShellTool.PowerShellPath,"-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "+encoded);
    }

    /// <summary>
    /// Starts one hook process, feeds it the payload on stdin, and waits until it exits, times out
    /// or is cancelled. It returns a result dictionary, or throws OperationCanceledException if
    /// cancelled.
    /// </summary>
    private static object RunHook(HookGroup group,HookCommand hook,string payload,string project,string directory,CancellationToken cancel){
        var info=HookProcess(hook.Command);
        info.UseShellExecute=false;
        info.CreateNoWindow=true;
        info.RedirectStandardInput=true;
        info.RedirectStandardOutput=true;
        info.RedirectStandardError=true;
        info.StandardOutputEncoding=new UTF8Encoding(false);
        info.StandardErrorEncoding=new UTF8Encoding(false);
        // If the default directory does not exist, the hook runs in the user profile folder.
        info.WorkingDirectory=Directory.Exists(directory)?directory:Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        info.EnvironmentVariables["NETACCESS_HELPER"]="1";
        // The project folder variable falls back to the working directory when no project is set.
        info.EnvironmentVariables["CLAUDE_PROJECT_DIR"]=project??info.WorkingDirectory;
        if(!string.IsNullOrEmpty(group.Root))info.EnvironmentVariables["CLAUDE_PLUGIN_ROOT"]=group.Root;
        bool timedOut=false,cancelled=false,outCut=false,errCut=false;int code=-1;string output="",error="";
        using(Process process=Process.Start(info)){
            // stdout and stderr are drained at the same time, each capped at 65536. That keeps a
            // chatty child from blocking on a full pipe, and the callbacks record whether text was
            // cut.
            Task<string> outTask=ProcessText.ReadBounded(process.StandardOutput,65536,delegate(bool cut){outCut=cut;});
            Task<string> errTask=ProcessText.ReadBounded(process.StandardError,65536,delegate(bool cut){errCut=cut;});
            // The payload is written on its own task, then stdin is closed so the child sees end
            // of input. Write errors are ignored, since a child may exit without reading.
            Task feeding=Task.Run(delegate{
                try{byte[] bytes=new UTF8Encoding(false).GetBytes(payload);process.StandardInput.BaseStream.Write(bytes,0,bytes.Length);process.StandardInput.BaseStream.Flush();}catch(Exception){}
                try{process.StandardInput.Close();}catch(Exception){}
            });
            Stopwatch timer=Stopwatch.StartNew();
            // Polls every 100 ms. Cancellation is checked before the timeout, and either one kills
            // the whole process tree. hook.Timeout is in seconds.
            while(!process.WaitForExit(100)){
                if(cancel.IsCancellationRequested){cancelled=true;Native.KillTree(process.Id);break;}
                if(timer.Elapsed.TotalSeconds>hook.Timeout){timedOut=true;Native.KillTree(process.Id);break;}
            }
            // Each wait after exit or kill is bounded, so a stuck pipe reader cannot hang the hook
            // run.
            process.WaitForExit(3000);outTask.Wait(2000);errTask.Wait(500);feeding.Wait(500);
            // The exit code is kept only on a normal exit. A timed-out or cancelled hook keeps -1.
            if(process.HasExited&&!timedOut&&!cancelled)code=process.ExitCode;
            if(outTask.IsCompleted)output=outTask.Result;
            if(errTask.IsCompleted)error=errTask.Result;
        }
        // Thrown after the process is disposed, so RunHooks sees a faulted task.
        if(cancelled)throw new OperationCanceledException();
        var result=new Dictionary<string,object>{{"source",group.Source},{"command",hook.Command},{"exit_code",code},{"stdout",output},{"stderr",error},{"timed_out",timedOut}};
        // Truncation keys appear only when output was actually cut.
        if(outCut)result["stdout_truncated"]=true;
        if(errCut)result["stderr_truncated"]=true;
        return result;
    }

    /// <summary>
    /// The message must be a dictionary with a method, and the server must be found in a fresh
    /// scan. SSE servers and any type other than stdio or http are refused at planning time.
    /// </summary>
    public ActionPlan PlanMcp(Job job){
        string name=Arg.Required(job.Args,"server");
        object raw;
        var message=job.Args.TryGetValue("message",out raw)?raw as Dictionary<string,object>:null;
        if(message==null)throw new ToolException("message 应该是一条 JSON-RPC 消息。","invalid_arguments");
        string method=Json.Str(message,"method");
        if(string.IsNullOrEmpty(method))throw new ToolException("message 缺少 method。","invalid_arguments");
        McpConfig config=Discovery.Scan(false).FindMcp(name);
        if(config==null)throw new ToolException("这台电脑上没有名为 "+name+" 的 MCP 服务器。","not_found");
        if(config.Type=="sse")throw new ToolException("MCP 服务器 "+name+" 使用旧的 SSE 传输方式，NetAccess 助手不支持。","unsupported");
        if(config.Type!="stdio"&&config.Type!="http")throw new ToolException("MCP 服务器 "+name+" 的类型 "+config.Type+" 不受支持。","unsupported");
        var plan=new ActionPlan();
        plan.Kind="mcp";
        plan.Run=delegate(CancellationToken cancel){return Mcp.Handle(config,message,cancel);};
        if(method=="tools/call"){
            string tool=Json.Str(Json.Child(message,"params"),"name");
            if(string.IsNullOrEmpty(tool))throw new ToolException("tools/call 缺少工具名称。","invalid_arguments");
            // The class comes from the host's read-only check. The rule key is per server and
            // tool: server "files" with tool "read_file" gives "mcp:files:read_file".
            plan.Class=Mcp.IsReadOnly(name,tool)?ToolClass.Read:ToolClass.Execute;
            plan.Label=name+"："+tool;
            plan.RuleKey="mcp:"+name+":"+tool;
            plan.DenyWhenReadOnly=true;
        } else {
            // The startup handshake runs before any tool is in use; a pure reader may still list the server's tools.
            plan.Class=ToolClass.Read;
            plan.Label=name+"："+method;
            plan.RuleKey="read";
            plan.NoApproval=true;
        }
        return plan;
    }

    private static string McpFile{get{return Path.Combine(Discovery.ClaudeDirectory,"mcp.json");}}
    /// <summary>
    /// Allows 1 to 40 ASCII letters, digits, underscores or hyphens. \A and \z anchor the whole
    /// string; unlike $, \z does not accept a trailing newline.
    /// </summary>
    private static readonly Regex ServerName=new Regex("\\A[A-Za-z0-9_-]{1,40}\\z");

    /// <summary>
    /// "list" needs no name. "add" checks the config now through CleanServer, so a bad config fails
    /// before approval. "remove" asks no approval. The name is checked before the action, so an
    /// unknown action with a bad name reports the name error.
    /// </summary>
    public ActionPlan PlanMcpServers(Job job){
        string action=Arg.Required(job.Args,"action");
        if(action=="list")return new ActionPlan{Class=ToolClass.Read,Kind="read",Label="mcp servers",RuleKey="read",Run=delegate(CancellationToken cancel){
            Dictionary<string,object> result=Result.Ok();
            result["servers"]=Discovery.Scan(false).Mcp.ToDictionary(delegate(McpConfig item){return item.Name;},delegate(McpConfig item){return (object)item.ToJson(true);});
            return result;
        }};
        string name=Arg.Required(job.Args,"name");
        if(!ServerName.IsMatch(name))throw new ToolException("MCP 服务器名称只能用字母、数字、_ 和 -（最多 40 个字符）。","invalid_arguments");
        object raw;
        var config=job.Args.TryGetValue("config",out raw)?raw as Dictionary<string,object>:null;
        if(action=="add"){
            var clean=CleanServer(config);
            return new ActionPlan{Class=ToolClass.Edit,Kind="mcp",Label="添加 MCP 服务器 "+name,RuleKey="mcp-config",Run=delegate(CancellationToken cancel){return ChangeServers(name,clean);}};
        }
        if(action=="remove")return new ActionPlan{Class=ToolClass.Edit,Kind="mcp",Label="删除 MCP 服务器 "+name,RuleKey="mcp-config",NoApproval=true,Run=delegate(CancellationToken cancel){return ChangeServers(name,null);}};
        throw new ToolException("device_mcp_servers 的 action 只能是 list、add 或 remove。","invalid_arguments");
    }

    // env and headers are string tables; other value types are refused.
    private static Dictionary<string,string> Strings(Dictionary<string,object> config,string key){
        object raw;
        var table=new Dictionary<string,string>();
        if(config==null||!config.TryGetValue(key,out raw)||raw==null)return table;
        var map=raw as Dictionary<string,object>;
        if(map==null)throw new ToolException(key+" 应该是 名称→文字 的对象。","invalid_arguments");
        foreach(var pair in map){if(!(pair.Value is string))throw new ToolException(key+" 里的值必须是文字。","invalid_arguments");table[pair.Key]=(string)pair.Value;}
        return table;
    }

    // Known keys only, so a bad UI payload cannot plant anything else in the config file.
    private static Dictionary<string,object> CleanServer(Dictionary<string,object> config){
        if(config==null)throw new ToolException("缺少 config。","invalid_arguments");
        string type=Json.Str(config,"type")??"stdio";
        if(type=="stdio"){
            string command=Json.Str(config,"command");
            if(string.IsNullOrWhiteSpace(command))throw new ToolException("stdio 型 MCP 服务器需要 command。","invalid_arguments");
            var list=new List<object>();
            object raw;
            if(config.TryGetValue("args",out raw)&&raw!=null){IList array=raw as IList;if(array==null)throw new ToolException("args 应该是文字数组。","invalid_arguments");foreach(object item in array){if(!(item is string))throw new ToolException("args 只能包含文字。","invalid_arguments");list.Add(item);}}
            return new Dictionary<string,object>{{"type","stdio"},{"command",command},{"args",list.ToArray()},{"env",Strings(config,"env").ToDictionary(delegate(KeyValuePair<string,string> item){return item.Key;},delegate(KeyValuePair<string,string> item){return (object)item.Value;})}};
        }
        if(type=="http"){
            string url=Json.Str(config,"url");Uri parsed;
            if(url==null||!Uri.TryCreate(url,UriKind.Absolute,out parsed)||(parsed.Scheme!="https"&&(parsed.Scheme!="http"||!parsed.IsLoopback)))throw new ToolException("http 型 MCP 服务器需要 https:// 地址（本机测试可用 http://127.0.0.1）。","invalid_arguments");
            return new Dictionary<string,object>{{"type","http"},{"url",url},{"headers",Strings(config,"headers").ToDictionary(delegate(KeyValuePair<string,string> item){return item.Key;},delegate(KeyValuePair<string,string> item){return (object)item.Value;})}};
        }
        throw new ToolException("MCP 服务器类型只能是 stdio 或 http。","invalid_arguments");
    }

    /// <summary>
    /// Adding always writes the file. Removing writes only if the name was there. A missing file
    /// starts as an empty object. Live connections with that name are closed after the lock is
    /// released, so the next message starts from the new entry. "removed" appears in the result
    /// only for removals.
    /// </summary>
    private object ChangeServers(string name,Dictionary<string,object> config){
        bool removed=false;
        lock(configGate){
            var file=Json.ReadFile(McpFile)??new Dictionary<string,object>();
            var servers=Json.Child(file,"mcpServers")??new Dictionary<string,object>();
            if(config==null)removed=servers.Remove(name);else servers[name]=config;
            file["mcpServers"]=servers;
            if(config!=null||removed)Json.WriteFile(McpFile,file);
        }
        Mcp.Close(delegate(McpConfig item){return item.Name==name;});
        var result=Result.Ok();
        result["name"]=name;
        if(config==null)result["removed"]=removed;
        return result;
    }

    /// <summary>
    /// List actions are read-class and allowed while paused. Other actions are execute-class,
    /// refused in read-only mode only when they change the computer. The label adds the first of
    /// plugin, id or repo that is given.
    /// </summary>
    public ActionPlan PlanPlugins(Job job){
        string action=Arg.Required(job.Args,"action");
        var args=job.Args;
        var plan=new ActionPlan();
        plan.Kind=PluginManager.ChangesComputer(action)?"plugin":"read";
        plan.Label=action;
        plan.RuleKey="plugin";
        plan.NoApproval=true;
        plan.Run=delegate(CancellationToken cancel){return Plugins.Handle(action,args,cancel);};
        if(PluginManager.ListAction(action)){plan.Class=ToolClass.Read;plan.AllowWhenPaused=true;}
        else{
            plan.Class=ToolClass.Execute;
            plan.DenyWhenReadOnly=PluginManager.ChangesComputer(action);
            string target=Arg.Str(args,"plugin",null)??Arg.Str(args,"id",null)??Arg.Str(args,"repo",null);
            if(target!=null)plan.Label=action+" "+target;
        }
        return plan;
    }
}

internal sealed class McpException : Exception {
    public readonly string Stderr;
    /// <summary>
    /// A null stderr is stored as an empty string.
    /// </summary>
    public McpException(string message,string stderr):base(message){Stderr=stderr??"";}
}

/// <summary>
/// Carries no data; only its type tells callers what happened.
/// </summary>
internal sealed class McpSessionExpired : Exception {}

internal static class McpText {
    /// <summary>
    /// Replaces ${NAME} and ${NAME:-default} with environment values. An unset or empty variable
    /// gives the default, or "" when there is none. Names must start with a letter or underscore;
    /// any other ${...} stays as text. Example: ${TOKEN:-none} with TOKEN unset becomes "none".
    /// </summary>
    public static string Expand(string value){
        if(string.IsNullOrEmpty(value)||value.IndexOf("${",StringComparison.Ordinal)<0)return value;
        return Regex.Replace(value,@"\$\{([A-Za-z_][A-Za-z0-9_]*)(?::-([^}]*))?\}",
            delegate(Match match){
                string found=Environment.GetEnvironmentVariable(match.Groups[1].Value);
                if(!string.IsNullOrEmpty(found))return found;
                return match.Groups[2].Success?match.Groups[2].Value:"";
            });
    }

    /// <summary>
    /// Reads the id as a number, or as a numeric string: "7" becomes 7. A missing id, or any other
    /// form, gives null.
    /// </summary>
    public static long? Id(Dictionary<string,object> message){
        if(message==null)return null;
        object raw;
        if(!message.TryGetValue("id",out raw))return null;
        long? number=Arg.Number(raw);
        if(number.HasValue)return number;
        long literal;
        if(raw is string&&long.TryParse((string)raw,out literal))return literal;
        return null;
    }

    /// <summary>
    /// The id is passed through as given, including null.
    /// </summary>
    public static Dictionary<string,object> Error(object id,int code,string message){
        return new Dictionary<string,object>{{"jsonrpc","2.0"},{"id",id},{"error",new Dictionary<string,object>{{"code",code},{"message",message}}}};
    }
}

/// <summary>Keeps the last stretch of stderr text; noisy plugin servers must not grow memory forever.</summary>
internal sealed class TextTail {
    private readonly int limit;
    private readonly StringBuilder text=new StringBuilder();
    public TextTail(int limit){this.limit=limit;}

    /// <summary>
    /// Each append adds a newline, then trims from the front so only the last limit characters
    /// stay. With a limit of 10 and 12 characters held, the first 2 are removed. The lock keeps
    /// appends and ToString from interleaving.
    /// </summary>
    public void Append(string line){
        lock(text){
            text.Append(line).Append('\n');
            if(text.Length>limit)text.Remove(0,text.Length-limit);
        }
    }

    public override string ToString(){lock(text)return text.ToString();}
}

/// <summary>
/// One MCP server process or connection.
/// </summary>
internal abstract class McpConnection:IDisposable {
    public readonly McpConfig Config;
    /// <summary>
    /// Computed once from the config at construction.
    /// </summary>
    public readonly string Fingerprint;
    public readonly object InitGate=new object();
    public Dictionary<string,object> InitializeResult;
    public Dictionary<string,object> InitializeError;
    public int Active;
    public DateTime LastUsed=DateTime.UtcNow;

    protected McpConnection(McpConfig config){Config=config;Fingerprint=config.Fingerprint();}

    public abstract bool Alive{get;}
    public virtual string Stderr{get{return "";}}
    /// <summary>
    /// Sends a request with the given id and returns the server's reply message.
    /// </summary>
    public abstract Dictionary<string,object> Request(Dictionary<string,object> message,long id,CancellationToken cancel);
    public abstract void Notify(Dictionary<string,object> message);
    public virtual void Initialized(Dictionary<string,object> result){}
    public abstract void Dispose();

    /// <summary>Answers a request that the server started.</summary>
    protected Dictionary<string,object> Answer(Dictionary<string,object> request,string project){
        object id=request["id"];
        string method=Json.Str(request,"method");
        if(method=="ping")return new Dictionary<string,object>{{"jsonrpc","2.0"},{"id",id},{"result",new Dictionary<string,object>()}};
        if(method=="roots/list"){
            // Without a project folder the list of roots stays empty.
            var roots=new List<object>();
            if(project!=null){var root=new Uri(project.TrimEnd('\\')+"\\").AbsoluteUri.TrimEnd('/');roots.Add(new Dictionary<string,object>{{"uri",root},{"name",Path.GetFileName(project.TrimEnd('\\'))}});}
            return new Dictionary<string,object>{{"jsonrpc","2.0"},{"id",id},{"result",new Dictionary<string,object>{{"roots",roots.ToArray()}}}};
        }
        // Any other request, such as elicitation or sampling, is refused.
        return McpText.Error(id,-32601,"NetAccess 助手不支持这个请求："+method);
    }
}
