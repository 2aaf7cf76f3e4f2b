/*
 * Pairs this computer with the portal, then long-polls it for jobs, runs each job on its own pool
 * task and posts the result back. RunAsync loops on device/poll until Stop cancels stopping. Every
 * poll reports the LocalFiles port and key, cancels the listed running jobs and starts RunJob for
 * each new id. RunJob goes through Execute, which gets an ActionPlan from Plan, asks Decide for a
 * verdict, may ask at the tray, and then runs the plan, under the exclusive lock when the plan
 * asks for it. A refused token on any call, or a call to Stop, runs the one-time shutdown in
 * Stop(string), which then raises Stopped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Talks to the portal: pairs, polls for jobs, decides each job's permission, runs it and posts
/// its result.
/// </summary>
internal sealed class Agent {
    /// <summary>
    /// Shared by all calls. Its own timeout is infinite because each Send sets its limit through a
    /// linked cancellation source, from 5 s for revoke to 60 s for a poll.
    /// </summary>
    private static readonly HttpClient web = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    private readonly Uri origin;
    private readonly string token;
    private readonly Settings settings;
    private readonly Tray tray;
    public readonly FileTools Files;
    public readonly PermanentRules Rules;
    private readonly ShellTool shell;
    private readonly Extensions extensions;
    private readonly LocalFiles local;
    private readonly CancellationTokenSource stopping = new CancellationTokenSource();
    /// <summary>
    /// Locked on itself. An entry lives from arrival until RunJob has a result, before that result
    /// is posted. It drops repeated ids, finds jobs to cancel and gives the busy count.
    /// </summary>
    private readonly Dictionary<string, Job> running = new Dictionary<string, Job>(StringComparer.Ordinal);
    /// <summary>
    /// The rule keys that an "always" answer allowed, per conversation thread.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> sessionRules = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
    /// <summary>
    /// Plans with Exclusive set, which FileTools gives to writes, edits and rewinds, run one at a
    /// time through this lock.
    /// </summary>
    private readonly FifoLock exclusive = new FifoLock();
    /// <summary>
    /// Counts jobs across all polls and gives each its Order, so ShowBusy can pick the newest. Only
    /// the RunAsync loop changes it, so a plain increment is enough.
    /// </summary>
    private long arrivals;
    /// <summary>
    /// Becomes 1 on the first Stop. A poll and a result post can both meet a refused token, and the
    /// exchange lets only one of them shut down.
    /// </summary>
    private int stopped;
    /// <summary>
    /// Written by Revoke on the caller's thread and read by Stop on a pool thread.
    /// </summary>
    private volatile bool revoked;

    /// <summary>
    /// Receives "auth" when the portal refused the token, and "stop" otherwise.
    /// </summary>
    public event Action<string> Stopped;

    public Agent(Uri origin, string token, Settings settings, Tray tray) {
        this.origin = origin; this.token = token; this.settings = settings; this.tray = tray;
        // Files is built first because the shell and the extensions both take it.
        Files = new FileTools(settings, new Checkpoints(Path.Combine(Program.DataDirectory, "checkpoints")));
        Rules = new PermanentRules(Path.Combine(Program.DataDirectory, "rules.json"));
        shell = new ShellTool(Files);
        extensions = new Extensions(settings, Files);
        // The project folder is passed as a delegate, so LocalFiles sees a folder chosen later
        // through device_pick_folder.
        local = new LocalFiles(origin, () => settings.ProjectFolder);
    }

    /// <summary>
    /// No token is sent, so a wrong code never raises AuthLostException. It surfaces as an
    /// HttpRequestException with the portal's message.
    /// </summary>
    public static Dictionary<string, object> Pair(Uri origin, string code) {
        var body = new Dictionary<string, object> { { "code", code }, { "device", Environment.MachineName }, { "os", SystemTools.OsName() }, { "version", Program.Version } };
        return Send(origin, null, "device/pair", body, TimeSpan.FromSeconds(30), CancellationToken.None);
    }

    /// <summary>
    /// A refused token throws AuthLostException, and a result for a job the portal no longer
    /// knows JobGoneException; any other answer that is not 2xx throws with the portal's message.
    /// </summary>
    private static Dictionary<string, object> Send(Uri origin, string token, string path, object body, TimeSpan timeout, CancellationToken cancel) {
        // Linking the caller's token lets either Stop or the timeout abort the request.
        using (var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel))
        using (var request = new HttpRequestMessage(HttpMethod.Post, new Uri(origin, path))) {
            limit.CancelAfter(timeout);
            request.Content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Blocks the calling thread. RunAsync therefore calls it through Task.Run, and RunJob
            // already runs on a pool thread.
            using (HttpResponseMessage response = web.SendAsync(request, limit.Token).GetAwaiter().GetResult()) {
                int status = (int)response.StatusCode;
                // A 403 means a lost token only on poll. On other paths it falls to the general
                // error below.
                if (token != null && (status == 401 || (status == 403 && path == "device/poll"))) throw new AuthLostException();
                if (path == "device/result" && (status == 404 || status == 410)) throw new JobGoneException();
                // The body is parsed before the status is checked so that an error answer's
                // message can be used.
                var answer = Json.ParseObject(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                if (!response.IsSuccessStatusCode) throw new HttpRequestException(Json.Str(answer, "message") ?? "HTTP " + status);
                // A null parse becomes an empty dictionary, so callers can look up keys without a
                // null check.
                return answer ?? new Dictionary<string, object>();
            }
        }
    }

    public async Task RunAsync() {
        TimeSpan pause = TimeSpan.FromSeconds(1);
        while (!stopping.IsCancellationRequested) {
            Dictionary<string, object> answer;
            try {
                var body = new Dictionary<string, object> { { "version", Program.Version }, { "os", SystemTools.OsName() }, { "project", settings.ProjectName },
                    { "files", new Dictionary<string, object> { { "port", local.Port }, { "key", local.Key } } } };
                // stopping.Token lets Stop abort a poll that the portal is still holding open.
                answer = await Task.Run(() => Send(origin, token, "device/poll", body, TimeSpan.FromSeconds(60), stopping.Token)).ConfigureAwait(false);
            } catch (AuthLostException) { Stop("auth"); return; }
            catch (Exception) {
                // A cancellation caused by Stop ends the loop quietly instead of being treated as
                // going offline.
                if (stopping.IsCancellationRequested) return;
                // Offline: try again after a pause that doubles from 1 s up to 30 s.
                tray.SetConnected(false);
                try { await Task.Delay(pause, stopping.Token).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
                // Waits 1, 2, 4, 8 and 16 s, then 30 s for every further failure.
                pause = TimeSpan.FromSeconds(Math.Min(30, pause.TotalSeconds * 2));
                continue;
            }
            // Any successful poll resets the backoff to 1 s.
            pause = TimeSpan.FromSeconds(1);
            tray.SetConnected(true);
            // Cancels are applied before new jobs are started. An id that has already finished, or
            // was never seen, is ignored.
            foreach (string id in (Json.Items(answer, "cancel") ?? new object[0]).OfType<string>()) {
                Job job;
                lock (running) running.TryGetValue(id, out job);
                if (job != null) job.Cancel.Cancel();
            }
            foreach (var raw in (Json.Items(answer, "jobs") ?? new object[0]).OfType<Dictionary<string, object>>()) {
                // A missing args object becomes empty and a missing mode becomes "default".
                // web_approval counts only when it is the boolean true.
                var job = new Job { Id = Json.Str(raw, "id"), Tool = Json.Str(raw, "tool"), Args = Json.Child(raw, "args") ?? new Dictionary<string, object>(),
                    Mode = Json.Str(raw, "mode") ?? "default", Scope = Json.Str(raw, "scope"), Thread = Json.Str(raw, "thread"), Turn = Json.Str(raw, "turn"),
                    WebApproval = raw.ContainsKey("web_approval") && Equals(raw["web_approval"], true), Order = ++arrivals, Cancel = new CancellationTokenSource() };
                // A job without an id, or with an id that is still running, is skipped.
                lock (running) { if (job.Id == null || running.ContainsKey(job.Id)) continue; running[job.Id] = job; }
                // The task is not awaited. RunJob turns every exception into a result, so nothing
                // escapes it.
                Task.Run(() => RunJob(job));
            }
        }
    }

    /// <summary>
    /// Every outcome becomes a result: ToolException keeps its code, cancellation becomes
    /// "cancelled" and any other error becomes "failed".
    /// </summary>
    private void RunJob(Job job) {
        object result;
        try { result = Execute(job); }
        catch (ToolException error) { result = Result.Fail(error.Code, error.Message); }
        catch (OperationCanceledException) { result = Result.Fail("cancelled", "操作已取消。"); }
        catch (Exception error) { result = Result.Fail("failed", error.Message); }
        // The job is removed before the post, so the tray's count drops when the work ends rather
        // than after the network call.
        lock (running) running.Remove(job.Id);
        ShowBusy();
        // No cancellation token is used, so a cancelled job still reports. A job the portal no
        // longer knows, and any other failure, is dropped silently.
        try { Send(origin, token, "device/result", new Dictionary<string, object> { { "id", job.Id }, { "result", result } }, TimeSpan.FromSeconds(60), CancellationToken.None); }
        catch (AuthLostException) { Stop("auth"); }
        catch (Exception) { }
    }

    /// <summary>
    /// Building a plan checks the job's arguments and can throw ToolException before any permission
    /// is asked.
    /// </summary>
    private ActionPlan Plan(Job job) {
        switch (job.Tool) {
            case "device_context": return extensions.PlanContext(job);
            case "device_hook": return extensions.PlanHook(job);
            case "device_mcp": return extensions.PlanMcp(job);
            case "device_mcp_servers": return extensions.PlanMcpServers(job);
            case "device_plugins": return extensions.PlanPlugins(job);
            case "windows_bash": return shell.Plan(job);
            case "windows_read": return Files.PlanRead(job);
            case "windows_write": return Files.PlanWrite(job);
            case "windows_edit": return Files.PlanEdit(job);
            case "device_rewind": return Files.PlanRewind(job);
            case "device_pick_folder": {
                // Has a default of 300 and bounds of 1 and 3600.
                int seconds = Arg.Int(job.Args, "timeout_seconds", 300, 1, 3600);
                // The user answers in the dialog itself, so no other approval is asked.
                return new ActionPlan { Class = ToolClass.Read, Kind = "read", Label = "选择项目文件夹", RuleKey = "read", NoApproval = true, Run = delegate(CancellationToken cancel) {
                    // Holds this pool thread until the dialog answers, the time runs out or the
                    // job is cancelled.
                    string chosen = tray.PickFolder(TimeSpan.FromSeconds(seconds), cancel).GetAwaiter().GetResult();
                    cancel.ThrowIfCancellationRequested();
                    // A new folder clears every scope's working directory, so all scopes start
                    // again at the new project. A null choice leaves the folder as it was and
                    // reports chosen as false.
                    if (chosen != null) { settings.ProjectFolder = chosen; Files.ResetWorkingDirectories(); }
                    var result = Result.Ok();
                    result["project_folder"] = settings.ProjectFolder;
                    result["chosen"] = chosen != null;
                    return result;
                } };
            }
            default: throw new ToolException("助手不认识这个工具：" + job.Tool, "unknown_tool");
        }
    }

    private object Execute(Job job) {
        ActionPlan plan = Plan(job);
        // Activity is set before ShowBusy so that the tray shows this job's kind and a shortened
        // label.
        job.Activity = KindName(plan.Kind) + "：" + TextUtil.OneLine(plan.Label, 60);
        ShowBusy();
        CancellationToken cancel = job.Cancel.Token;
        // An Allow verdict falls through to run the plan.
        switch (Decide(job, plan)) {
            case Verdict.Deny:
                // The message blames the computer's cap when the cap is Paused or ReadOnly.
                // Otherwise the denial came from the page's plan mode.
                return Result.Fail("denied", settings.Cap == LocalCap.Paused || settings.Cap == LocalCap.ReadOnly
                    ? "这台电脑的权限上限是「" + Tray.CapName(settings.Cap) + "」，不允许" + KindName(plan.Kind) + "。"
                    : "网页上的权限模式是 " + job.Mode + "（只做规划），不允许" + KindName(plan.Kind) + "。");
            case Verdict.AskWeb: {
                // A job that later arrives with web_approval true is allowed by Decide without
                // reaching this answer.
                var result = Result.Fail("approval_required", "这项操作需要你在网页上同意。");
                result["kind"] = plan.Kind; result["label"] = plan.Label; result["rule_key"] = plan.RuleKey;
                return result;
            }
            case Verdict.AskLocal: {
                Answer answer = tray.AskLocal(plan, () => Allowed(job, plan), cancel).GetAwaiter().GetResult();
                cancel.ThrowIfCancellationRequested();
                if (answer == Answer.Deny) return Result.Fail("denied", "你在这台电脑上拒绝了这项操作。");
                // "Always" stores the rule key for this thread only, with case ignored. A null
                // thread shares the "" bucket. For example, after "Always" on an edit keyed
                // "edit:project:C:\Proj", later project edits on the same thread pass Allowed.
                // "Forever" stores the key in Rules, together with the label.
                if (answer == Answer.Always) lock (sessionRules) { HashSet<string> keys; if (!sessionRules.TryGetValue(job.Thread ?? "", out keys)) sessionRules[job.Thread ?? ""] = keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase); keys.Add(plan.RuleKey); }
                if (answer == Answer.Forever) Rules.Add(plan.RuleKey, plan.Label);
                break;
            }
        }
        // The exclusive wait takes the job's token, so a cancelled job stops waiting. The finally
        // releases the lock even when the plan throws.
        if (!plan.Exclusive) return plan.Run(cancel);
        exclusive.Enter(cancel);
        try { return plan.Run(cancel); } finally { exclusive.Exit(); }
    }

    /// <summary>
    /// Permanent rules are checked first, then this thread's "Always" keys. A null rule key never
    /// matches a session key.
    /// </summary>
    private bool Allowed(Job job, ActionPlan plan) {
        if (Rules.Contains(plan.RuleKey)) return true;
        HashSet<string> keys;
        lock (sessionRules) return plan.RuleKey != null && sessionRules.TryGetValue(job.Thread ?? "", out keys) && keys.Contains(plan.RuleKey);
    }

    /// <summary>
    /// The tray's cap comes first, then the page's mode, then the rules that the user gave.
    /// </summary>
    internal Verdict Decide(Job job, ActionPlan plan) {
        LocalCap cap = settings.Cap;
        // While paused, only plans marked AllowWhenPaused run.
        if (cap == LocalCap.Paused) return plan.AllowWhenPaused ? Verdict.Allow : Verdict.Deny;
        // Example: a windows_edit job in plan mode is of class Edit and needs approval, so it is
        // denied. A plan with NoApproval, such as the folder picker, still passes unless it is
        // also marked DenyWhenReadOnly.
        if ((cap == LocalCap.ReadOnly || job.Mode == "plan") && (plan.DenyWhenReadOnly || (plan.Class != ToolClass.Read && !plan.NoApproval))) return Verdict.Deny;
        // This comes before the ConfirmHere check, so a remembered rule skips the prompt on this
        // computer.
        if (plan.NoApproval || Allowed(job, plan)) return Verdict.Allow;
        // Under ConfirmHere everything else is asked locally, even reads and jobs in
        // bypassPermissions mode.
        if (cap == LocalCap.ConfirmHere) return Verdict.AskLocal;
        // Example: in acceptEdits mode, a write inside the project runs, while a write outside the
        // project falls through to AskWeb.
        if (plan.Class == ToolClass.Read || job.Mode == "bypassPermissions" || (job.Mode == "acceptEdits" && plan.Class == ToolClass.Edit && plan.InsideProject) || job.WebApproval) return Verdict.Allow;
        return Verdict.AskWeb;
    }

    private void ShowBusy() {
        int count; string newest;
        lock (running) {
            count = running.Count;
            // Only jobs that have reached Execute have an Activity. The highest Order is the
            // newest arrival.
            newest = running.Values.Where(job => job.Activity != null).OrderByDescending(job => job.Order).Select(job => job.Activity).FirstOrDefault();
        }
        tray.SetBusy(count, newest);
    }

    public void CancelAll() {
        // Each cancelled job ends in RunJob through OperationCanceledException, and its
        // "cancelled" result is still posted.
        lock (running) foreach (Job job in running.Values) { try { job.Cancel.Cancel(); } catch (ObjectDisposedException) { } }
    }

    public void Stop() { Stop("stop"); }

    private void Stop(string reason) {
        // Shutdown order: end polling, cancel jobs, stop background shell commands, shut the
        // extensions, then dispose the local file server, and only after that tell listeners.
        if (Interlocked.Exchange(ref stopped, 1) == 1) return;
        stopping.Cancel();
        CancelAll();
        shell.StopBackground();
        extensions.Shutdown();
        local.Dispose();
        // After Revoke the portal refuses the token on purpose: that is the unpairing, not a lost
        // connection.
        var handler = Stopped;
        if (handler != null) handler(revoked ? "stop" : reason);
    }

    /// <summary>
    /// Best effort within 5 s, as the uninstaller does it.
    /// </summary>
    public void Revoke() {
        // The flag is set before the request, so a poll refused during the revoke is reported to
        // Stopped as "stop". Revoke does not call Stop itself.
        revoked = true;
        try { Send(origin, token, "device/revoke", new Dictionary<string, object>(), TimeSpan.FromSeconds(5), CancellationToken.None); } catch (Exception) { }
    }

    public static string KindName(string kind) {
        switch (kind) {
            case "read": return "读取";
            case "edit": return "修改文件";
            case "bash": return "运行命令";
            case "hook": return "运行 hook";
            case "mcp": return "使用 MCP 工具";
            case "plugin": return "管理插件";
            // An unknown kind is shown as it is.
            default: return kind;
        }
    }
}
