using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class AgentTests {
    [Fact]
    public void Bash_in_default_mode_needs_web_approval_then_runs() {
        using (var helper = new Helper()) {
            var asked = helper.Run("windows_bash", new { command = "Write-Output hello" }, web: false);
            Assert.Equal("approval_required", asked["error"]);
            Assert.Equal("bash", asked["kind"]);
            Assert.Equal("bash:write-output", asked["rule_key"]);
            var ran = helper.Run("windows_bash", new { command = "Write-Output hello" });
            Assert.True(Equals(ran["ok"], true), Helper.Json.Serialize(ran));
            Assert.Equal("hello\n", ran["output"]);
        }
    }
}
