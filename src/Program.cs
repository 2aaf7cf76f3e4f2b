/*
 * Starts the helper in one of three modes picked from the command line: a normal run that installs
 * the executable under local app data, registers autostart and uninstall entries and pairs through
 * a one-time loopback callback from the browser; a reconnect run that reuses a token saved with
 * user-scoped DPAPI; and a local test run that reads a pairing code from standard input and takes
 * directory and URL overrides from environment variables. Each mode that reaches a token then
 * takes a named mutex so only one instance runs, and hosts a tray and an agent on the WinForms
 * message loop until the agent stops. Uninstall reverses the installation and revokes the saved
 * token.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class Program {
    public const string Site = "https://portal.example/";
    public const string ExeName = "VelteVan Helper.exe";
    public const string Version = "13.2026120504";
    private const string RunValue = "VelteVan Web Student";
    private const string Title = "VelteVan 助手";
    /// <summary>
    /// Both stay null unless the local test mode fills them from environment variables; the
    /// properties below then fall back to the install directory and the user profile.
    /// </summary>
    private static string dataDirectory, homeDirectory;

    public static string InstallDirectory {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelteVan", "WebWorkspace"); }
    }
    public static string DataDirectory { get { return dataDirectory ?? InstallDirectory; } }
    public static string HomeDirectory { get { return homeDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); } }

    [STAThread]
    static void Main(string[] args) {
        Native.EnableDpiAwareness();
        // Asks for TLS 1.2 and 1.3 together; a runtime that does not know Tls13 throws
        // NotSupportedException, and the catch falls back to TLS 1.2 alone.
        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
        catch (NotSupportedException) { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 32);
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        int worker, io;
        ThreadPool.GetMinThreads(out worker, out io);
        // Raises the thread-pool floor so bursts of concurrent tasks start without gradual thread
        // injection; a worker minimum of 8 becomes 48, while a higher existing value is kept.
        ThreadPool.SetMinThreads(Math.Max(worker, 48), Math.Max(io, 16));
        // No arguments means a fresh pairing, a lone reconnect flag reuses the stored token, and
        // pair-local defaults to port 18618 when no port is given; any other shape shows a
        // warning.
        if (args.Length == 0) { StartStudent(true); return; }
        if (args.Length == 1 && (args[0] == "--reconnect" || args[0] == "--student-reconnect")) { StartStudent(false); return; }
        if (args.Length == 1 && args[0] == "--uninstall") { Installer.Uninstall(); return; }
        if ((args.Length == 1 || args.Length == 2) && args[0] == "--pair-local") { StartLocalTest(args.Length == 2 ? args[1] : "18618"); return; }
        MessageBox.Show("未知的启动参数。", Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    static void StartStudent(bool pairNew) {
        string dir = InstallDirectory; Directory.CreateDirectory(dir);
        Uri origin = new Uri(Site);
        ProfileStore store = new ProfileStore(Path.Combine(dir, "pairing-v12.dpapi"), Site);
        string token;
        if (pairNew) {
            // Other helper processes in this session are killed first, so a running copy does not
            // block the copy over the installed executable.
            Installer.StopOtherHelpers(); Installer.Install(dir);
            string code = BrowserPairing.Receive(Site);
            // Receive returns null after its five-minute window, which ends this run with an
            // information box.
            if (code == null) { MessageBox.Show("5 分钟内没有收到 VelteVan 网页的连接请求。\n请先登录 VelteVan 网页，再重新运行助手。", Title, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            try {
                var response = Agent.Pair(origin, code);
                token = (string)response["token"];
                object remembered;
                // The token is saved only when the response carries remembered equal to boolean
                // true; otherwise this session works, but a later reconnect finds no file and
                // exits.
                if (response.TryGetValue("remembered", out remembered) && object.Equals(remembered, true)) store.Save(token);
            } catch (Exception error) { MessageBox.Show("连接 VelteVan 失败：" + error.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        } else {
            // The reconnect path shows nothing when no usable token exists, since it is launched
            // from the Run key at logon.
            token = store.Load(); if (token == null) return;
            string exe = Path.Combine(dir, ExeName);
            // The uninstall entry is refreshed only when this process is the installed copy, so a
            // copy started from elsewhere does not point the entry at itself.
            if (string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase)) Installer.Register(exe, dir);
            Installer.ForgetRemovedCopies();
        }
        RunSingle(origin, token, store, Path.Combine(dir, "settings-v12.json"), true);
    }

    static void StartLocalTest(string portText) {
        int port;
        // Non-numeric ports and ports outside 1024–65535 end the test run silently.
        if (!int.TryParse(portText, out port) || port < 1024 || port > 65535) return;
        var bytes = new List<byte>();
        using (Stream input = Console.OpenStandardInput()) {
            int value;
            while (bytes.Count < 512 && (value = input.ReadByte()) >= 0 && value != 10) bytes.Add((byte)value);
        }
        // Trim does not remove U+FEFF, so a leading byte-order mark written by the sending side is
        // stripped separately.
        string code = new UTF8Encoding(false).GetString(bytes.ToArray()).Trim().TrimStart('\uFEFF');
        // The code must be 20 to 128 characters from the URL-safe alphabet; \z also rejects a
        // trailing newline, which $ would accept.
        var match = Regex.Match(code, @"\A[A-Za-z0-9_-]{20,128}\z");
        if (!match.Success) { Console.Error.WriteLine("pair failed: invalid code"); return; }
        Uri origin = new Uri("http://127.0.0.1:" + port + "/"); string token;
        string dataOverride = Environment.GetEnvironmentVariable("VELTEVAN_DATA_DIR");
        if (!string.IsNullOrWhiteSpace(dataOverride)) { dataDirectory = Path.GetFullPath(dataOverride); Directory.CreateDirectory(dataDirectory); }
        string homeOverride = Environment.GetEnvironmentVariable("VELTEVAN_HOME_DIR");
        if (!string.IsNullOrWhiteSpace(homeOverride)) homeDirectory = Path.GetFullPath(homeOverride);
        string codeload = Environment.GetEnvironmentVariable("VELTEVAN_GITHUB_CODELOAD");
        if (!string.IsNullOrWhiteSpace(codeload)) CodeloadBase = codeload.TrimEnd('/');
        string raw = Environment.GetEnvironmentVariable("VELTEVAN_GITHUB_RAW");
        if (!string.IsNullOrWhiteSpace(raw)) RawBase = raw.TrimEnd('/');
        string testGit = Environment.GetEnvironmentVariable("VELTEVAN_TEST_GIT_BASH");
        if (!string.IsNullOrWhiteSpace(testGit)) TestGitBash = testGit.Trim();
        try { token = (string)Agent.Pair(origin, code)["token"]; } catch (Exception error) { Console.Error.WriteLine("pair failed: " + error.Message); return; }
        string settings = Environment.GetEnvironmentVariable("VELTEVAN_TEST_SETTINGS");
        // No profile store is passed, so the test token is never persisted and unpairing or losing
        // auth has no file to delete; the settings path may be null when the variable is unset.
        RunSingle(origin, token, null, settings, false);
    }

    static void RunSingle(Uri origin, string token, ProfileStore store, string settingsPath, bool student) {
        // Names in the Local\ namespace are per logon session; test runs add the port, so test
        // helpers on different ports can run side by side.
        string name = student ? @"Local\VelteVan-Web-Helper-v12" : @"Local\VelteVan-Web-Helper-v12-test-" + origin.Port;
        using (Mutex mutex = new Mutex(false, name)) {
            // AbandonedMutexException means the previous owner died without releasing, yet the
            // wait still grants ownership, so it counts as owned.
            bool owns; try { owns = mutex.WaitOne(0); } catch (AbandonedMutexException) { owns = true; }
            // A second instance with the same mutex name returns at once without showing anything.
            if (!owns) return; try { RunTray(origin, token, store, settingsPath, student); } finally { mutex.ReleaseMutex(); }
        }
    }

    static void RunTray(Uri origin, string token, ProfileStore store, string settingsPath, bool student) {
        var settings = Settings.Load(settingsPath);
        // Test runs still give the tray the configured site, while the agent talks to the loopback
        // origin.
        Uri site = student ? origin : new Uri(Site);
        using (var tray = new Tray(settings, site))
        using (var context = new ApplicationContext()) {
            var agent = new Agent(origin, token, settings, tray);
            tray.Rules = agent.Rules;
            tray.StopRequested += agent.CancelAll; tray.FolderChanged += agent.Files.ResetWorkingDirectories; tray.QuitRequested += agent.Stop;
            // Unpairing revokes the token with the server, deletes the saved copy and then stops
            // the agent, in that order.
            tray.UnpairRequested += delegate {
                agent.Revoke(); if (store != null) store.Delete(); agent.Stop();
            };
            agent.Stopped += delegate(string reason) {
                // The message box and ExitThread go through tray.OnUi rather than running directly
                // on whatever thread raised Stopped.
                tray.OnUi(delegate {
                    // On reason "auth" the saved token is deleted, so the next logon reconnect
                    // exits quietly instead of retrying a dead token.
                    if (reason == "auth") { if (store != null) store.Delete(); MessageBox.Show("这台电脑与 VelteVan 的连接已失效。\n请登录 VelteVan 网页，再运行一次 VelteVan 助手重新连接。", Title, MessageBoxButtons.OK, MessageBoxIcon.Information); }
                    context.ExitThread();
                });
            };
            if (student && settings.ProjectFolder == null) tray.Balloon(Title, "已连接。右键托盘图标可以选择项目文件夹和本机权限上限。");
            Task.Run(() => agent.RunAsync());
            // Application.Run blocks this STA thread on the message loop while the agent runs on a
            // pool thread; Stop is called again after the loop ends, so every way out of the loop
            // stops the agent.
            Application.Run(context); agent.Stop();
        }
    }

    /// <summary>
    /// Local test mode can replace these defaults from environment variables, trimming trailing
    /// slashes first.
    /// </summary>
    public static string CodeloadBase = "https://codeload.github.com";
    public static string RawBase = "https://raw.githubusercontent.com";
    public static string TestGitBash = null;
}

/// <summary>
/// Holds one bearer token in a file encrypted with DPAPI for the current Windows user, using
/// entropy that includes the site origin, so a file written for another origin or user fails to
/// decrypt and Load returns null.
/// </summary>
internal sealed class ProfileStore {
    private readonly string path;
    private readonly byte[] entropy;
    public ProfileStore(string path, string origin) { this.path = path; entropy = Encoding.UTF8.GetBytes("VelteVan Web Helper v12 " + origin); }
    public string Load() {
        try {
            if (!File.Exists(path)) return null;
            string value = Encoding.ASCII.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser));
            // Empty or over-128-character values are rejected, and any failure such as a corrupt
            // file also yields null rather than an exception.
            return value.Length == 0 || value.Length > 128 ? null : value;
        } catch (Exception) { return null; }
    }
    public void Save(string token) {
        // Writing to a uniquely named temporary file first means the real file is only swapped in
        // once fully written; finally removes the temporary file if the swap failed.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllBytes(temp, ProtectedData.Protect(Encoding.ASCII.GetBytes(token), entropy, DataProtectionScope.CurrentUser));
            // File.Replace needs an existing destination, so the first save uses Move instead.
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        } finally { try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception) { } }
    }
    public void Delete() { try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { } }
}

internal static class BrowserPairing {
    public static string Receive(string site) {
        byte[] random = new byte[16];
        using (RandomNumberGenerator source = RandomNumberGenerator.Create()) source.GetBytes(random);
        // 16 random bytes become 32 lowercase hex characters, e.g. bytes 0A FF give "0aff"; the
        // value must come back in the callback request.
        string state = BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
        // Port 0 lets the operating system choose a free port on the loopback interface only.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        try {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The port and state travel in the URL fragment, e.g. "#assistant=51234." followed by
            // the 32 hex characters; browsers do not send fragments to the server.
            using (Process.Start(new ProcessStartInfo(site + "#assistant=" + port + "." + state) { UseShellExecute = true })) { }
            DateTime deadline = DateTime.UtcNow.AddMinutes(5);
            while (DateTime.UtcNow < deadline) {
                Task<TcpClient> accepted = listener.AcceptTcpClientAsync();
                // Each wait uses only the time left before the deadline, so the whole exchange is
                // capped at five minutes.
                if (!accepted.Wait(TimeSpan.FromMilliseconds(Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds)))) return null;
                using (TcpClient client = accepted.Result) using (NetworkStream stream = client.GetStream()) {
                    // The 1.5-second timeouts stop a silent connection from holding the loop; the
                    // resulting IOException is caught and the next connection is accepted.
                    client.ReceiveTimeout = 1500; client.SendTimeout = 1500;
                    StringBuilder text = new StringBuilder();
                    try {
                        // Reads byte by byte, at most 4096 characters, stopping at the blank line
                        // that ends the headers; bytes are appended as chars, so only ASCII text
                        // matches.
                        while (text.Length < 4096) { int value = stream.ReadByte(); if (value < 0) break; text.Append((char)value); if (value == 10 && text.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal)) break; }
                        // Only a GET /link request line with the exact state and a 24-character
                        // code matches; anything else gets a 404 and the loop keeps waiting, so
                        // stray requests do not end pairing.
                        var match = Regex.Match(text.ToString(), @"\AGET /link\?state=" + state + @"&code=([A-Za-z0-9_-]{24}) HTTP/1\.[01]\r\n");
                        string status = match.Success ? "303 See Other\r\nLocation: " + site : "404 Not Found";
                        byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        stream.Write(response, 0, response.Length);
                        if (match.Success) return match.Groups[1].Value;
                    } catch (IOException) { }
                }
            }
            return null;
        } finally { listener.Stop(); }
    }
}

internal static class Installer {
    private const string Title = "VelteVan 助手";
    private const string RunValue = "VelteVan Web Student";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VelteVanHelper";

    /// <summary>
    /// Invalid or unresolvable paths compare as different instead of throwing.
    /// </summary>
    private static bool SamePath(string left, string right) { try { return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase); } catch (Exception) { return false; } }
    private static readonly string[] HelperNames = { "VelteVan Helper", "VelteVan-Web-Student-Helper" };
    /// <summary>
    /// Prefix match, so names with suffixes such as "VelteVan Helper (2)" also count.
    /// </summary>
    public static bool IsHelperName(string name) {
        return HelperNames.Any(delegate(string prefix) {
            return name != null && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        });
    }
    /// <summary>
    /// Each name prefix is searched as a separate pattern and a failed search is skipped; Distinct
    /// drops any path found twice, ignoring case.
    /// </summary>
    private static List<string> HelperFiles(string directory) {
        var found = new List<string>();
        foreach (string name in HelperNames) {
            try { found.AddRange(Directory.GetFiles(directory, name + "*.exe")); } catch (Exception) { }
        }
        return found.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static void StopOtherHelpers() {
        using (Process current = Process.GetCurrentProcess())
        foreach (Process process in Process.GetProcesses()) using (process) {
            try {
                // Only processes in the caller's session whose names start with a helper prefix
                // are killed, never the current one; each gets up to 4 seconds to exit, and access
                // errors are ignored.
                if (process.Id == current.Id || process.SessionId != current.SessionId) continue;
                if (!IsHelperName(process.ProcessName)) continue;
                process.Kill(); process.WaitForExit(4000);
            } catch (Exception) { }
        }
    }

    public static void Install(string directory) {
        string target = Path.Combine(directory, Program.ExeName);
        string runningExe = Application.ExecutablePath;
        string executable = target;
        // If the copy fails, the autostart and uninstall entries point at the running executable
        // instead.
        try { if (!SamePath(runningExe, target)) File.Copy(runningExe, target, true); } catch (Exception) { executable = runningExe; }
        try {
            // The Run value starts the executable with --reconnect at logon.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                key.SetValue(RunValue, "\"" + executable + "\" --reconnect");
        } catch (Exception) { }
        Register(executable, directory);
        // Deletes every other helper executable in the folder except the registered one and the
        // running one.
        foreach (string name in HelperFiles(directory)) {
            if (SamePath(name, executable) || SamePath(name, runningExe)) continue;
            TryDelete(name);
        }
        // Removes the older pairing file, which the current store no longer reads.
        TryDelete(Path.Combine(directory, "pairing.dpapi"));
        ForgetRemovedCopies();
    }

    /// <summary>
    /// Writes the uninstall entry under the current user's hive, which needs no elevation; any
    /// registry failure is ignored.
    /// </summary>
    public static void Register(string exe, string directory) {
        try {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
                key.SetValue("DisplayName", Title);
                key.SetValue("DisplayIcon", exe + ",0");
                key.SetValue("DisplayVersion", Program.Version);
                key.SetValue("Publisher", "VelteVan");
                key.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                key.SetValue("InstallLocation", directory);
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                key.SetValue("URLInfoAbout", Program.Site);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                long bytes = 0; try { bytes = new FileInfo(exe).Length; } catch (Exception) { }
                // EstimatedSize is in kilobytes: 3,500,000 bytes gives 3417, and an unreadable
                // file gives 0, raised to 1.
                key.SetValue("EstimatedSize", (int)Math.Max(1, bytes / 1024), RegistryValueKind.DWord);
            }
        } catch (Exception) { }
    }
    private const string RemovedPrefix = "VelteVan-Helper-removed-";
    /// <summary>
    /// Uninstall moves the running executable into the temp folder under this prefix; later runs
    /// delete those copies once nothing holds them.
    /// </summary>
    public static void ForgetRemovedCopies() {
        try { foreach (string file in Directory.GetFiles(Path.GetTempPath(), RemovedPrefix + "*.exe")) TryDelete(file); } catch (Exception) { }
    }

    public static void Uninstall() {
        string directory = Program.InstallDirectory;
        if (!Directory.Exists(directory)) { MessageBox.Show("这台电脑上没有安装 VelteVan 助手。", Title, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // The default button is No, so pressing Enter cancels.
        if (MessageBox.Show("卸载 VelteVan 助手？\n卸载后 Claude 将不能再操作这台电脑，开机也不会再自动连接。", Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        ProfileStore store = new ProfileStore(Path.Combine(directory, "pairing-v12.dpapi"), Program.Site);
        string token = store.Load();
        // Revocation is best effort with a 5-second timeout; any failure is ignored so
        // uninstalling still proceeds offline, and the response status is not checked.
        if (token != null) {
            try {
                using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(Program.Site), "device/revoke"))) {
                    request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    client.SendAsync(request).GetAwaiter().GetResult().Dispose();
                }
            } catch (Exception) { }
        }
        StopOtherHelpers();
        try {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)) {
                string command = key == null ? null : key.GetValue(RunValue) as string;
                // The Run value is removed only when its command mentions a helper name, so an
                // unrelated value under the same name is left alone.
                if (command != null && HelperNames.Any(delegate(string name) { return command.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0; })) key.DeleteValue(RunValue, false);
            }
        } catch (Exception) { }
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch (Exception) { }
        bool removed = true;
        string running = Application.ExecutablePath;
        foreach (string file in HelperFiles(directory)) {
            // Other copies are deleted, while the running copy is moved to the temp folder;
            // removed turns false if any step fails.
            if (!SamePath(file, running)) { removed &= TryDelete(file); continue; }
            try {
                File.Move(file, Path.Combine(Path.GetTempPath(), RemovedPrefix + Guid.NewGuid().ToString("N") + ".exe"));
            } catch (Exception) { removed = false; }
        }
        // Data files count toward removed, the log, checkpoint and claude subfolders are deleted
        // without affecting it, and the install folder goes only if nothing is left in it.
        foreach (string file in new[] { "pairing.dpapi", "pairing-v12.dpapi", "settings-v12.json", "rules.json", "plugins.json" }) removed &= TryDelete(Path.Combine(directory, file)); foreach (string child in new[] { "logs", "checkpoints", "claude" }) { try { if (Directory.Exists(Path.Combine(directory, child))) Directory.Delete(Path.Combine(directory, child), true); } catch (Exception) { } } try { if (Directory.GetFileSystemEntries(directory).Length == 0) Directory.Delete(directory); } catch (Exception) { }
        // The browser is opened only after a full removal; a partial one asks for a restart and
        // another run.
        if (removed) { MessageBox.Show("VelteVan 助手已卸载。", Title, MessageBoxButtons.OK, MessageBoxIcon.Information); try { using (Process.Start(new ProcessStartInfo(Program.Site + "#helper-uninstalled") { UseShellExecute = true })) { } } catch (Exception) { } }
        else MessageBox.Show("有些文件正在使用，未能全部删除。请重启电脑后再运行一次卸载程序。", Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
    /// <summary>
    /// Returns true when the file was deleted or was already absent, false only when deletion
    /// threw.
    /// </summary>
    private static bool TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); return true; } catch (Exception) { return false; } }
}

internal sealed class Job {
    public string Id, Tool, Mode, Scope, Thread, Turn;
    public Dictionary<string, object> Args;
    public CancellationTokenSource Cancel;
    public bool WebApproval;
    public long Order;
    /// <summary>
    /// Declared volatile, so a write on one thread is visible to readers on others without a lock.
    /// </summary>
    public volatile string Activity;
}

/// <summary>
/// Pairs the flags describing one action with Run, the delegate that performs it given a
/// cancellation token and returns its result.
/// </summary>
internal sealed class ActionPlan {
    public ToolClass Class;
    public string Kind, Label, RuleKey;
    public bool InsideProject, NoApproval, DenyWhenReadOnly, AllowWhenPaused, Exclusive;
    public Func<CancellationToken, object> Run;
}

/// <summary>
/// Both exceptions carry no data; only their type tells handlers which condition occurred.
/// </summary>
internal sealed class AuthLostException : Exception { }
internal sealed class JobGoneException : Exception { }
