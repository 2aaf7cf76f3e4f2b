/*
 * Connects to MCP servers over two transports that exchange JSON-RPC messages: a child process
 * that speaks one JSON message per line on stdin and stdout, and an HTTP endpoint that takes POSTs
 * and replies with JSON or a server-sent event stream. Both implement Request, which blocks until
 * the reply with the matching id arrives, and Notify, which sends without waiting and ignores
 * failures. The stdio transport matches replies through a table of pending waiters. Request fills
 * that table, a background reader thread completes the entries, and Fail rejects them all when the
 * process ends or the connection is disposed. The HTTP transport stores the session id it receives
 * from responses and sends it back on later requests. It sends the protocol header only after
 * Initialized has stored the negotiated version.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Runs the server as a child process. Server requests that carry an id are answered through
/// Answer, and other server messages with a method are dropped.
/// </summary>
internal sealed class StdioMcp : McpConnection {
    private readonly Process process;
    private readonly StreamWriter input;
    private readonly string project;
    /// <summary>
    /// Set by the reader thread when stdout ends and by Dispose. Write and Alive read it without
    /// taking a lock.
    /// </summary>
    private volatile bool exited;
    /// <summary>
    /// Serializes writes so that lines from Request, Notify and the reader thread's answers never
    /// interleave on stdin.
    /// </summary>
    private readonly object writeGate = new object();
    /// <summary>
    /// Maps each request id to its waiter and is guarded by locking on itself. An entry leaves when
    /// Dispatch delivers its reply, when Fail runs, or in Request's finally block.
    /// </summary>
    private readonly Dictionary<long, System.Threading.Tasks.TaskCompletionSource<Dictionary<string, object>>> pending =
        new Dictionary<long, System.Threading.Tasks.TaskCompletionSource<Dictionary<string, object>>>();
    /// <summary>
    /// Also receives unparseable stdout lines, and its text is attached to the exceptions raised
    /// here.
    /// </summary>
    private readonly TextTail stderr = new TextTail(16 * 1024);

    public StdioMcp(McpConfig config, string directory, string project) : base(config) {
        this.project = project;
        process = new Process { StartInfo = StartInfo(config, directory), EnableRaisingEvents = true };
        try { process.Start(); }
        catch (System.ComponentModel.Win32Exception error) { throw new McpException("无法启动 MCP 服务器 " + config.Name + "（" + config.Command + "）：" + error.Message, ""); }
        catch (InvalidOperationException error) { throw new McpException("无法启动 MCP 服务器 " + config.Name + "：" + error.Message, ""); }
        // Writes UTF-8 without a BOM and uses AutoFlush so each message leaves at once. The
        // newline is "\n" because messages are delimited by lines.
        input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        // The reader threads start only after input exists, so Dispatch can always answer. They
        // are background threads, so they do not keep the program running.
        new Thread(ReadOutput) { IsBackground = true, Name = "mcp-out-" + config.Name }.Start();
        new Thread(ReadErrors) { IsBackground = true, Name = "mcp-err-" + config.Name }.Start();
    }

    private static ProcessStartInfo StartInfo(McpConfig config, string directory) {
        string command = McpText.Expand(config.Command ?? "");
        if (command.Trim().Length == 0) throw new McpException("MCP 服务器 " + config.Name + " 没有设置 command。", "");
        var args = config.Args.Select(McpText.Expand).ToList();
        // A bare executable name can refer to a script (`npx.cmd`). Resolve the real program first, then choose a loader.
        string program = Resolve(command) ?? command;
        string extension = Path.GetExtension(program).ToLowerInvariant();
        ProcessStartInfo info;
        // With UseShellExecute off, batch files cannot be started directly and must run through
        // cmd.exe. /d skips AutoRun commands, and /s with /c strips the outer quotes so the quoted
        // program and its arguments reach cmd intact.
        if (extension == ".cmd" || extension == ".bat") {
            string inner = ProcessText.QuoteArgument(program) + (args.Count == 0 ? "" : " " + string.Join(" ", args.Select(ProcessText.QuoteArgument)));
            info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/d /s /c \"" + inner + "\"");
        } else if (extension == ".ps1") {
            // A PowerShell script runs through -File, with the profile skipped and the execution
            // policy bypassed for that process only.
            string inner = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + ProcessText.QuoteArgument(program) +
                (args.Count == 0 ? "" : " " + string.Join(" ", args.Select(ProcessText.QuoteArgument)));
            info = new ProcessStartInfo(ShellTool.PowerShellPath, inner);
        } else {
            info = new ProcessStartInfo(program, string.Join(" ", args.Select(ProcessText.QuoteArgument)));
        }
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.RedirectStandardInput = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.StandardOutputEncoding = new UTF8Encoding(false);
        info.StandardErrorEncoding = new UTF8Encoding(false);
        // A missing project directory falls back to the user profile folder so that the process
        // can still start.
        info.WorkingDirectory = Directory.Exists(directory) ? directory : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        info.EnvironmentVariables["VELTEVAN_HELPER"] = "1";
        if (!string.IsNullOrEmpty(config.Root)) info.EnvironmentVariables["CLAUDE_PLUGIN_ROOT"] = config.Root;
        // Configured variables are applied last, so they can override the two variables set above.
        foreach (var pair in config.Env) info.EnvironmentVariables[pair.Key] = McpText.Expand(pair.Value);
        return info;
    }

    /// <summary>
    /// Returns the full path of an existing file, or null, in which case the caller uses the
    /// command unchanged. A candidate that already has an extension is tried as given, then with
    /// each PATHEXT extension in lower case. For example, "npx" with the default list checks
    /// npx.com, npx.exe, npx.bat and npx.cmd. Bare names are searched in the system directory first
    /// and then in each PATH entry.
    /// </summary>
    private static string Resolve(string command) {
        string[] extensions = (Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        Func<string, string> exact = delegate(string candidate) {
            try {
                if (Path.HasExtension(candidate) && File.Exists(candidate)) return Path.GetFullPath(candidate);
                foreach (string item in extensions) if (File.Exists(candidate + item.ToLowerInvariant())) return Path.GetFullPath(candidate + item.ToLowerInvariant());
            } catch (Exception) { }
            return null;
        };
        // A command that contains a slash, or is rooted, is checked only where it points and is
        // never searched on PATH.
        if (command.IndexOfAny(new[] { '\\', '/' }) >= 0 || Path.IsPathRooted(command)) return exact(command);
        foreach (string directory in new[] { Environment.SystemDirectory }.Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))) {
            string found = null;
            try { found = exact(Path.Combine(directory.Trim().Trim('"'), command)); }
            catch (ArgumentException) { continue; }
            if (found != null) return found;
        }
        return null;
    }

    public override bool Alive { get { return !exited; } }
    public override string Stderr { get { return stderr.ToString(); } }

    /// <summary>
    /// Parses each non-blank line as JSON, and sends each element of an array to Dispatch as a
    /// batch. A line that fails to parse goes into the stderr tail, cut to 500 characters, and
    /// reading continues. When the stream ends or a read throws, the method marks the connection
    /// exited and fails every pending request.
    /// </summary>
    private void ReadOutput() {
        try {
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null) {
                line = line.Trim();
                if (line.Length == 0) continue;
                object value;
                try { value = Json.Parse(line); } catch (Exception) { stderr.Append("[stdout] " + (line.Length > 500 ? line.Substring(0, 500) : line)); continue; }
                IList batch = value as IList;
                if (batch != null) { foreach (object item in batch) Dispatch(item as Dictionary<string, object>); }
                else Dispatch(value as Dictionary<string, object>);
            }
        } catch (Exception) { }
        // Set before Fail, so that Write refuses new messages while the waiters are being
        // rejected.
        exited = true;
        string code = "";
        // The exit code is reported only if the process exits within 2 seconds.
        try { if (process.WaitForExit(2 * 1000)) code = "（退出码 " + process.ExitCode + "）"; } catch (Exception) { }
        Fail("MCP 服务器 " + Config.Name + " 的进程已经结束" + code + "。");
    }

    private void ReadErrors() {
        try { string line; while ((line = process.StandardError.ReadLine()) != null) stderr.Append(line); }
        catch (Exception) { }
    }

    /// <summary>
    /// A message with a method came from the server, and only those with an id get a reply. That
    /// reply is written with required false, so a failed write is ignored. Any other message is a
    /// response. Its waiter is removed under the lock and completed outside it. An unknown id, such
    /// as one already removed by Request, is dropped.
    /// </summary>
    private void Dispatch(Dictionary<string, object> message) {
        if (message == null) return;
        if (message.ContainsKey("method")) {
            if (message.ContainsKey("id")) Write(Answer(message, project), false);
            return;
        }
        long? id = McpText.Id(message);
        if (id == null) return;
        System.Threading.Tasks.TaskCompletionSource<Dictionary<string, object>> completion;
        lock (pending) {
            if (!pending.TryGetValue(id.Value, out completion)) return;
            pending.Remove(id.Value);
        }
        completion.TrySetResult(message);
    }

    /// <summary>
    /// Takes a snapshot of the waiters and clears the table under the lock, then completes them
    /// outside it. TrySetException leaves alone any waiter that has already completed.
    /// </summary>
    private void Fail(string reason) {
        System.Threading.Tasks.TaskCompletionSource<Dictionary<string, object>>[] waiting;
        lock (pending) { waiting = pending.Values.ToArray(); pending.Clear(); }
        foreach (System.Threading.Tasks.TaskCompletionSource<Dictionary<string, object>> item in waiting) item.TrySetException(new McpException(reason, Stderr));
    }

    /// <summary>
    /// When required is true, a failure is rethrown as McpException with the stderr text. Otherwise
    /// the message is dropped silently. After exit, the write throws internally before touching the
    /// stream.
    /// </summary>
    private void Write(Dictionary<string, object> message, bool required) {
        lock (writeGate) {
            try {
                if (exited) throw new IOException("closed");
                input.WriteLine(Json.Serialize(message));
            } catch (Exception failure) { if (required) throw new McpException("无法向 MCP 服务器 " + Config.Name + " 发送消息：" + failure.Message, Stderr); }
        }
    }

    /// <summary>
    /// Registers the waiter before writing, so a fast reply always finds its entry. Then it waits
    /// up to 10 minutes (600000 ms). Rejections from Fail arrive wrapped in AggregateException. On
    /// cancellation the server receives notifications/cancelled for this id before the exception
    /// propagates. The finally block removes the entry in every outcome, so a late reply is dropped
    /// by Dispatch.
    /// </summary>
    public override Dictionary<string, object> Request(Dictionary<string, object> message, long id, CancellationToken cancel) {
        var completion = new System.Threading.Tasks.TaskCompletionSource<Dictionary<string, object>>();
        lock (pending) pending[id] = completion;
        try {
            Write(message, true);
            bool completed;
            try { completed = completion.Task.Wait(10 * 60 * 1000, cancel); }
            catch (AggregateException failure) {
                McpException error = failure.InnerException as McpException;
                if (error != null) throw error;
                throw new McpException(failure.InnerException == null ? failure.Message : failure.InnerException.Message, Stderr);
            } catch (OperationCanceledException) {
                Notify(new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "method", "notifications/cancelled" }, { "params", new Dictionary<string, object> { { "requestId", id }, { "reason", "cancelled by VelteVan" } } } });
                throw;
            }
            if (!completed) throw new McpException("MCP 服务器 " + Config.Name + " 10 分钟没有回应。", Stderr);
            // A rejected waiter makes Wait throw, so here the task always holds the reply.
            return completion.Task.Result;
        } finally { lock (pending) pending.Remove(id); }
    }

    public override void Notify(Dictionary<string, object> message) { Write(message, false); }

    /// <summary>
    /// Marks the connection exited first so concurrent writes fail. Then it closes stdin, kills the
    /// process tree if the process is still running, and rejects the waiters. Each step has its own
    /// try block, so one failure does not skip the later steps.
    /// </summary>
    public override void Dispose() {
        exited = true;
        try { input.Dispose(); } catch (Exception) { }
        try { if (!process.HasExited) Native.KillTree(process.Id); } catch (Exception) { }
        Fail("MCP 服务器 " + Config.Name + " 已关闭。");
        try { process.Dispose(); } catch (Exception) { }
    }
}

internal sealed class HttpMcp : McpConnection {
    /// <summary>
    /// Shared by all instances and created in the static constructor.
    /// </summary>
    private static readonly HttpClient client;
    private readonly string project;
    /// <summary>
    /// Volatile because concurrent requests and Dispose's thread-pool work read it.
    /// </summary>
    private volatile string session;
    private volatile string protocol;
    private volatile bool closed;

    /// <summary>
    /// Only validates that the expanded URL is absolute http or https. Message expands the URL
    /// again for every request.
    /// </summary>
    public HttpMcp(McpConfig config, string project) : base(config) {
        this.project = project;
        string value = McpText.Expand(config.Url ?? "");
        Uri url;
        if (!Uri.TryCreate(value, UriKind.Absolute, out url) || (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp))
            throw new McpException("MCP 服务器 " + config.Name + " 的地址无效：" + value, "");
    }

    public override bool Alive { get { return !closed; } }

    public override void Initialized(Dictionary<string, object> result) {
        // Streamable HTTP must carry the negotiated revision on later requests.
        protocol = Json.Str(result, "protocolVersion");
    }

    /// <summary>
    /// Headers are added without validation, so configured values pass exactly as written. The
    /// session and protocol are read once into locals because other threads may change them.
    /// </summary>
    private HttpRequestMessage Message(HttpMethod method, Dictionary<string, object> body) {
        var request = new HttpRequestMessage(method, McpText.Expand(Config.Url));
        if (body != null) request.Content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
        request.Headers.TryAddWithoutValidation("Accept", "application/json, text/event-stream");
        foreach (var pair in Config.Headers) request.Headers.TryAddWithoutValidation(pair.Key, McpText.Expand(pair.Value));
        string id = session;
        if (id != null) request.Headers.TryAddWithoutValidation("Mcp-Session-Id", id);
        string version = protocol;
        if (version != null) request.Headers.TryAddWithoutValidation("MCP-Protocol-Version", version);
        return request;
    }

    public override Dictionary<string, object> Request(Dictionary<string, object> message, long id, CancellationToken cancel) {
        return Send(message, id, cancel);
    }

    /// <summary>
    /// Gives up after 30 seconds and ignores all errors. With a null id, Send returns after the
    /// status check and never reads the body.
    /// </summary>
    public override void Notify(Dictionary<string, object> message) {
        try { using (var tokens = new CancellationTokenSource(30 * 1000)) Send(message, null, tokens.Token); }
        catch (Exception) { }
    }

    /// <summary>
    /// The linked token adds a 10-minute overall limit on top of the caller's token. A cancellation
    /// is rethrown as is when the caller cancelled, and otherwise is reported as a timeout.
    /// ResponseHeadersRead lets an event stream be read while it arrives.
    /// </summary>
    private Dictionary<string, object> Send(Dictionary<string, object> message, long? id, CancellationToken cancel) {
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
            linked.CancelAfter(10 * 60 * 1000);
            HttpResponseMessage response;
            try {
                using (var request = Message(HttpMethod.Post, message))
                response = client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).GetAwaiter().GetResult();
            } catch (OperationCanceledException) {
                if (cancel.IsCancellationRequested) throw;
                throw new McpException("MCP 服务器 " + Config.Name + " 10 分钟没有回应。", "");
            } catch (HttpRequestException error) { throw new McpException("无法连接 MCP 服务器 " + Config.Name + "：" + (error.InnerException ?? error).Message, ""); }
            // When the linked token fires, the response is disposed, which unblocks a stream read
            // that is waiting in ReadLine.
            using (response) using (linked.Token.Register(delegate { response.Dispose(); })) {
            IEnumerable<string> values;
            // The session id is taken from any response that carries one, including the initialize
            // response.
            if (response.Headers.TryGetValues("Mcp-Session-Id", out values)) session = values.FirstOrDefault();
            // A 404 while a session is held, on a request with an id other than initialize, clears
            // the session and raises McpSessionExpired.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound && session != null && message.ContainsKey("id") && Json.Str(message, "method") != "initialize") { session = null; throw new McpSessionExpired(); }
            if (!response.IsSuccessStatusCode) {
                string text = ""; try { text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult(); } catch (Exception) { }
                throw new McpException("MCP 服务器 " + Config.Name + " 返回 HTTP " + (int)response.StatusCode + "。", text.Length > 2000 ? text.Substring(0, 2000) : text);
            }
            if (id == null) return null;
            string media = response.Content.Headers.ContentType == null ? "" : response.Content.Headers.ContentType.MediaType ?? "";
            try {
                // An event stream is scanned for the matching reply. Any other body is parsed as a
                // JSON object or a batch.
                if (media.Equals("text/event-stream", StringComparison.OrdinalIgnoreCase)) return ReadEvents(response, id.Value, linked.Token);
                string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                Dictionary<string, object> reply = Match(Json.Parse(text), id.Value);
                if (reply == null) throw new McpException("MCP 服务器 " + Config.Name + " 的回应里没有这个请求的结果。", text.Length > 2000 ? text.Substring(0, 2000) : text);
                return reply;
            }
            catch (McpException) { throw; }
            catch (Exception failure) { if (cancel.IsCancellationRequested) throw new OperationCanceledException(); throw new McpException("读取 MCP 服务器 " + Config.Name + " 的回应失败：" + failure.Message, ""); }
            }
        }
    }

    /// <summary>
    /// Accepts a single object or a batch, and returns the first object that has no method and
    /// carries the given id, or null. With id 7,
    /// [{"method":"notifications/progress"},{"id":7,"result":{}}] yields the second element.
    /// </summary>
    private static Dictionary<string, object> Match(object value, long id) {
        IList list = value as IList;
        IEnumerable<Dictionary<string, object>> items = list == null ? new[] { value as Dictionary<string, object> } : list.OfType<Dictionary<string, object>>();
        return items.FirstOrDefault(item => item != null && !item.ContainsKey("method") && McpText.Id(item) == id);
    }

    /// <summary>
    /// Joins the data lines of one event with "\n", dropping one space after the colon, and a blank
    /// line ends the event. Lines that do not start with data: are ignored. For example, "data:
    /// {\"id\":3," followed by "data: \"result\":{}}" parses as one object. Server requests are
    /// answered through Notify, and unparseable or unmatched events are skipped.
    /// </summary>
    private Dictionary<string, object> ReadEvents(HttpResponseMessage response, long id, CancellationToken cancel) {
        using (var stream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
        using (var reader = new StreamReader(stream, new UTF8Encoding(false))) {
            var buffer = new StringBuilder();
            string line;
            while ((line = reader.ReadLine()) != null) {
                // Checked once per line. A read blocked inside ReadLine is ended by the response
                // disposal registered in Send.
                cancel.ThrowIfCancellationRequested();
                if (line.Length == 0) {
                    if (buffer.Length == 0) continue;
                    string text = buffer.ToString(); buffer.Clear();
                    object value; try { value = Json.Parse(text); } catch (Exception) { continue; }
                    var itemRequest = value as Dictionary<string, object>;
                    if (itemRequest != null && itemRequest.ContainsKey("method") && itemRequest.ContainsKey("id")) {
                        Notify(Answer(itemRequest, project));
                        continue;
                    }
                    Dictionary<string, object> match = Match(value, id);
                    if (match != null) return match;
                    continue;
                }
                if (line.StartsWith("data:", StringComparison.Ordinal)) { if (buffer.Length != 0) buffer.Append('\n'); buffer.Append(line.Length > 5 && line[5] == ' ' ? line.Substring(6) : line.Substring(5)); }
            }
        }
        // Reached only when the stream closes before any matching reply.
        throw new McpException("MCP 服务器 " + Config.Name + " 的事件流在回应前结束了。", "");
    }

    /// <summary>
    /// Marks the connection closed. If a session exists, a DELETE is sent on the thread pool with a
    /// 5-second limit and errors are ignored, so Dispose never blocks.
    /// </summary>
    public override void Dispose() {
        closed = true;
        string id = session;
        if (id == null) return;
        ThreadPool.QueueUserWorkItem(delegate(object _) {
            try { using (var tokens = new CancellationTokenSource(5 * 1000)) using (var request = Message(HttpMethod.Delete, null)) client.SendAsync(request, tokens.Token).GetAwaiter().GetResult().Dispose(); }
            catch (Exception) { }
        });
    }

    /// <summary>
    /// The timeout is infinite because each call enforces its own limit through its cancellation
    /// token.
    /// </summary>
    static HttpMcp() {
        // Redirects are not followed and cookies are not kept.
        client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };
    }
}
