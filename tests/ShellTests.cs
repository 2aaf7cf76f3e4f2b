/*
 * Xunit tests that drive the windows_bash tool through a disposable Helper and check the
 * dictionary it returns. They cover exit code and merged output, per-scope working directories and
 * their reset by the tray's FolderChanged action, timeouts that end the process tree, background
 * runs with log files and a cap of eight, and the rule_key derived from a command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

public class ShellTests {
    [Fact]
    public void Bash_reports_output_and_exit_code_and_keeps_each_scope_directory() {
        using (var helper = new Helper()) {
            Directory.CreateDirectory(Path.Combine(helper.Project, "sub"));
            // One command writes to both streams, changes into sub and exits with bash's code 3,
            // so a single call checks the exit code, both streams and the saved directory.
            var result = helper.Run("windows_bash", new { command = "Write-Output out; [Console]::Error.WriteLine('err'); Set-Location sub; bash -c 'exit 3'" });
            Assert.Equal(3, result["exit_code"]);
            Assert.Contains("out\n", (string)result["output"]);
            Assert.Contains("err\n", (string)result["output"]);
            Assert.True(result["duration_ms"] is int || result["duration_ms"] is long);
            string sub = Path.Combine(helper.Project, "sub");
            Assert.Equal(sub, result["cwd"]);
            Assert.Contains(sub + "\n", (string)helper.Run("windows_bash", new { command = "Get-Location" })["output"]);
            // A new scope name starts at the project root, which shows directories are kept per
            // scope.
            Assert.Equal(helper.Project, helper.Run("windows_bash", new { command = "Get-Location" }, scope: "s2")["cwd"]);
            // FolderChanged is a private field read by reflection; invoking it returns the default
            // scope to the project root.
            var changed = (Action)typeof(Tray).GetField("FolderChanged", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(helper.Tray);
            changed();
            Assert.Equal(helper.Project, helper.Run("windows_bash", new { command = "Get-Location" })["cwd"]);
        }
    }

    [Fact]
    public void Bash_past_its_timeout_ends_with_its_children() {
        using (var helper = new Helper()) {
            // A 1000 ms timeout against a 43 second sleep forces the timeout path.
            var result = helper.Run("windows_bash", new { command = "/bin/sleep 43", timeout = 1000 });
            Assert.True(result.ContainsKey("timed_out"));
            Assert.False(AgentTests.Pgrep("/bin/sleep 43"));
        }
    }

    [Fact]
    public void Background_commands_log_to_a_file_are_limited_to_eight_and_end_with_the_helper() {
        using (var helper = new Helper()) {
            var first = helper.Run("windows_bash", new { command = "Write-Output from-background", run_in_background = true });
            Assert.True(first.ContainsKey("log_file"), Helper.Json.Serialize(first));
            string log = (string)first["log_file"];
            Assert.Equal(Path.Combine(helper.Data, "logs"), Path.GetDirectoryName(log));
            Assert.True(helper.Wait(() => File.ReadAllText(log).Contains("退出码 0")), File.ReadAllText(log));
            // windows_read numbers lines, so the first log line reads as "1\tfrom-background".
            Assert.Contains("1\tfrom-background", (string)helper.Run("windows_read", new { path = log })["content"]);
            // Eight sleeping commands fill the limit, so the ninth is refused.
            for (int n = 0; n < 8; n++) helper.Run("windows_bash", new { command = "/bin/sleep 44", run_in_background = true });
            Assert.Equal("too_many_background", helper.Run("windows_bash", new { command = "Get-Date", run_in_background = true })["error"]);
            Assert.True(helper.Wait(() => AgentTests.Running("/bin/sleep 44") == 8));
            helper.Agent.Stop();
            Assert.True(helper.Wait(() => !AgentTests.Pgrep("/bin/sleep 44")));
        }
    }

    [Fact]
    public void Rule_key_names_the_program_of_a_simple_command_and_the_whole_compound_one() {
        using (var helper = new Helper()) {
            Func<string, object> key = command => helper.Run("windows_bash", new { command }, web: false)["rule_key"];
            Assert.Equal("bash:git", key("git status"));
            // The call operator, the quotes and the capital letter are dropped, giving the same
            // key as a plain git command.
            Assert.Equal("bash:git", key("& 'Git' log"));
            // A pipe makes the command compound, so the key is the whole trimmed text with an
            // exact marker.
            Assert.Equal("bash:exact:git status | more", key(" git status | more "));
            Assert.Equal("bash:exact:git log (Remove-Item a.txt)", key("git log (Remove-Item a.txt)"));
        }
    }
}
