/*
 * Shared test harness. Helper builds an isolated agent inside the test process: temp data, home
 * and project folders, Program's static folders set by reflection, a Portal on a free port serving
 * the repository's test data, and pairing for a token. Settings, Tray and Agent are then created
 * on one shared STA message loop and wired as the program does, and Agent.RunAsync runs on the
 * thread pool. Tests queue jobs with Send or Run, touch UI through OnUi and poll with Wait.
 * Parallel runs are disabled because the Program statics and the loop are process-wide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The helper in this process, joined as Program.RunTray joins it, paired with the portal stand-in
/// on a free port, with its own data, home and project folders.
/// </summary>
sealed class Helper : IDisposable {
    /// <summary>
    /// The Program statics and the Loop field are process-wide, which is why only one Helper at a
    /// time can be active.
    /// </summary>
    public static readonly string Repo = FindRepo();
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    public readonly string Root, Data, Home, Project;
    public readonly Uri Origin;
    public readonly Portal Portal;
    public Settings Settings;
    public Tray Tray;
    public Agent Agent;
    public string StopReason;
    public readonly string Token;
    /// <summary>
    /// The counter behind job ids j1, j2 and so on. It is unique per Helper, and Interlocked keeps
    /// ids distinct across threads.
    /// </summary>
    private int jobs;

    /// <summary>The thread pool minimum that Program.Main sets.</summary>
    static Helper() { ThreadPool.SetMinThreads(48, 16); }

    /// <summary>
    /// Folders and Program statics are set before the portal, pairing and agent read them. The
    /// token exists before the Agent is created.
    /// </summary>
    public Helper(LocalCap cap = LocalCap.Follow) {
        Root = Path.Combine(Path.GetTempPath(), "vv-" + Guid.NewGuid().ToString("N"));
        Data = Path.Combine(Root, "data"); Home = Path.Combine(Root, "home"); Project = Path.Combine(Root, "project");
        foreach (string folder in new[] { Data, Home, Project }) Directory.CreateDirectory(folder);
        typeof(Program).GetField("dataDirectory", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Data);
        typeof(Program).GetField("homeDirectory", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Home);
        LinkPowerShell();
        int port = FreePort();
        Origin = new Uri("http://127.0.0.1:" + port + "/");
        // Downloads from the raw and codeload bases go to the Portal, and the test bash is
        // /bin/bash.
        Program.RawBase = Origin + "raw"; Program.CodeloadBase = Origin + "codeload"; Program.TestGitBash = "/bin/bash";
        string code = Guid.NewGuid().ToString("N");
        Portal = new Portal(port, code, Path.Combine(Repo, "tests", "data", "github"));
        Portal.Start();
        // Pairing happens over HTTP before any UI exists, and the token is taken from its reply.
        Token = (string)Agent.Pair(Origin, code)["token"];
        // Invoke blocks until the objects are created on the loop thread, so the Tray's controls
        // belong to that thread.
        Loop.Invoke((MethodInvoker)delegate {
            Settings = Settings.Load(Path.Combine(Root, "settings.json"));
            Settings.ProjectFolder = Project; Settings.Cap = cap;
            Tray = new Tray(Settings, new Uri(Program.Site));
            Agent = new Agent(Origin, Token, Settings, Tray);
            Tray.Rules = Agent.Rules;
            // The same wiring the tray program uses. Stop cancels all jobs, a folder change resets
            // working directories, quit stops, and unpair revokes and then stops.
            Tray.StopRequested += Agent.CancelAll; Tray.FolderChanged += Agent.Files.ResetWorkingDirectories; Tray.QuitRequested += Agent.Stop;
            Tray.UnpairRequested += delegate { Agent.Revoke(); Agent.Stop(); };
            // The reason is stored on the UI thread, and tests poll it with Wait.
            Agent.Stopped += delegate(string reason) { Tray.OnUi(delegate { StopReason = reason; }); };
        });
        // RunAsync is started and not awaited. Its outcome shows only through job results and
        // StopReason.
        Task.Run(() => Agent.RunAsync());
    }

    /// <summary>
    /// One message loop for every helper of the run: under Mono only the first thread that runs
    /// one can end it.
    /// </summary>
    private static readonly Control Loop = StartLoop();

    private static Control StartLoop() {
        Control control = null;
        var ready = new ManualResetEventSlim();
        // The control's handle is forced before ready is set, so Invoke works once the loop runs.
        // The thread is STA for WinForms and runs in the background so it never keeps the process
        // alive.
        var thread = new Thread(delegate() { control = new Control(); control.CreateControl(); var handle = control.Handle; ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return control;
    }

    public static string FindRepo() {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "README.md"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
        return folder;
    }

    public static int FreePort() {
        // Port 0 lets the system pick a free port, which is released at once so the Portal can
        // bind to it.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port;
    }

    /// <summary>
    /// Mono starts ShellTool.PowerShellPath, a relative name, from the current folder when a file
    /// of that literal name and one at the same path with '/' for '\' both exist.
    /// </summary>
    public static void LinkPowerShell() {
        // Looks for pwsh in the repository's .tools folder first, then in each PATH entry. Nothing
        // is linked if none is found or the link already exists.
        string pwsh = new[] { Path.Combine(Repo, ".tools", "pwsh") }.Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Select(dir => Path.Combine(dir, "pwsh"))).FirstOrDefault(File.Exists);
        if (pwsh == null || File.Exists(ShellTool.PowerShellPath)) return;
        Directory.CreateDirectory(@"WindowsPowerShell/v1.0");
        // Creates one symlink under the literal backslash name and one under the slash form, both
        // relative to the current folder.
        foreach (string link in new[] { ShellTool.PowerShellPath, ShellTool.PowerShellPath.Replace('\\', '/') }) Process.Start("ln", "-sf '" + pwsh + "' '" + link + "'").WaitForExit();
    }

    /// <summary>Queues a job at the portal and returns its id.</summary>
    public string Send(string tool, object args, string mode = "default", bool web = true, string thread = "th", string turn = null, string scope = "s1") {
        string id = "j" + Interlocked.Increment(ref jobs);
        // One job line in the portal's queue. turn stays null unless given.
        Portal.Add(Json.Serialize(new Dictionary<string, object> { { "id", id }, { "tool", tool }, { "args", args }, { "mode", mode }, { "web_approval", web }, { "thread", thread }, { "turn", turn }, { "scope", scope } }));
        return id;
    }

    public Dictionary<string, object> Result(string id, int seconds = 60) {
        var result = (Dictionary<string, object>)Portal.Result(id, TimeSpan.FromSeconds(seconds));
        // A missing result fails here, naming the job id.
        Assert.True(result != null, "no result for " + id);
        return result;
    }

    public Dictionary<string, object> Run(string tool, object args, string mode = "default", bool web = true, string thread = "th", string turn = null, string scope = "s1") {
        return Result(Send(tool, args, mode, web, thread, turn, scope));
    }

    /// <summary>Runs action on the tray's thread and waits for it.</summary>
    public T OnUi<T>(Func<T> action) {
        var done = new TaskCompletionSource<T>();
        // The TaskCompletionSource carries the value or the exception back to the calling thread.
        Tray.OnUi(delegate { try { done.SetResult(action()); } catch (Exception error) { done.SetException(error); } });
        return done.Task.GetAwaiter().GetResult();
    }

    /// <summary>The tray's menu item in field name, clicked on its thread.</summary>
    public void Click(string name) {
        var item = (ToolStripMenuItem)typeof(Tray).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Tray);
        OnUi(delegate { item.PerformClick(); return 0; });
    }

    public bool Wait(Func<bool> condition, int seconds = 20) {
        var clock = Stopwatch.StartNew();
        // Polls every 100 ms on the calling thread and returns false once the limit, 20 seconds by
        // default, has passed.
        while (!condition()) { if (clock.Elapsed.TotalSeconds > seconds) return false; Thread.Sleep(100); }
        return true;
    }

    public void Dispose() {
        // Stop and tray disposal run on the loop thread. Then the portal is closed, and any
        // failure to delete the temp root is ignored.
        Loop.Invoke((MethodInvoker)delegate { Agent.Stop(); Tray.Dispose(); });
        Portal.Dispose();
        try { Directory.Delete(Root, true); } catch (Exception) { }
    }
}
