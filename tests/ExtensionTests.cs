/*
 * Tests for the agent's extension features. They cover the context it gathers (instruction
 * markdown at three levels, skills, agents, commands, hooks, MCP servers and git), running hooks
 * and matching them to tools, stdio and HTTP MCP servers, MCP server configuration, plugin
 * marketplaces, and the guard against archive paths that climb out. Small helpers write files and
 * unwrap the JavaScriptSerializer's output, where objects come back as Dictionary<string, object>
 * and arrays as object[]. The HTTP MCP test runs its own HttpListener on a background thread and
 * records each request's session header.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

public class ExtensionTests {
    /// <summary>
    /// Creates the parent folders first, so nested paths under .claude can be written in one call.
    /// </summary>
    static void Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text); }
    static Dictionary<string, object> Obj(object value) { return (Dictionary<string, object>)value; }
    /// <summary>
    /// Takes a deserialized JSON array and projects one string field of each element, "name" by
    /// default.
    /// </summary>
    static IEnumerable<string> Names(object list, string key = "name") { return ((object[])list).Select(item => (string)Obj(item)[key]); }

    /// <summary>
    /// The identity is passed with -c, so commits work without any global git configuration. The
    /// exit code is not checked.
    /// </summary>
    static void Git(string folder, string arguments) {
        using (var git = Process.Start(new ProcessStartInfo("git", "-c user.name=t -c user.email=t@t " + arguments) { WorkingDirectory = folder, UseShellExecute = false })) git.WaitForExit();
    }

    [Fact]
    public void Context_gathers_claude_md_skills_agents_commands_hooks_mcp_servers_and_git() {
        using (var helper = new Helper()) {
            string p = helper.Project, claude = Path.Combine(p, ".claude");
            // Instruction files at the project, at Root (the project's parent) and under
            // Home/.claude. They are reported as project, parent and user, in that order.
            Write(Path.Combine(p, "CLAUDE.md"), "project rules");
            Write(Path.Combine(helper.Root, "CLAUDE.md"), "parent rules");
            Write(Path.Combine(helper.Home, ".claude", "CLAUDE.md"), "home rules");
            // Names come from front matter, so the agent file rev.md is listed as "reviewer". A
            // command in the git subfolder becomes "git:commit".
            Write(Path.Combine(claude, "skills", "tidy", "SKILL.md"), "---\nname: tidy\n---\nTidy up.");
            Write(Path.Combine(claude, "agents", "rev.md"), "---\nname: reviewer\n---\nReview.");
            Write(Path.Combine(claude, "commands", "git", "commit.md"), "Commit.");
            Write(Path.Combine(claude, "settings.json"), "{\"hooks\":{\"Stop\":[{\"hooks\":[{\"type\":\"command\",\"command\":\"echo done\"}]}]}}");
            // MCP servers from the project's .mcp.json and the home .claude.json are merged, with
            // the project's first.
            Write(Path.Combine(p, ".mcp.json"), "{\"mcpServers\":{\"local\":{\"command\":\"python3\"}}}");
            Write(Path.Combine(helper.Home, ".claude.json"), "{\"mcpServers\":{\"remote\":{\"type\":\"http\",\"url\":\"https://mcp.example/\"}}}");
            // A skill in the helper's own data folder with no front matter is listed as "own",
            // after the project's skills.
            Write(Path.Combine(helper.Data, "claude", "skills", "own", "SKILL.md"), "Own skill.");
            // A repository with one commit, so recent_commits can contain "first".
            Git(p, "init -q"); Git(p, "add -A"); Git(p, "commit -qm first");
            var context = helper.Run("device_context", new { });
            Assert.Equal(new[] { "project", "parent", "user" }, Names(context["claude_md"], "kind"));
            Assert.Equal(new[] { "tidy", "own" }, Names(context["skills"]));
            Assert.Equal(new[] { "reviewer" }, Names(context["agents"]));
            Assert.Equal(new[] { "git:commit" }, Names(context["commands"]));
            Assert.True(Obj(context["hooks"]).ContainsKey("Stop"));
            Assert.Equal(new[] { "local", "remote" }, Obj(context["mcp_servers"]).Keys);
            Assert.Contains("first", (string)Obj(context["git"])["recent_commits"]);
        }
    }

    [Fact]
    public void Hook_runs_the_matching_commands_with_the_payload_and_kills_one_past_its_timeout() {
        using (var helper = new Helper()) {
            // Two PreToolUse entries with different matchers, and a Stop hook that sleeps 45
            // seconds with a 1-second timeout. The Bash hook echoes stdin followed by the project
            // directory variable.
            Write(Path.Combine(helper.Project, ".claude", "settings.json"), "{\"hooks\":{\"PreToolUse\":[{\"matcher\":\"Bash\",\"hooks\":[{\"type\":\"command\",\"command\":\"cat; echo \\\" $CLAUDE_PROJECT_DIR\\\"\"}]}," +
                "{\"matcher\":\"Read\",\"hooks\":[{\"type\":\"command\",\"command\":\"echo read\"}]}],\"Stop\":[{\"hooks\":[{\"type\":\"command\",\"command\":\"/bin/sleep 45\",\"timeout\":1}]}]}}");
            var ran = (object[])helper.Run("device_hook", new { @event = "PreToolUse", tool_names = new[] { "Bash" }, payload = new { x = 1 } }, web: false)["results"];
            // Only the Bash entry ran. Its stdout is the JSON payload, then " ", the project path
            // and "\n", which shows that the payload reached stdin without a trailing newline.
            Assert.Equal("{\"x\":1} " + helper.Project + "\n", Obj(ran.Single())["stdout"]);
            Assert.Equal(0, Obj(ran.Single())["exit_code"]);
            var slow = (object[])helper.Run("device_hook", new { @event = "Stop" }, web: false)["results"];
            // The timed-out hook is reported with timed_out, and its process has been killed.
            Assert.Equal(true, Obj(slow.Single())["timed_out"]);
            Assert.False(AgentTests.Pgrep("/bin/sleep 45"));
        }
    }

    [Fact]
    public void Hook_matcher_matches_whole_tool_names() {
        // An empty or "*" matcher matches even an empty tool list, while a plain name needs a
        // matching tool. "|" separates whole names, so "Read" does not match "ReadAll". A pattern
        // that is not a valid regex still matches a tool of that exact name.
        Func<string, string[], bool> matches = (matcher, tools) => Extensions.Matches(matcher, tools.ToList());
        Assert.True(matches("", new string[0]));
        Assert.True(matches("*", new string[0]));
        Assert.False(matches("Bash", new string[0]));
        Assert.True(matches("Read|Write", new[] { "Bash", "Write" }));
        Assert.False(matches("Read|Write", new[] { "ReadAll" }));
        Assert.True(matches("mcp__(", new[] { "mcp__(" }));
    }

    /// <summary>
    /// Builds a JSON-RPC 2.0 request with the given id and method, with params defaulting to an
    /// empty object, and sends it as a device_mcp job.
    /// </summary>
    static Dictionary<string, object> Mcp(Helper helper, string server, int id, string method, object parameters = null, bool web = true) {
        return helper.Run("device_mcp", new { server, message = new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "id", id }, { "method", method }, { "params", parameters ?? new { } } } }, web: web);
    }

    [Fact]
    public void Stdio_mcp_server_is_initialized_once_answered_and_follows_config_changes() {
        using (var helper = new Helper()) {
            string script = Path.Combine(Helper.Repo, "tests", "data", "mcp_server.py");
            Func<string, object> add = tag => helper.Run("device_mcp_servers", new { action = "add", name = "echo", config = new { command = "python3", args = new[] { script, tag } } })["ok"];
            Assert.Equal(true, add("first"));
            var init = Obj(Mcp(helper, "echo", 7, "initialize")["response"]);
            Assert.Equal(7, init["id"]);
            Assert.Equal("first", Obj(Obj(init["result"])["serverInfo"])["name"]);
            Assert.Equal(new[] { "peek", "roots" }, Names(Obj(Obj(Mcp(helper, "echo", 8, "tools/list", web: false)["response"])["result"])["tools"]));
            var peek = Obj(Obj(Mcp(helper, "echo", 9, "tools/call", new { name = "peek" }, web: false)["response"])["result"]);
            Assert.Equal(new[] { "project" }, Names(peek["roots"]));
            Assert.Equal("approval_required", Mcp(helper, "echo", 10, "tools/call", new { name = "roots" }, web: false)["error"]);
            // Adding the same name with a new tag makes the next initialize answer "second", so
            // the running server follows the changed configuration.
            Assert.Equal(true, add("second"));
            Assert.Equal("second", Obj(Obj(Obj(Mcp(helper, "echo", 11, "initialize")["response"])["result"])["serverInfo"])["name"]);
        }
    }

    [Fact]
    public void Http_mcp_server_keeps_its_session_and_answers_as_json_or_event_stream() {
        int port = Helper.FreePort();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/mcp/");
        listener.Start();
        var sessions = new List<string>();
        // The server gives initialize a JSON reply with session "s-1". A request with an id gets
        // an event-stream reply, and a notification gets 202 with an empty body.
        new Thread(delegate() {
            while (listener.IsListening) {
                HttpListenerContext context;
                // GetContext throws once the listener is closed in finally, which ends the thread.
                try { context = listener.GetContext(); } catch (Exception) { return; }
                var message = Obj(Helper.Json.DeserializeObject(new StreamReader(context.Request.InputStream).ReadToEnd()));
                string method = (string)message["method"];
                // Each request is recorded as method=session header, under a lock because the test
                // thread reads the list.
                lock (sessions) sessions.Add(method + "=" + context.Request.Headers["Mcp-Session-Id"]);
                byte[] body = new byte[0];
                if (method == "initialize") {
                    context.Response.AddHeader("Mcp-Session-Id", "s-1");
                    context.Response.ContentType = "application/json";
                    body = Encoding.UTF8.GetBytes(Helper.Json.Serialize(new { jsonrpc = "2.0", id = message["id"], result = new { protocolVersion = "2025-06-18" } }));
                } else if (message.ContainsKey("id")) {
                    context.Response.ContentType = "text/event-stream";
                    body = Encoding.UTF8.GetBytes("event: message\ndata: " + Helper.Json.Serialize(new { jsonrpc = "2.0", id = message["id"], result = new { tools = new[] { new { name = "remote" } } } }) + "\n\n");
                } else context.Response.StatusCode = 202;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        try {
            using (var helper = new Helper()) {
                Assert.Equal(true, helper.Run("device_mcp_servers", new { action = "add", name = "web", config = new { type = "http", url = "http://127.0.0.1:" + port + "/mcp/" } })["ok"]);
                var tools = Obj(Mcp(helper, "web", 3, "tools/list", web: false)["response"]);
                // The id survives even though the answer arrived as an event-stream frame.
                Assert.Equal(3, tools["id"]);
                Assert.Equal(new[] { "remote" }, Names(Obj(tools["result"])["tools"]));
                // Before the first call the helper initializes without a session, sends
                // notifications/initialized, then sends every later request with the returned
                // session id.
                lock (sessions) Assert.Equal(new[] { "initialize=", "notifications/initialized=s-1", "tools/list=s-1" }, sessions);
            }
        } finally { listener.Close(); }
    }

    [Fact]
    public void Mcp_server_config_is_listed_removed_and_checked() {
        using (var helper = new Helper()) {
            var add = new { action = "add", name = "tool-1", config = new { command = "python3", env = new { A = "1" } } };
            // Adding without web approval is refused, and nothing is stored.
            Assert.Equal("approval_required", helper.Run("device_mcp_servers", add, web: false)["error"]);
            Assert.Empty(Obj(helper.Run("device_mcp_servers", new { action = "list" })["servers"]));
            helper.Run("device_mcp_servers", add);
            var listed = Obj(Obj(helper.Run("device_mcp_servers", new { action = "list" })["servers"])["tool-1"]);
            // Servers added this way are listed with source "netaccess", and their env values are
            // kept.
            Assert.Equal("netaccess", listed["source"]);
            Assert.Equal("1", Obj(listed["env"])["A"]);
            // Removal needs no web approval.
            Assert.Equal(true, helper.Run("device_mcp_servers", new { action = "remove", name = "tool-1" }, web: false)["removed"]);
            Assert.Empty(Obj(helper.Run("device_mcp_servers", new { action = "list" })["servers"]));
            // A name with a space is rejected as invalid_arguments, and so is this plain http URL.
            Assert.Equal("invalid_arguments", helper.Run("device_mcp_servers", new { action = "add", name = "bad name", config = new { command = "x" } })["error"]);
            Assert.Equal("invalid_arguments", helper.Run("device_mcp_servers", new { action = "add", name = "web", config = new { type = "http", url = "http://mcp.example/" } })["error"]);
        }
    }

    [Fact]
    public void Plugins_install_from_a_marketplace_show_in_context_and_go_when_disabled_or_removed() {
        using (var helper = new Helper()) {
            // Merges the action and the anonymous object's properties into one flat argument
            // dictionary, and always sends without web approval.
            Func<string, object, Dictionary<string, object>> plugins = (action, args) => {
                var all = new Dictionary<string, object> { { "action", action } };
                foreach (var property in (args ?? new { }).GetType().GetProperties()) all[property.Name] = property.GetValue(args);
                return helper.Run("device_plugins", all, web: false);
            };
            // Lists the context's skills as source/name.
            Func<IEnumerable<string>> skills = () => ((object[])helper.Run("device_context", new { })["skills"]).Select(item => Obj(item)["source"] + "/" + Obj(item)["name"]);
            // Helper points the raw and codeload bases at the Portal, which serves
            // tests/data/github, so "acme/market" resolves from local test data.
            Assert.Equal("acme-market", Obj(plugins("add_marketplace", new { repo = "acme/market" })["marketplace"])["name"]);
            Assert.Contains("acme-market", Names(plugins("marketplaces", null)["marketplaces"]));
            Assert.Equal(new[] { "greeter" }, Names(plugins("catalog", new { marketplace = "acme-market" })["plugins"]));
            var installed = Obj(plugins("install", new { marketplace = "acme-market", plugin = "greeter" })["plugin"]);
            // The installed plugin reports one skill, command, hook and MCP server.
            Assert.Equal(new object[] { 1, 1, 1, 1 }, new[] { installed["skills"], installed["commands"], installed["hooks"], installed["mcp_servers"] });
            Assert.Equal(new[] { "acme-market/greeter" }, Names(plugins("list", null)["plugins"], "id"));
            // Plugin skills carry the source "plugin:marketplace/plugin".
            Assert.Contains("plugin:acme-market/greeter/greet", skills());
            Assert.True(Obj(helper.Run("device_context", new { })["mcp_servers"]).ContainsKey("greeter-mcp"));
            // Disabling removes the plugin's skills from the context while it stays installed,
            // until remove.
            plugins("disable", new { id = "acme-market/greeter" });
            Assert.DoesNotContain("plugin:acme-market/greeter/greet", skills());
            Assert.Equal(true, plugins("remove", new { id = "acme-market/greeter" })["removed"]);
            Assert.Empty((object[])plugins("list", null)["plugins"]);
            Assert.Equal(true, plugins("remove_marketplace", new { name = "acme-market" })["removed"]);
        }
    }

    [Fact]
    public void Plugin_archive_entry_that_climbs_out_is_refused() {
        using (var zip = new MemoryStream()) {
            // The entry "repo-main/../evil.txt" leaves the archive's top folder once it is
            // resolved.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (var entry = new StreamWriter(archive.CreateEntry("repo-main/../evil.txt").Open())) entry.Write("x");
            string staging = Path.Combine(Path.GetTempPath(), "vv-staging-" + Guid.NewGuid().ToString("N"));
            var extract = typeof(PluginManager).GetMethod("Extract", BindingFlags.NonPublic | BindingFlags.Static);
            // Extract is private and static, so it is invoked by reflection, which wraps the
            // ToolException in a TargetInvocationException.
            var error = Assert.Throws<TargetInvocationException>(() => extract.Invoke(null, new object[] { zip.ToArray(), "", staging, CancellationToken.None }));
            Assert.Equal("unsafe_archive", ((ToolException)error.InnerException).Code);
            // Deleting staging relies on Extract having created it, because Directory.Delete
            // throws on a missing folder.
            Directory.Delete(staging, true);
        }
    }
}
