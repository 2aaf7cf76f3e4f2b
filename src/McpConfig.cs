/*
 * Turns raw parsed JSON server definitions into typed McpConfig objects, normalising the transport
 * type and substituting a plugin root placeholder, and turns them back into dictionaries, which
 * Fingerprint flattens into one string. ConfigOrigin collects what one configuration source
 * contributes: skill, agent and command paths, plus hook and server sets. ContextSnapshot holds
 * the gathered results for a project and home directory, and looks up servers by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal sealed class McpConfig
{
    public string Name;
    public string Type;
    public string Command;
    public List<string> Args = new List<string>();
    public Dictionary<string, string> Env = new Dictionary<string, string>();
    public string Url;
    public Dictionary<string, string> Headers = new Dictionary<string,string>();
    public string Source;
    public string Root;

    /// <summary>
    /// Emits only the fields that match Type: stdio gets command, args and env, and any other type,
    /// including unrecognised ones such as "sse", gets url and headers. Source is added only when
    /// withSource is true.
    /// </summary>
    public Dictionary<string, object> ToJson(bool withSource)
    {
        Dictionary<string, object> value = new Dictionary<string, object>();
        value["type"] = Type;
        if (Type == "stdio")
        {
            value["command"] = Command;
            value["args"] = Args.ToArray();
            value["env"] = Env.ToDictionary(item => item.Key, item => (object)item.Value);
        }
        else
        {
            value["url"] = Url;
            value["headers"] = Headers.ToDictionary(item => item.Key, item => (object)item.Value);
        }
        if (withSource) value["source"] = Source;
        return value;
    }

    /// <summary>
    /// Appends Root after a bar to the JSON form that includes Source, so two configs with equal
    /// fields but a different Source or Root give different strings.
    /// </summary>
    public string Fingerprint() { return Json.Serialize(ToJson(true)) + "|" + Root; }

    /// <summary>
    /// Returns null for null raw input, and a null pluginRoot is stored as an empty Root.
    /// </summary>
    public static McpConfig From(string name, Dictionary<string, object> raw, string source, string pluginRoot)
    {
        if (raw == null) return null;
        McpConfig value = new McpConfig { Name = name, Source = source, Root = pluginRoot ?? "" };
        // Falls back to "transport" when "type" is absent, and lower-cases the result so later
        // comparisons ignore case.
        string type = (Json.Str(raw, "type") ?? Json.Str(raw, "transport") ?? "").ToLowerInvariant();
        value.Url = Json.Str(raw, "url");
        value.Command = Json.Str(raw, "command");
        if (type == "streamable-http" || type == "streamablehttp" || type == "streamable_http") type = "http";
        // With no type given, a url without a command means http. Anything else means stdio, for
        // example both url and command, or neither of them.
        if (type.Length == 0) type = value.Url != null && value.Command == null ? "http" : "stdio";
        value.Type = type;
        var args = Json.Items(raw, "args");
        // Skips null entries and converts other values with the invariant culture, so a number 5
        // becomes "5". Env and headers below follow the same rule.
        if (args != null) { foreach (var item in args) { if (item != null) value.Args.Add(Convert.ToString(item, CultureInfo.InvariantCulture)); } }
        var env = Json.Child(raw, "env");
        if (env != null) { foreach (var item in env) { if (item.Value != null) value.Env[item.Key] = Convert.ToString(item.Value, CultureInfo.InvariantCulture); } }
        var headers = Json.Child(raw, "headers");
        if (headers != null) { foreach (var item in headers) { if (item.Value != null) value.Headers[item.Key] = Convert.ToString(item.Value, CultureInfo.InvariantCulture); } }
        // Replaces the placeholder only when a plugin root is given; otherwise it stays literal in
        // every field.
        if (!string.IsNullOrEmpty(pluginRoot))
        {
            Func<string, string> root = text => text == null ? null : text.Replace("${CLAUDE_PLUGIN_ROOT}", pluginRoot);
            value.Command = root(value.Command);
            value.Url = root(value.Url);
            value.Args = value.Args.Select(root).ToList();
            value.Env = value.Env.ToDictionary(item => item.Key, item => root(item.Value));
            value.Headers = value.Headers.ToDictionary(item => item.Key, item => root(item.Value));
        }
        return value;
    }
}

internal sealed class ConfigOrigin
{
    public string Source;
    public string Root;
    public string PluginRoot = "";
    public readonly List<string> SkillRoots = new List<string>();
    public readonly List<string> AgentPaths = new List<string>();
    public readonly List<string> CommandPaths = new List<string>();
    public readonly List<Dictionary<string, object>> HookSets = new List<Dictionary<string,object>>();
    public readonly List<KeyValuePair<Dictionary<string, object>, bool>> McpSets = new List<KeyValuePair<Dictionary<string,object>,bool>>();
}

internal sealed class ContextSnapshot
{
    public string Project;
    public string Home;
    public readonly List<object> ClaudeMd = new List<object>();
    public readonly List<Dictionary<string, object>> Skills = new List<Dictionary<string,object>>();
    public readonly List<Dictionary<string, object>> Agents = new List<Dictionary<string,object>>();
    public readonly List<Dictionary<string, object>> Commands = new List<Dictionary<string,object>>();
    public readonly List<HookGroup> Hooks = new List<HookGroup>();
    public readonly List<McpConfig> Mcp = new List<McpConfig>();
    public readonly List<object> Plugins = new List<object>();
    /// <summary>
    /// Matches names exactly and case-sensitively, returns the first entry if there are duplicates,
    /// and returns null when none match.
    /// </summary>
    public McpConfig FindMcp(string name) { return Mcp.FirstOrDefault(item => item.Name == name); }
}
