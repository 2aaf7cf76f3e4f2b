/*
 * End-to-end tests of the helper agent. Most tests build a Helper, which runs the agent, tray and
 * a local Portal inside this process. They queue jobs through the portal and then check what comes
 * back: permission verdicts, approval popups, cancellation, shutdown reasons, attachment serving
 * and the folder picker. The first test instead launches the built executable under mono, with its
 * folders pointed at a temp root by environment variables, and types the pairing code into its
 * standard input. Private tray members are reached by reflection. Forms are only touched through
 * Helper.OnUi, because they live on the shared message-loop thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class AgentTests {
    [Fact]
    public void Program_start_pairs_polls_and_answers_context() {
        // A unique temp root per run, so repeated or interrupted runs never share data, home or
        // project folders.
        string root = Path.Combine(Path.GetTempPath(), "vv-" + Guid.NewGuid().ToString("N")), project = Path.Combine(root, "project");
        Directory.CreateDirectory(project);
        // The child process reads this file through the settings environment variable set below,
        // so it starts with this project folder and the Follow cap.
        File.WriteAllText(Path.Combine(root, "settings.json"), Helper.Json.Serialize(new { project_folder = project, cap = "Follow" }));
        int port = Helper.FreePort();
        // Unlike Helper, this Portal is given null as its third argument, so it has no repository
        // data folder behind it.
        using (var portal = new Portal(port, "code-" + Guid.NewGuid().ToString("N"), null)) {
            portal.Start();
            // --pair-local makes the child pair with the portal on this port. Standard input is
            // redirected so the test can type the pairing code.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VelteVan Helper.exe") + "\" --pair-local " + port) { UseShellExecute = false, RedirectStandardInput = true };
            info.EnvironmentVariables["VELTEVAN_DATA_DIR"] = Path.Combine(root, "data");
            info.EnvironmentVariables["VELTEVAN_HOME_DIR"] = Path.Combine(root, "home");
            info.EnvironmentVariables["VELTEVAN_TEST_SETTINGS"] = Path.Combine(root, "settings.json");
            using (var helper = Process.Start(info)) {
                // The child is killed in finally, so a failed assertion does not leave a mono
                // process running.
                try {
                    // The pairing code is a private Portal field, read by reflection and written
                    // as one line to the child's standard input.
                    helper.StandardInput.WriteLine((string)typeof(Portal).GetField("code", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(portal));
                    // A raw device_context job. The 60-second wait leaves room for mono to start,
                    // pair and begin polling.
                    portal.Add("{\"id\":\"c1\",\"tool\":\"device_context\",\"args\":{}}");
                    var result = (Dictionary<string, object>)portal.Result("c1", TimeSpan.FromSeconds(60));
                    Assert.Equal(project, result["project_folder"]);
                    Assert.Equal(SystemTools.OsName(), result["os"]);
                    // A non-null key shows that the child reported its local file server to the
                    // portal.
                    Assert.NotNull(portal.Files["key"]);
                } finally { helper.Kill(); }
            }
        }
    }

    [Fact]
    public void Bash_in_default_mode_needs_web_approval_then_runs() {
        using (var helper = new Helper()) {
            // With web:false the job carries no web approval. In default mode a bash command then
            // returns approval_required with kind "bash" instead of running.
            var asked = helper.Run("windows_bash", new { command = "Write-Output hello" }, web: false);
            Assert.Equal("approval_required", asked["error"]);
            Assert.Equal("bash", asked["kind"]);
            var ran = helper.Run("windows_bash", new { command = "Write-Output hello" });
            // The serialized reply is the failure message, so a failing run shows the whole
            // result.
            Assert.True(Equals(ran["ok"], true), Helper.Json.Serialize(ran));
            // The output is normalized to a single "\n" line ending.
            Assert.Equal("hello\n", ran["output"]);
        }
    }

    [Fact]
    public void Decisions_follow_cap_then_mode_then_rules() {
        using (var helper = new Helper()) {
            // plan builds an ActionPlan from a rule key and class. job builds a Job on thread "t".
            // decide writes the cap into the shared Settings before calling Agent.Decide directly,
            // with no portal in between.
            Func<string, ToolClass, ActionPlan> plan = (key, kind) => new ActionPlan { Class = kind, RuleKey = key };
            Func<string, bool, Job> job = (mode, web) => new Job { Mode = mode, WebApproval = web, Thread = "t" };
            Func<LocalCap, Job, ActionPlan, Verdict> decide = (cap, j, p) => { helper.Settings.Cap = cap; return helper.Agent.Decide(j, p); };
            helper.Agent.Rules.Add("bash:git", "git");
            var listing = new ActionPlan { Class = ToolClass.Read, NoApproval = true, AllowWhenPaused = true };
            var hook = new ActionPlan { Class = ToolClass.Execute, NoApproval = true, DenyWhenReadOnly = true };
            Assert.Equal(Verdict.Allow, decide(LocalCap.Paused, job("bypassPermissions", true), listing));
            // Paused refuses an ordinary read even though the default mode would otherwise allow
            // it.
            Assert.Equal(Verdict.Deny, decide(LocalCap.Paused, job("default", false), plan("read", ToolClass.Read)));
            Assert.Equal(Verdict.Deny, decide(LocalCap.ReadOnly, job("default", false), hook));
            Assert.Equal(Verdict.Deny, decide(LocalCap.Follow, job("plan", true), plan("bash:git", ToolClass.Execute)));
            Assert.Equal(Verdict.Allow, decide(LocalCap.ReadOnly, job("default", false), plan("read", ToolClass.Read)));
            Assert.Equal(Verdict.Allow, decide(LocalCap.ConfirmHere, job("default", false), hook));
            Assert.Equal(Verdict.Allow, decide(LocalCap.ConfirmHere, job("default", false), plan("bash:git", ToolClass.Execute)));
            // ConfirmHere asks locally even for a bypassPermissions job with web approval, so the
            // local cap is weighed before the mode.
            Assert.Equal(Verdict.AskLocal, decide(LocalCap.ConfirmHere, job("bypassPermissions", true), plan("read", ToolClass.Read)));
            Assert.Equal(Verdict.Allow, decide(LocalCap.Follow, job("default", false), plan("read", ToolClass.Read)));
            // Under Follow, bypassPermissions allows a command that has no rule.
            Assert.Equal(Verdict.Allow, decide(LocalCap.Follow, job("bypassPermissions", false), plan("bash:ls", ToolClass.Execute)));
            Assert.Equal(Verdict.Allow, decide(LocalCap.Follow, job("acceptEdits", false), new ActionPlan { Class = ToolClass.Edit, InsideProject = true }));
            Assert.Equal(Verdict.AskWeb, decide(LocalCap.Follow, job("acceptEdits", false), new ActionPlan { Class = ToolClass.Edit }));
            Assert.Equal(Verdict.AskWeb, decide(LocalCap.Follow, job("acceptEdits", false), plan("bash:ls", ToolClass.Execute)));
            // A default-mode job that already carries web approval is allowed.
            Assert.Equal(Verdict.Allow, decide(LocalCap.Follow, job("default", true), plan("bash:ls", ToolClass.Execute)));
        }
    }

    [Fact]
    public void Paused_allows_only_plugin_lists_and_read_only_refuses_edits_and_commands() {
        // The Helper starts with the Paused cap.
        using (var helper = new Helper(LocalCap.Paused)) {
            Assert.Equal(true, helper.Run("device_plugins", new { action = "list" })["ok"]);
            var refused = helper.Run("device_context", new { });
            Assert.Equal("denied", refused["error"]);
            // The denial message contains the tray's display name for the Paused cap.
            Assert.Contains(Tray.CapName(LocalCap.Paused), (string)refused["message"]);
            // The cap is changed on the shared Settings mid-test, and the next job sees the
            // change.
            helper.Settings.Cap = LocalCap.ReadOnly;
            Assert.Equal("denied", helper.Run("windows_write", new { path = "a.txt", content = "x" })["error"]);
            Assert.Equal("denied", helper.Run("windows_bash", new { command = "Get-Date" })["error"]);
            // ReadOnly refuses writes and commands but still answers context requests.
            Assert.Equal(true, helper.Run("device_context", new { })["ok"]);
        }
    }

    /// <summary>Waits for the approval popup and presses the button with this text.</summary>
    static void Answer(Helper helper, string button) {
        Form popup = null;
        // OnUi polls the open forms on the UI thread until one has the popup caption in its title.
        // The closure stores that form in popup, so the next step can use it.
        Assert.True(helper.Wait(() => (popup = helper.OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text.Contains("Claude 请求操作")))) != null), "no popup");
        helper.OnUi(delegate {
            // The popup must hold exactly one TextBox with the command request text. Exactly one
            // button must carry the given text, and it is clicked. The delegate returns 0 only
            // because OnUi needs a value.
            Assert.Contains("Claude 想要运行命令", Controls(popup).OfType<TextBox>().Single().Text);
            Controls(popup).OfType<Button>().Single(item => item.Text == button).PerformClick(); return 0;
        });
    }

    /// <summary>
    /// Flattens the control tree depth-first, with each parent before its children, so controls
    /// nested inside panels are found too.
    /// </summary>
    static IEnumerable<Control> Controls(Control parent) { return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Controls(child))); }

    [Fact]
    public void Confirm_here_popup_answers() {
        using (var helper = new Helper(LocalCap.ConfirmHere)) {
            // The deny case runs on thread "other", so the allowance given earlier on thread "th"
            // does not cover it. A null button means no popup is expected, and the result is read
            // directly.
            Func<string, string, Dictionary<string, object>> ask = (command, button) => {
                string id = helper.Send("windows_bash", new { command }, thread: button == "拒绝" ? "other" : "th");
                if (button != null) Answer(helper, button);
                return helper.Result(id);
            };
            Assert.Equal(true, ask("Write-Output a", "允许一次")["ok"]);
            Assert.Equal(true, ask("Write-Output b", "本次对话都允许")["ok"]);
            // Expected to run with no popup after the previous answer on the same thread.
            Assert.Equal(true, ask("Write-Output c", null)["ok"]);
            Assert.Equal("denied", ask("Write-Output d", "拒绝")["error"]);
            Assert.Equal(true, ask("Get-Date", "这台电脑以后都允许")["ok"]);
            // The private permanent menu and RebuildRules are reached by reflection. The rebuild
            // and the reading of item texts both run on the UI thread, and the texts are joined
            // with "|".
            var menu = (ToolStripMenuItem)typeof(Tray).GetField("permanent", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(helper.Tray);
            string shown = helper.OnUi(delegate {
                typeof(Tray).GetMethod("RebuildRules", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(helper.Tray, null);
                return string.Join("|", menu.DropDownItems.Cast<ToolStripItem>().Select(item => item.Text));
            });
            Assert.Contains("运行以 get-date 开头的所有命令", shown);
            Assert.Equal(true, ask("Get-Date", null)["ok"]);
            helper.Agent.Rules.Remove("bash:get-date");
            Assert.Equal(true, ask("Get-Date", "允许一次")["ok"]);
        }
    }

    [Fact]
    public void Cancel_line_and_tray_stop_item_end_a_running_job() {
        using (var helper = new Helper()) {
            // The sleep argument is unique per step, so pgrep's exact match finds only this job's
            // process.
            string first = helper.Send("windows_bash", new { command = "/bin/sleep 41" });
            Assert.True(helper.Wait(() => Pgrep("/bin/sleep 41")));
            // A cancel line for the job id, sent through the portal. The job must report
            // "cancelled" within 10 seconds, and its process must be gone, not just abandoned.
            helper.Portal.Add("{\"cancel\":\"" + first + "\"}");
            Assert.Equal("cancelled", helper.Result(first, 10)["error"]);
            Assert.False(Pgrep("/bin/sleep 41"));
            string second = helper.Send("windows_bash", new { command = "/bin/sleep 42" });
            Assert.True(helper.Wait(() => Pgrep("/bin/sleep 42")));
            // The tray's private "stop" item raises StopRequested, which Helper wires to
            // Agent.CancelAll.
            helper.Click("stop");
            Assert.Equal("cancelled", helper.Result(second, 10)["error"]);
            Assert.False(Pgrep("/bin/sleep 42"));
        }
    }

    public static bool Pgrep(string command) {
        return Running(command) > 0;
    }

    /// <summary>
    /// pgrep -c counts the processes whose full command line (-f) matches exactly (-x). It prints 0
    /// when there are none, and int.Parse reads that count. The exit code is not checked.
    /// </summary>
    public static int Running(string command) {
        using (var pgrep = Process.Start(new ProcessStartInfo("pgrep", "-cfx '" + command + "'") { UseShellExecute = false, RedirectStandardOutput = true })) { return int.Parse(pgrep.StandardOutput.ReadToEnd().Trim()); }
    }

    /// <summary>
    /// Reads a private event delegate of Tray by reflection and invokes it on the UI thread. This
    /// runs the handlers Helper attached, such as Agent.Stop.
    /// </summary>
    static void Raise(Helper helper, string name) {
        var handler = (Action)typeof(Tray).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(helper.Tray);
        helper.OnUi(delegate { handler(); return 0; });
    }

    /// <summary>
    /// Posts an empty JSON object to device/poll with the helper's bearer token and returns the
    /// HTTP status code, such as 401 for a revoked token.
    /// </summary>
    static int Poll(Helper helper) {
        using (var client = new HttpClient())
        using (var request = new HttpRequestMessage(HttpMethod.Post, new Uri(helper.Origin, "device/poll")) { Content = new StringContent("{}") }) {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", helper.Token);
            return (int)client.SendAsync(request).Result.StatusCode;
        }
    }

    [Fact]
    public void Quit_and_unpair_end_the_helper_and_a_refused_token_ends_it_with_auth() {
        // Quit only stops the agent, and the reason reported is "stop".
        using (var helper = new Helper()) {
            Raise(helper, "QuitRequested");
            Assert.True(helper.Wait(() => helper.StopReason == "stop"), "quit");
        }
        using (var helper = new Helper()) {
            // Unpair revokes the token and then stops. After that the portal refuses a poll with
            // that token with 401.
            Raise(helper, "UnpairRequested");
            Assert.True(helper.Wait(() => helper.StopReason == "stop"), "unpair");
            Assert.Equal(401, Poll(helper));
        }
        using (var helper = new Helper()) {
            // Waiting for Files means the agent has connected and reported its file server before
            // its token is revoked.
            Assert.True(helper.Wait(() => helper.Portal.Files != null));
            using (var client = new HttpClient())
            using (var request = new HttpRequestMessage(HttpMethod.Post, new Uri(helper.Origin, "device/revoke")) { Content = new StringContent("{}") }) {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", helper.Token);
                client.SendAsync(request).Wait();
            }
            // Revoked directly at the portal, the agent's next request is refused and it stops
            // with reason "auth".
            Assert.True(helper.Wait(() => helper.StopReason == "auth"), "auth " + helper.StopReason);
        }
    }

    [Fact]
    public void Local_files_store_an_attachment_in_the_project_and_serve_it_back() {
        using (var helper = new Helper()) {
            Assert.True(helper.Wait(() => helper.Portal.Files != null));
            var files = helper.Portal.Files;
            // The local file server's port comes from what the agent reported to the portal.
            // origin is the portal's scheme, host and port, and it is sent as the Origin header
            // along with the key.
            string local = "http://127.0.0.1:" + files["port"] + "/", origin = helper.Origin.GetLeftPart(UriPartial.Authority);
            using (var client = new HttpClient()) {
                var upload = new HttpRequestMessage(HttpMethod.Post, local + "attach") { Content = new ByteArrayContent(Encoding.UTF8.GetBytes("attached")) };
                // The name header is percent-encoded. "note%201.txt" is expected to be saved as a
                // file ending in "-note 1.txt".
                upload.Headers.Add("Origin", origin); upload.Headers.Add("X-NetAccess-Key", (string)files["key"]); upload.Headers.Add("X-NetAccess-Name", "note%201.txt");
                var saved = (Dictionary<string, object>)Helper.Json.DeserializeObject(client.SendAsync(upload).Result.Content.ReadAsStringAsync().Result);
                string path = (string)saved["path"];
                // The attachment lands directly in the project's LocalFiles.FolderName subfolder.
                Assert.Equal(Path.Combine(helper.Project, LocalFiles.FolderName), Path.GetDirectoryName(path));
                Assert.EndsWith("-note 1.txt", path);
                // The attachment is fetched back by its absolute path, escaped into the query
                // string, with the same Origin and key headers.
                var fetch = new HttpRequestMessage(HttpMethod.Get, local + "attachment?path=" + Uri.EscapeDataString(path));
                fetch.Headers.Add("Origin", origin); fetch.Headers.Add("X-NetAccess-Key", (string)files["key"]);
                Assert.Equal("attached", client.SendAsync(fetch).Result.Content.ReadAsStringAsync().Result);
            }
        }
    }

    [Fact]
    public void Pick_folder_job_opens_the_folder_dialog() {
        using (var helper = new Helper()) {
            string id = helper.Send("device_pick_folder", new { timeout_seconds = 60 }, web: false);
            Form[] open = null;
            // The test waits until at least two forms are open, which shows that the dialog
            // appeared.
            Assert.True(helper.Wait(() => (open = helper.OnUi(() => Application.OpenForms.Cast<Form>().ToArray())).Length >= 2), "no dialog");
            Assert.Contains("VelteVan · 选择项目文件夹", open.Select(form => form.Text));
            // Closing the newest form without choosing gives chosen=false, and the project folder
            // stays as it was.
            helper.OnUi(delegate { open.Last().Close(); return 0; });
            var result = helper.Result(id);
            Assert.Equal(false, result["chosen"]);
            Assert.Equal(helper.Project, result["project_folder"]);
        }
    }
}
