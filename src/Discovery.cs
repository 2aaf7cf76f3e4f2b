/*
 * Gathers Claude Code configuration from the project folder, the user's home, the application's
 * own claude folder and each enabled plugin, then merges it into one snapshot. Origins builds a
 * ConfigOrigin per source in priority order: project, user, netaccess, then plugins. Scan walks
 * those origins, keeping the first skill, agent, command or MCP server seen under each name and
 * charging skill, agent and command texts against a shared byte budget. Context turns the snapshot
 * into one JSON-ready result and shrinks it when it grows past 1 MiB. Counts reuses the same
 * parsing to tally a single plugin's contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
/// <summary>Reads every configuration source Claude Code can use and joins names with plugins.</summary>
internal sealed class Discovery {
    /// <summary>
    /// The recognised hook event names. HooksOf uses them to spot a bare event map, and AddHooks
    /// uses them to drop any other key.
    /// </summary>
    public static readonly string[] Events = "PreToolUse PostToolUse UserPromptSubmit Stop SubagentStop SessionStart SessionEnd PreCompact Notification".Split(' ');
    /// <summary>
    /// Folder names that SkillFiles never descends into, matched case-insensitively.
    /// </summary>
    private static readonly HashSet<string> SkippedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".git","node_modules","__pycache__",".venv","venv" };
    /// <summary>
    /// ClaudeMdBudget is shared by all CLAUDE.md files in one scan. TextBudget is shared by all
    /// skill, agent and command texts in one Scan, so later origins can end up with clipped or
    /// empty text.
    /// </summary>
    private const int ClaudeMdBudget = 64 * 1024, TextBudget = 512 * 1024;
    private readonly Settings settings;
    private readonly PluginManager plugins;

    public Discovery(Settings settings, PluginManager plugins) {
        this.settings = settings; this.plugins = plugins;
    }

    /// <summary>NetAccess has its own independent ~/.claude entirely inside its application data root.</summary>
    public static string ClaudeDirectory { get { return Path.Combine(Program.DataDirectory, "claude"); } }

    /// <summary>
    /// Returns null when no project folder is set or the folder no longer exists, and every caller
    /// treats null as "no project". Trailing backslashes are removed so that later Path.Combine and
    /// parent-walk steps see a clean path.
    /// </summary>
    private string Project() {
        string folder = settings.ProjectFolder;
        if (folder == null || !Directory.Exists(folder)) return null;
        return folder.TrimEnd('\\');
    }

    /// <summary>
    /// The order of the list is the priority order, because Scan keeps the first item found under
    /// each name. A project skill therefore hides a user skill of the same name. Plugins come last,
    /// and a plugin is included only when its directory exists.
    /// </summary>
    public List<ConfigOrigin> Origins() {
        var origins = new List<ConfigOrigin>();
        string project = Project(), user = Program.HomeDirectory;
        if (project != null) {
            var origin = Standard("project", Path.Combine(project, ".claude"));
            origin.HookSets.Add(HooksOf(Json.ReadFile(Path.Combine(project, ".claude", "settings.json"))));
            origin.HookSets.Add(HooksOf(Json.ReadFile(Path.Combine(project, ".claude", "settings.local.json"))));
            // The flag false marks a non-plugin MCP source, so Scan reads servers only from an
            // "mcpServers" object in it.
            origin.McpSets.Add(new KeyValuePair<Dictionary<string, object>, bool>(Json.ReadFile(Path.Combine(project, ".mcp.json")), false));
            origins.Add(origin);
        }
        var userOrigin = Standard("user", Path.Combine(user, ".claude"));
        userOrigin.HookSets.Add(HooksOf(Json.ReadFile(Path.Combine(user, ".claude", "settings.json"))));
        userOrigin.McpSets.Add(new KeyValuePair<Dictionary<string, object>, bool>(Json.ReadFile(Path.Combine(user, ".claude.json")), false));
        origins.Add(userOrigin);
        var net = Standard("netaccess", ClaudeDirectory);
        net.HookSets.Add(HooksOf(Json.ReadFile(Path.Combine(ClaudeDirectory, "settings.json"))));
        net.McpSets.Add(new KeyValuePair<Dictionary<string, object>, bool>(Json.ReadFile(Path.Combine(ClaudeDirectory, "mcp.json")), false));
        origins.Add(net);
        foreach (var plugin in plugins.Enabled()) {
            if (Directory.Exists(plugin.Directory)) origins.Add(PluginOrigin("plugin:" + plugin.Id, plugin.Directory));
        }
        return origins;
    }

    /// <summary>
    /// Every origin gets the conventional skills, agents and commands folders under its root.
    /// Folders that do not exist are skipped later by Skills and Markdown.
    /// </summary>
    private static ConfigOrigin Standard(string source, string root) {
        var origin = new ConfigOrigin { Source = source, Root = root };
        origin.SkillRoots.Add(Path.Combine(root, "skills"));
        origin.AgentPaths.Add(Path.Combine(root, "agents"));
        origin.CommandPaths.Add(Path.Combine(root, "commands"));
        return origin;
    }

    /// <summary>
    /// The manifest can add more skill, agent and command locations on top of the conventional
    /// ones. The hooks and mcpServers entries may be an inline object or one or more paths.
    /// </summary>
    public static ConfigOrigin PluginOrigin(string source, string directory) {
        var origin = Standard(source, directory);
        origin.PluginRoot = directory;
        var manifest = Json.ReadFile(Path.Combine(directory, ".claude-plugin", "plugin.json"));
        foreach (var path in Paths(manifest, "skills", directory)) origin.SkillRoots.Add(path);
        foreach (var path in Paths(manifest, "agents", directory)) origin.AgentPaths.Add(path);
        foreach (var path in Paths(manifest, "commands", directory)) origin.CommandPaths.Add(path);
        string hooksFile = Path.Combine(directory, "hooks", "hooks.json");
        // hooks/hooks.json is always read. A manifest path that resolves to this same file is
        // skipped below, so its hooks are not counted twice.
        origin.HookSets.Add(HooksOf(Json.ReadFile(hooksFile)));
        if (manifest != null && manifest.TryGetValue("hooks", out object hooks)) {
            if (hooks is Dictionary<string, object> inline) origin.HookSets.Add(HooksOf(inline));
            else foreach (var path in Paths(manifest, "hooks", directory)) {
                if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(hooksFile), StringComparison.OrdinalIgnoreCase)) origin.HookSets.Add(HooksOf(Json.ReadFile(path)));
            }
        }
        string mcpFile = Path.Combine(directory, ".mcp.json");
        // The flag true lets Scan accept a plugin MCP file that is a bare map of server objects
        // with no "mcpServers" wrapper.
        origin.McpSets.Add(new KeyValuePair<Dictionary<string, object>, bool>(Json.ReadFile(mcpFile), true));
        if (manifest != null && manifest.TryGetValue("mcpServers", out object mcp)) {
            if (mcp is Dictionary<string, object> inline) origin.McpSets.Add(new KeyValuePair<Dictionary<string, object>, bool>(inline, true));
            else foreach (var path in Paths(manifest, "mcpServers", directory)) {
                if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(mcpFile), StringComparison.OrdinalIgnoreCase))
                    origin.McpSets.Add(new KeyValuePair<Dictionary<string, object>, bool>(Json.ReadFile(path), true));
            }
        }
        return origin;
    }

    /// <summary>
    /// Accepts either a settings-style file with a "hooks" object or a file whose top level is
    /// already the event map. Any other shape, or a null file, yields null, which AddHooks ignores.
    /// </summary>
    private static Dictionary<string, object> HooksOf(Dictionary<string, object> file) {
        if (file == null) return null;
        var wrapped = Json.Child(file, "hooks");
        if (wrapped != null) return wrapped;
        return Events.Any(file.ContainsKey) ? file : null;
    }

    /// <summary>
    /// When texts is false, only hooks, MCP servers and plugins are collected. CLAUDE.md files,
    /// skills, agents and commands are skipped entirely.
    /// </summary>
    public ContextSnapshot Scan(bool texts) {
        var snapshot = new ContextSnapshot { Project = Project(), Home = Program.HomeDirectory };
        var origins = Origins();
        if (texts) ReadClaudeMd(snapshot);
        int budget = TextBudget;
        var skillNames = new HashSet<string>(StringComparer.Ordinal);
        var agentNames = new HashSet<string>(StringComparer.Ordinal);
        var commandNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var origin in origins) {
            // Names from plugin origins are prefixed with the plugin source, such as
            // "plugin:x/deploy". Two plugins can then both have a "deploy" skill, and a plugin
            // item never collides with a project or user item. An empty PluginRoot marks a
            // non-plugin origin.
            string qualified = origin.PluginRoot.Length == 0 ? "" : origin.Source + "/";
            if (texts) {
                // Charge runs only for items that win their name, so the budget is not spent on
                // duplicates that are thrown away.
                foreach (var item in Skills(origin)) if (skillNames.Add(qualified + (string)item["name"])) { Charge(item, "skill_md", ref budget); snapshot.Skills.Add(item); }
                foreach (var item in Markdown(origin.AgentPaths, false, origin.Source)) if (agentNames.Add(qualified + (string)item["name"])) { Charge(item, "content", ref budget); snapshot.Agents.Add(item); }
                foreach (var item in Markdown(origin.CommandPaths, true, origin.Source)) if (commandNames.Add(qualified + (string)item["name"])) { Charge(item, "content", ref budget); snapshot.Commands.Add(item); }
            }
            foreach (var events in origin.HookSets) AddHooks(snapshot.Hooks, events, origin);
            foreach (var pair in origin.McpSets) {
                var servers = Json.Child(pair.Key, "mcpServers");
                // The bare-map fallback applies only to plugin sets (pair.Value true), and only
                // when every value is an object that could be a server definition.
                if (servers == null && pair.Value && pair.Key != null && pair.Key.Values.All(item => item is Dictionary<string, object>)) servers = pair.Key;
                if (servers != null) foreach (var server in servers) {
                    // The first origin to define a server name keeps it. Later definitions with
                    // the same name are ignored even when they differ.
                    if (snapshot.FindMcp(server.Key) == null) {
                        var config = McpConfig.From(server.Key, server.Value as Dictionary<string, object>, origin.Source, origin.PluginRoot);
                        if (config != null) snapshot.Mcp.Add(config);
                    }
                }
            }
        }
        // Lists every installed plugin, disabled ones included, unlike Origins, which reads only
        // enabled plugins.
        foreach (var plugin in plugins.Installed()) snapshot.Plugins.Add(new Dictionary<string, object> { { "id", plugin.Id }, { "name", plugin.Name }, { "version", plugin.Version }, { "enabled", plugin.IsEnabled } });
        return snapshot;
    }

    /// <summary>
    /// Clips item[key] to the bytes left and subtracts what was kept. For example, with 100 bytes
    /// left and a 300-byte text, about 100 bytes are kept, the item is marked truncated, and the
    /// budget drops to about 0. Every later item then becomes an empty string marked truncated.
    /// </summary>
    private static void Charge(Dictionary<string, object> item, string key, ref int budget) {
        string text = item[key] as string ?? "";
        bool truncated;
        string clipped = Atomic.Utf8Prefix(text, Math.Max(0, budget), out truncated);
        budget -= Encoding.UTF8.GetByteCount(clipped);
        item[key] = clipped;
        if (truncated) item["truncated"] = true;
    }

    /// <summary>
    /// Each group under a known event becomes one HookGroup tagged with its origin. Entries that
    /// are not objects are skipped, and a group left with no commands is not added.
    /// </summary>
    private static void AddHooks(List<HookGroup> output, Dictionary<string, object> events, ConfigOrigin origin) {
        if (events == null) return;
        foreach (var pair in events) {
            if (!Array.Exists(Events, name => name == pair.Key)) continue;
            var array = pair.Value as System.Collections.IList;
            if (array == null) continue;
            foreach (var raw in array) {
                var group = raw as Dictionary<string, object>;
                if (group == null) continue;
                var parsed = new HookGroup { Event = pair.Key, Matcher = Json.Str(group, "matcher") ?? "", Source = origin.Source, Root = origin.PluginRoot };
                var items = Json.Items(group, "hooks");
                if (items == null) continue;
                foreach (var rawHook in items) {
                    var hook = rawHook as Dictionary<string, object>;
                    string command = Json.Str(hook, "command");
                    if (hook == null) continue;
                    long? timeout = hook.TryGetValue("timeout", out object timeoutValue) ? Arg.Number(timeoutValue) : null;
                    // ${CLAUDE_PLUGIN_ROOT} is expanded only for plugin origins. Elsewhere the
                    // placeholder stays as written.
                    if (command != null && origin.PluginRoot.Length != 0) command = command.Replace("${CLAUDE_PLUGIN_ROOT}", origin.PluginRoot);
                    // A missing or non-positive timeout becomes 60, and larger values are capped
                    // at 3600. For example, 0 gives 60, 90 gives 90 and 7200 gives 3600.
                    parsed.Hooks.Add(new HookCommand { Type = Json.Str(hook, "type") ?? "command", Command = command ?? "", Timeout = timeout == null || timeout.Value <= 0 ? 60 : (int)Math.Min(timeout.Value, 3600) });
                }
                if (parsed.Hooks.Count != 0) output.Add(parsed);
            }
        }
    }

    /// <summary>
    /// Regroups the flat hook list by event, keeping the order within each event, and adds source
    /// and root so that each group's origin shows in the output.
    /// </summary>
    public static Dictionary<string, object> HooksJson(IEnumerable<HookGroup> groups) {
        var root = new Dictionary<string, object>();
        foreach (var group in groups) {
            if (!root.TryGetValue(group.Event, out object bucket)) root[group.Event] = bucket = new List<object>();
            ((List<object>)bucket).Add(new Dictionary<string, object> { { "matcher", group.Matcher }, { "source", group.Source }, { "root", group.Root }, { "hooks", group.Hooks.Select(hook => new Dictionary<string, object> { { "type", hook.Type }, { "command", hook.Command }, { "timeout", hook.Timeout } }).ToArray() } });
        }
        return root;
    }

    /// <summary>
    /// Candidate files are listed from most to least specific, and the shared 64 KiB budget is
    /// spent in that order. A large project CLAUDE.md can therefore leave the user and netaccess
    /// files empty but still listed with truncated set.
    /// </summary>
    private void ReadClaudeMd(ContextSnapshot snapshot) {
        var paths = new List<KeyValuePair<string, string>>();
        string folder = snapshot.Project;
        if (folder != null) {
            paths.Add(new KeyValuePair<string, string>(Path.Combine(folder, "CLAUDE.md"), "project"));
            paths.Add(new KeyValuePair<string, string>(Path.Combine(folder, "CLAUDE.local.md"), "project_local"));
            paths.Add(new KeyValuePair<string, string>(Path.Combine(folder, ".claude", "CLAUDE.md"), "project_dir"));
            // Walks up from the project's parent and stops before the drive root. For C:\a\b\c it
            // adds C:\a\b and C:\a but not C:\, because GetDirectoryName of a root is null.
            for (string parent = Path.GetDirectoryName(folder); parent != null && Path.GetDirectoryName(parent) != null; parent = Path.GetDirectoryName(parent))
                paths.Add(new KeyValuePair<string, string>(Path.Combine(parent, "CLAUDE.md"), "parent"));
        }
        paths.Add(new KeyValuePair<string, string>(Path.Combine(snapshot.Home, ".claude", "CLAUDE.md"), "user"));
        paths.Add(new KeyValuePair<string, string>(Path.Combine(ClaudeDirectory, "CLAUDE.md"), "netaccess"));
        int budget = ClaudeMdBudget;
        foreach (var item in paths) {
            string text = ReadText(item.Key, 256 * 1024);
            if (text == null) continue;
            bool truncated;
            string clipped = Atomic.Utf8Prefix(text, Math.Max(0, budget), out truncated);
            budget -= Encoding.UTF8.GetByteCount(clipped);
            snapshot.ClaudeMd.Add(new Dictionary<string, object> { { "path", item.Key }, { "kind", item.Value }, { "content", clipped }, { "truncated", truncated } });
        }
    }

    /// <summary>
    /// Reads at most limit bytes, so longer files are cut at that byte count before decoding. The
    /// share flags let the file be read while another process writes to or deletes it. Any failure
    /// returns null, which callers treat the same as a missing file.
    /// </summary>
    private static string ReadText(string path, int limit) {
        try {
            if (!File.Exists(path)) return null;
            byte[] data;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                data = new byte[(int)Math.Min(stream.Length, limit)];
                int total = 0;
                // A single Read may return fewer bytes than asked for, so the loop keeps reading.
                // It stops early if the file shrank, and the array is then trimmed to what was
                // read.
                while (total < data.Length) {
                    int count = stream.Read(data, total, data.Length - total);
                    if (count <= 0) break;
                    total += count;
                }
                if (total < data.Length) Array.Resize(ref data, total);
            }
            Encoding ignored; bool bom;
            return TextCodec.Decode(data, out ignored, out bom);
        } catch (Exception) { return null; }
    }

    /// <summary>
    /// Frontmatter counts only when "---" opens the text, after an optional BOM. The name line may
    /// be quoted, so 'name: "review"' gives "review". Null means "use the fallback name".
    /// </summary>
    private static string FrontmatterName(string text) {
        if (text == null) return null;
        var outer = Regex.Match(text, @"\A\uFEFF?---\r?\n(.*?)\r?\n---", RegexOptions.Singleline);
        if (!outer.Success) return null;
        var name = Regex.Match(outer.Groups[1].Value, @"^name:\s*[""']?([^""'\r\n]+?)[""']?\s*$", RegexOptions.Multiline);
        return name.Success ? name.Groups[1].Value.Trim() : null;
    }

    private static string[] SafeDirectories(string root) {
        try { return Directory.GetDirectories(root); } catch (Exception) { return new string[0]; }
    }

    /// <summary>
    /// Uses an explicit stack rather than recursion and stops at 200 files. Reparse points are
    /// skipped, so a link cannot send the walk into a cycle or outside the skill. Paths are
    /// returned relative with forward slashes, excluding only the top-level SKILL.md, which is
    /// already returned as skill_md.
    /// </summary>
    private static string[] SkillFiles(string folder) {
        var output = new List<string>();
        var pending = new Stack<string>();
        pending.Push(folder);
        while (pending.Count != 0 && output.Count < 200) {
            string current = pending.Pop();
            try {
                foreach (var info in new DirectoryInfo(current).EnumerateFileSystemInfos()) {
                    if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    if ((info.Attributes & FileAttributes.Directory) != 0) {
                        if (!SkippedFolders.Contains(info.Name)) pending.Push(info.FullName);
                        continue;
                    }
                    // Relies on every enumerated path lying under folder, so stripping its length
                    // plus one separator leaves the relative part.
                    string relative = info.FullName.Substring(folder.TrimEnd('\\').Length + 1).Replace('\\', '/');
                    if (relative != "SKILL.md") output.Add(relative);
                    if (output.Count >= 200) break;
                }
            } catch (Exception) { }
        }
        output.Sort(StringComparer.OrdinalIgnoreCase);
        return output.ToArray();
    }

    /// <summary>
    /// Repeats Scan's hook and MCP parsing for one plugin without deduplication or text budgets, so
    /// the numbers count everything the plugin declares. For MCP, the bare-map form is accepted for
    /// every set, which matches Scan because all of these sets come from a plugin.
    /// </summary>
    public static Dictionary<string, object> Counts(string directory, string id) {
        var origin = PluginOrigin("plugin:" + id, directory);
        var hooks = new List<HookGroup>();
        foreach (var events in origin.HookSets) AddHooks(hooks, events, origin);
        var mcp = new HashSet<string>();
        foreach (var pair in origin.McpSets) { var servers = Json.Child(pair.Key, "mcpServers"); if (servers == null && pair.Key != null && pair.Key.Values.All(item => item is Dictionary<string, object>)) servers = pair.Key;
            if (servers != null) foreach (string name in servers.Keys) mcp.Add(name); }
        return new Dictionary<string, object> {
            { "skills", Skills(origin).Count() }, { "agents", Markdown(origin.AgentPaths, false, origin.Source).Count() },
            { "commands", Markdown(origin.CommandPaths, true, origin.Source).Count() }, { "hooks", hooks.Sum(group => group.Hooks.Count) }, { "mcp_servers", mcp.Count } };
    }

    /// <summary>
    /// The result arrays hold the same dictionaries as the snapshot, so clearing fields on snapshot
    /// items below also changes what the result will serialize.
    /// </summary>
    public object Context(CancellationToken cancel) {
        var snapshot = Scan(true);
        var result = Result.Ok();
        result["project_folder"] = snapshot.Project;
        result["home"] = snapshot.Home;
        result["os"] = SystemTools.OsName();
        result["claude_md"] = snapshot.ClaudeMd.ToArray();
        result["git"] = snapshot.Project == null ? null : Git.Describe(snapshot.Project, cancel);
        result["skills"] = snapshot.Skills.ToArray();
        result["agents"] = snapshot.Agents.ToArray();
        result["commands"] = snapshot.Commands.ToArray();
        result["hooks"] = HooksJson(snapshot.Hooks);
        result["mcp_servers"] = snapshot.Mcp.ToDictionary(item => item.Name, item => (object)item.ToJson(true));
        result["plugins"] = snapshot.Plugins.ToArray();
        // Shrinks in steps until the JSON fits in 1 MiB. Skill file lists are dropped first, then
        // all command texts, then agent texts, then skill texts, with the size checked again
        // before each category. Empty placeholders stay, so names and paths are never removed.
        if (Encoding.UTF8.GetByteCount(Json.Serialize(result)) > 1024 * 1024) {
            foreach (var skill in snapshot.Skills) skill["files"] = new string[0];
            result["truncated"] = true;
            foreach (var value in new[] { snapshot.Commands, snapshot.Agents, snapshot.Skills }) {
                if (Encoding.UTF8.GetByteCount(Json.Serialize(result)) <= 1024 * 1024) break;
                foreach (var item in value) {
                    if (item.ContainsKey("content")) item["content"] = "";
                    if (item.ContainsKey("skill_md")) item["skill_md"] = "";
                    item["truncated"] = true;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// A manifest value may be a single string or a list. Non-string and empty entries are skipped,
    /// and the paths that survive are returned fully resolved.
    /// </summary>
    private static IEnumerable<string> Paths(Dictionary<string, object> manifest, string key, string directory) {
        if (manifest == null || !manifest.TryGetValue(key, out object value) || value == null) yield break;
        var list = value is string ? new object[] { value } : value as System.Collections.IList;
        if (list == null) yield break;
        // The trailing separator stops a sibling folder whose name starts with the plugin folder's
        // name from passing the prefix test. Rooted paths and ones that climb out with ".." are
        // dropped.
        string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var raw in list) {
            string path = raw as string;
            if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path.Replace('/', '\\'))) continue;
            string full;
            try { full = Path.GetFullPath(Path.Combine(directory, path.Replace('/', Path.DirectorySeparatorChar))); } catch (Exception) { continue; }
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
            yield return full;
        }
    }

    /// <summary>
    /// A skill root that itself holds SKILL.md is treated as one skill. Otherwise each immediate
    /// subfolder with a readable SKILL.md is a skill, taken in case-insensitive name order so that
    /// name conflicts resolve the same way every time.
    /// </summary>
    private static IEnumerable<Dictionary<string, object>> Skills(ConfigOrigin origin) {
        foreach (string root in origin.SkillRoots) {
            if (!Directory.Exists(root)) continue;
            string[] candidates = File.Exists(Path.Combine(root, "SKILL.md")) ? new[] { root } : SafeDirectories(root);
            foreach (string directory in candidates.OrderBy(item => item, StringComparer.OrdinalIgnoreCase)) {
                string file = Path.Combine(directory, "SKILL.md");
                string text = ReadText(file, 256 * 1024);
                if (text == null) continue;
                // The frontmatter name wins over the folder name, so two folders declaring the
                // same name collide in Scan and only the first is kept.
                yield return new Dictionary<string, object> { { "name", FrontmatterName(text) ?? Path.GetFileName(directory) }, { "source", origin.Source }, { "dir", directory }, { "skill_md", text }, { "files", SkillFiles(directory) } };
            }
        }
    }

    /// <summary>
    /// Each path may be a single .md file or a folder. Commands search subfolders and agents read
    /// only the top level, and a folder yields at most 500 files. Because Take runs before sorting,
    /// which 500 files are kept follows the file system's enumeration order.
    /// </summary>
    private static IEnumerable<Dictionary<string, object>> Markdown(List<string> paths, bool recursive, string source) {
        foreach (string path in paths) {
            var files = new List<string>();
            string baseDir = path;
            if (File.Exists(path) && path.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) { files.Add(path); baseDir = Path.GetDirectoryName(path); }
            else if (Directory.Exists(path)) { try { files.AddRange(Directory.GetFiles(path, "*.md", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).Take(500)); } catch (Exception) { } }
            foreach (string file in files.OrderBy(item => item, StringComparer.OrdinalIgnoreCase)) {
                string text = ReadText(file, 128 * 1024);
                if (text == null) continue;
                // The name is the path relative to the folder, without ".md" and with separators
                // turned into colons, so commands\git\commit.md becomes "git:commit".
                string relative = file.Substring(baseDir.TrimEnd('\\').Length + 1);
                relative = relative.Substring(0, relative.Length - 3).Replace(Path.DirectorySeparatorChar, ':');
                // Commands always use this path-derived name. Agents prefer a frontmatter name and
                // fall back to the path-derived one.
                string name = recursive ? relative : (FrontmatterName(text) ?? relative);
                yield return new Dictionary<string, object> { { "name", name }, { "source", source }, { "path", file }, { "content", text } };
            }
        }
    }
}
