/*
 * Manages plugins drawn from marketplace catalogs hosted on GitHub, and records known marketplaces
 * and installed plugins in a JSON state file. Handle dispatches each action. Reads take a snapshot
 * of state under the lock. Installs fetch the catalog, resolve the entry to a repo, ref and
 * subfolder, download the repository zip, extract that subfolder into a staging directory, then
 * swap it into Root/market/plugin and record a row. Every load-modify-save sequence runs under one
 * lock, and PluginChanged fires around directory changes so listeners can stop and reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// Installs Claude Code plugins from marketplaces hosted on GitHub and keeps
/// track of them in the helper's own plugins.json.
/// </summary>
internal sealed class PluginManager {
    /// <summary>
    /// One to 64 characters, starting with a letter or digit, then letters, digits, dot, underscore
    /// or dash; \A and \z anchor the whole string, so a trailing newline fails. For example
    /// "my-plugin" passes, while "-x" and "a/b" fail.
    /// </summary>
    private static readonly Regex SafeName = new Regex(@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,63}\z");
    /// <summary>
    /// Exactly one slash, with 1 to 100 allowed characters on each side, as in "owner/repo".
    /// </summary>
    private static readonly Regex RepoName = new Regex(@"\A[A-Za-z0-9_.-]{1,100}/[A-Za-z0-9_.-]{1,100}\z");
    /// <summary>
    /// Slashes are allowed so branch names like "feature/x" pass; CheckRef separately rejects any
    /// ".." segment.
    /// </summary>
    private static readonly Regex RefName = new Regex(@"\A[A-Za-z0-9._/-]{1,200}\z");

    /// <summary>
    /// The official marketplace is always listed first by Markets and cannot be removed or
    /// shadowed.
    /// </summary>
    public const string OfficialRepo = "anthropics/claude-plugins-official";
    public const string OfficialName = "claude-plugins-official";
    public const string OfficialRef = "main";

    /// <summary>
    /// Caps the downloaded repository zip, and sizes the HttpClient's response buffer.
    /// </summary>
    private const long ZipLimit = 50L * 1024 * 1024;
    /// <summary>
    /// Caps the sum of declared uncompressed file sizes in one extraction, and also the bytes
    /// written for any single file.
    /// </summary>
    private const long ExtractLimit = 200L * 1024 * 1024;

    /// <summary>
    /// Per-instance lock that serializes every Load/Save sequence and the directory swaps done
    /// alongside them.
    /// </summary>
    private readonly object gate = new object();

    /// <summary>Fired with the plugin id around a change, so watchers can
    /// reload straight away.</summary>
    public event Action<string> PluginChanged;

    /// <summary>
    /// One static client is shared by all instances and all downloads.
    /// </summary>
    private static readonly HttpClient web = CreateClient();

    private static HttpClient CreateClient() {
        // Redirects are followed automatically, and no cookies are kept between requests.
        HttpClient c = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true, UseCookies = false });
        c.Timeout = TimeSpan.FromMinutes(3);
        // Any buffered response may be at most one byte over the zip limit; Download itself
        // streams and enforces its own per-call limit.
        c.MaxResponseContentBufferSize = ZipLimit + 1;
        // TryAddWithoutValidation adds the value without header-format parsing.
        c.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "NetAccess-Helper/" + Program.Version);
        return c;
    }

    // ---------------------------------------------------------------- state

    private static string StatePath { get { return Path.Combine(Program.DataDirectory, "plugins.json"); } }

    /// <summary>
    /// Each plugin lives at Root/&lt;market&gt;/&lt;plugin&gt;; Installed and Change derive that
    /// path from the id instead of storing it.
    /// </summary>
    public static string Root { get { return Path.Combine(Discovery.ClaudeDirectory, "plugins"); } }

    /// <summary>
    /// A null result from ReadFile yields an empty state. The version is always forced to 1, and
    /// both arrays are created when absent, so callers can use Rows without null checks.
    /// </summary>
    private Dictionary<string, object> Load() {
        // Taken under `gate` by every caller: each one changes state in several
        // steps (claim a directory, write a manifest, then write the state).
        Dictionary<string, object> state = Json.ReadFile(StatePath) ?? new Dictionary<string, object>();
        state["version"] = 1;
        if (Json.Items(state, "marketplaces") == null) state["marketplaces"] = new object[0];
        if (Json.Items(state, "plugins") == null) state["plugins"] = new object[0];
        return state;
    }

    private void Save(Dictionary<string, object> state) {
        // Same caller contract as Load().
        Json.WriteFile(StatePath, state);
    }

    /// <summary>
    /// Items that are not JSON objects are dropped silently. The result is a new list, so callers
    /// edit it and write it back with ToArray.
    /// </summary>
    private static List<Dictionary<string, object>> Rows(Dictionary<string, object> state, string key) {
        return Json.Items(state, key).OfType<Dictionary<string, object>>().ToList();
    }

    /// <summary>The installed plugins, with everything needed to load them.</summary>
    public List<PluginInfo> Installed() {
        Dictionary<string, object> state;
        // Only the read is locked; the list is built from the snapshot after the lock is released.
        lock (gate) state = Load();
        List<PluginInfo> found = new List<PluginInfo>();
        foreach (Dictionary<string, object> row in Rows(state, "plugins")) {
            string id = Json.Str(row, "id") ?? "";
            string[] parts = id.Split('/');
            // Rows whose id is not exactly two safe names are skipped, so a corrupt entry never
            // produces a directory path.
            if (parts.Length != 2 || !SafeName.IsMatch(parts[0]) || !SafeName.IsMatch(parts[1])) continue;
            object enabled;
            // A missing "enabled", or any value other than boolean false, counts as enabled; for
            // example "enabled": "no" fails Equals(..., false), so the plugin stays enabled.
            found.Add(new PluginInfo {
                Id = id, Market = parts[0],
                Name = Json.Str(row, "name") ?? parts[1],
                Version = Json.Str(row, "version") ?? "",
                Installed = Json.Str(row, "installed") ?? "",
                IsEnabled = !row.TryGetValue("enabled", out enabled) || !Equals(enabled, false),
                Directory = Path.Combine(Root, parts[0], parts[1])
            });
        }
        return found;
    }

    /// <summary>
    /// Reads state through Installed, so it takes the lock once and filters the snapshot.
    /// </summary>
    public List<PluginInfo> Enabled() { return Installed().Where(plugin => plugin.IsEnabled).ToList(); }

    private List<Market> Markets(Dictionary<string, object> state) {
        // The official entry is added first, so a stored row with the official name is skipped by
        // the duplicate check below.
        List<Market> all = new List<Market> { new Market { Name = OfficialName, Repo = OfficialRepo, Ref = OfficialRef } };
        foreach (Dictionary<string, object> row in Rows(state, "marketplaces")) {
            string name = Json.Str(row, "name");
            // The first stored row wins for a given name, and rows without a name are ignored; a
            // missing ref defaults to "main".
            if (name != null && !all.Any(item => item.Name == name)) {
                all.Add(new Market { Name = name, Repo = Json.Str(row, "repo") ?? "", Ref = Json.Str(row, "ref") ?? OfficialRef });
            }
        }
        return all;
    }

    private static object MarketJson(Market market) {
        return new Dictionary<string, object> { { "name", market.Name }, { "repo", market.Repo }, { "ref", market.Ref } };
    }

    private static string RequireName(string value, string what) {
        // Throws before the value is used in any path or URL; on success it returns the value
        // unchanged.
        if (value == null || !SafeName.IsMatch(value) || value == "." || value == "..") {
            throw new ToolException(what + " 名称无效：" + (value ?? "（空）"), "invalid_arguments");
        }
        return value;
    }

    // ------------------------------------------------------------ dispatch

    public static bool ListAction(string action) {
        // These actions only read state or fetch a catalog.
        return action == "list" || action == "marketplaces" || action == "catalog";
    }

    public static bool ChangesComputer(string action) {
        // These actions change installed plugin files or their enabled state; the marketplace add
        // and remove actions are not in this set.
        return action == "install" || action == "remove" || action == "enable" || action == "disable";
    }

    /// <summary>
    /// Marketplace and catalog actions are handled inline. Install and the on/off/remove actions go
    /// to their own methods, and any other action throws invalid_arguments.
    /// </summary>
    public object Handle(string action, Dictionary<string, object> args, CancellationToken cancel) {
        switch (action) {
            case "marketplaces": {
                Dictionary<string, object> state;
                lock (gate) state = Load();
                Dictionary<string, object> r = Result.Ok();
                r["marketplaces"] = Markets(state).Select(MarketJson).ToArray();
                return r;
            }
            case "add_marketplace":
                return AddMarketplace(Arg.Required(args, "repo").Trim(), Arg.Str(args, "ref", null), cancel);
            case "remove_marketplace": {
                string name = Arg.Required(args, "name");
                // Refused before state is loaded. The official market is built in, so it has no
                // row that could be removed.
                if (name == OfficialName) throw new ToolException("内置的官方插件市场不能删除。", "invalid_arguments");
                bool removed;
                lock (gate) {
                    Dictionary<string, object> state = Load();
                    List<Dictionary<string, object>> markets = Rows(state, "marketplaces");
                    // Only the marketplace row is removed; plugins installed from it stay in state
                    // and on disk. State is saved only when a row actually matched.
                    removed = markets.RemoveAll(row => Json.Str(row, "name") == name) > 0;
                    state["marketplaces"] = markets.ToArray();
                    if (removed) Save(state);
                }
                Dictionary<string, object> r = Result.Ok();
                r["removed"] = removed;
                return r;
            }
            case "catalog": {
                Market market = FindMarket(Arg.Required(args, "marketplace"));
                // The catalog is fetched fresh on every call; nothing is cached.
                Dictionary<string, object> catalog = FetchCatalog(market.Repo, market.Ref, cancel);
                Dictionary<string, object> r = Result.Ok();
                r["marketplace"] = market.Name;
                // Catalog entries that are not objects are dropped, missing text fields become "",
                // and source is passed through unchanged.
                r["plugins"] = Json.Items(catalog, "plugins").OfType<Dictionary<string, object>>().Select(entry => (object)new Dictionary<string, object> {
                    { "name", Json.Str(entry, "name") },
                    { "description", Json.Str(entry, "description") ?? "" },
                    { "version", Json.Str(entry, "version") ?? "" },
                    { "category", Json.Str(entry, "category") ?? "" },
                    { "source", entry.ContainsKey("source") ? entry["source"] : null }
                }).ToArray();
                return r;
            }
            case "install":
                return Install(Arg.Required(args, "marketplace"), Arg.Required(args, "plugin"), cancel);
            case "list": {
                Dictionary<string, object> r = Result.Ok();
                r["plugins"] = Installed().Select(plugin => (object)Describe(plugin)).ToArray();
                return r;
            }
            case "enable":
            case "disable":
            case "remove":
                // Enable, disable and remove share Change, which validates the "market/plugin" id.
                return Change(action, Arg.Required(args, "id"));
            default:
                throw new ToolException("device_plugins 不支持 action：" + action, "invalid_arguments");
        }
    }

    private Market FindMarket(string name) {
        Dictionary<string, object> state;
        lock (gate) state = Load();
        // Name matching is exact and case-sensitive.
        Market market = Markets(state).FirstOrDefault(item => item.Name == name);
        if (market == null) throw new ToolException("没有这个插件市场：" + name, "not_found");
        return market;
    }

    private static Dictionary<string, object> Describe(PluginInfo plugin) {
        Dictionary<string, object> row = new Dictionary<string, object> {
            { "id", plugin.Id }, { "name", plugin.Name }, { "version", plugin.Version }
        };
        // Counts from Discovery are merged in. Any failure there is ignored so one broken plugin
        // directory does not break the listing.
        try { foreach (KeyValuePair<string, object> pair in Discovery.Counts(plugin.Directory, plugin.Id)) row[pair.Key] = pair.Value; }
        catch (Exception) { }
        // Set after the counts, so these two keys win over any same-named key from Discovery.
        row["enabled"] = plugin.IsEnabled;
        row["installed"] = plugin.Installed;
        return row;
    }

    // ----------------------------------------------------------- marketplaces

    private object AddMarketplace(string repo, string reference, CancellationToken cancel) {
        if (repo.StartsWith("https://github.com/", StringComparison.OrdinalIgnoreCase)) repo = repo.Substring(19).TrimEnd('/');
        if (repo.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) repo = repo.Substring(0, repo.Length - 4);
        if (!RepoName.IsMatch(repo)) throw new ToolException("仓库应写成 owner/repo：" + repo, "invalid_arguments");
        // An empty or missing ref means "main", and it is validated before any request is made.
        reference = string.IsNullOrEmpty(reference) ? OfficialRef : reference;
        CheckRef(reference);

        // The catalog is fetched before anything is saved, so an unreachable repo or invalid
        // catalog is never recorded.
        Dictionary<string, object> catalog = FetchCatalog(repo, reference, cancel);
        string name = Json.Str(catalog, "name");
        // Falls back to the repo part of owner/repo when the catalog has no usable name;
        // characters outside the allowed set become "-".
        if (name == null || !SafeName.IsMatch(name)) name = Regex.Replace(repo.Split('/')[1], @"[^A-Za-z0-9._-]", "-");
        if (name == OfficialName && !string.Equals(repo, OfficialRepo, StringComparison.OrdinalIgnoreCase)) {
            throw new ToolException("这个市场与内置官方市场同名，不能添加。", "invalid_arguments");
        }
        Market market = new Market { Name = name, Repo = repo, Ref = reference };
        lock (gate) {
            Dictionary<string, object> state = Load();
            List<Dictionary<string, object>> markets = Rows(state, "marketplaces");
            // A market with the same name is replaced, so re-adding it updates its repo and ref.
            markets.RemoveAll(row => Json.Str(row, "name") == name);
            if (name != OfficialName) markets.Add((Dictionary<string, object>)MarketJson(market));
            state["marketplaces"] = markets.ToArray();
            Save(state);
        }
        Dictionary<string, object> r = Result.Ok();
        r["marketplace"] = MarketJson(market);
        return r;
    }

    private static void CheckRef(string reference) {
        // Each slash-separated segment is checked, so "release/../x" fails while "v1.2" and "a..b"
        // pass.
        if (!RefName.IsMatch(reference) || reference.Split('/').Contains("..")) {
            throw new ToolException("分支或标签名无效：" + reference, "invalid_arguments");
        }
    }

    private static Dictionary<string, object> FetchCatalog(string repo, string reference, CancellationToken cancel) {
        // Raw file layout is base/owner/repo/ref/path, so repo and ref must already be validated
        // before this concatenation.
        string url = Program.RawBase + "/" + repo + "/" + reference + "/.claude-plugin/marketplace.json";
        // The catalog gets its own 5 MB cap, far below the zip limit.
        byte[] bytes = Download(url, 5L * 1024 * 1024, cancel);
        Encoding encoding; bool bom;
        // Decoded through TextCodec; the detected encoding and BOM flag are not used here.
        string text = TextCodec.Decode(bytes, out encoding, out bom);
        Dictionary<string, object> catalog = text == null ? null : Json.ParseObject(text);
        // Only a JSON object whose "plugins" yields an array through Json.Items counts as a
        // marketplace.
        if (catalog == null || Json.Items(catalog, "plugins") == null) {
            throw new ToolException("这个仓库的 .claude-plugin/marketplace.json 不是有效的插件市场。", "invalid_marketplace");
        }
        return catalog;
    }

    private static byte[] Download(string url, long limit, CancellationToken cancel) {
        try {
            // ResponseHeadersRead returns once headers arrive, so status and Content-Length are
            // checked before any body is read.
            using (HttpResponseMessage response = web.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel).GetAwaiter().GetResult()) {
                // 404 maps to not_found, and every other non-success status maps to
                // download_failed with the numeric code.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound) {
                    throw new ToolException("在 GitHub 上没有找到：" + url, "not_found");
                }
                if (!response.IsSuccessStatusCode) {
                    throw new ToolException("下载失败（HTTP " + (int)response.StatusCode + "）：" + url, "download_failed");
                }
                long? length = response.Content.Headers.ContentLength;
                // Rejects early when the server declares a size over the limit; the message shows
                // whole megabytes, such as 5 for the catalog cap.
                if (length.HasValue && length.Value > limit) throw new ToolException("下载内容太大（超过 " + (limit / (1024 * 1024)) + " MB）。", "too_large");
                using (Stream input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (MemoryStream output = new MemoryStream()) {
                    byte[] buffer = new byte[81920];
                    int n;
                    // The running check covers a missing or wrong Content-Length. The buffer can
                    // pass the limit by at most one 81920-byte chunk before the throw.
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
                        // Cancellation is checked after each chunk, not only at the start.
                        cancel.ThrowIfCancellationRequested();
                        output.Write(buffer, 0, n);
                        if (output.Length > limit) throw new ToolException("下载内容太大（超过 " + (limit / (1024 * 1024)) + " MB）。", "too_large");
                    }
                    return output.ToArray();
                }
            }
        } catch (HttpRequestException ex) {
            // The inner exception usually carries the socket or DNS cause, so its message is
            // preferred.
            throw new ToolException("无法连接 GitHub：" + (ex.InnerException ?? ex).Message, "download_failed");
        } catch (OperationCanceledException) {
            // HttpClient reports its own timeout as an OperationCanceledException. If the caller's
            // token was cancelled, the exception is rethrown as is; otherwise it is reported as a
            // timeout.
            if (cancel.IsCancellationRequested) throw;
            throw new ToolException("从 GitHub 下载超时：" + url, "download_failed");
        }
    }

    private sealed class Market { public string Name; public string Repo; public string Ref; }

    /// <summary>Where a plugin lives.  path is relative to the repository root.</summary>
    private sealed class Origin { public string Repo; public string Ref; public string Path; }

    /// <summary>
    /// A string source means a path inside the marketplace's own repo at the market's ref. Object
    /// sources name another GitHub repo, and anything else throws unsupported.
    /// </summary>
    private static Origin SourceOf(Market market, Dictionary<string, object> catalog, Dictionary<string, object> entry) {
        object source; entry.TryGetValue("source", out source);
        string inline = source as string;
        if (inline != null) {
            string path = inline.Replace('\\', '/');
            string pluginRoot = Json.Str(Json.Child(catalog, "metadata"), "pluginRoot");
            // metadata.pluginRoot is prefixed only to bare paths. With pluginRoot "plugins/",
            // source "foo" becomes "plugins/foo", while "./foo" stays as it is, and CleanPath
            // later drops the "." segment.
            if (!path.StartsWith("./", StringComparison.Ordinal) && !path.StartsWith("../", StringComparison.Ordinal) && !string.IsNullOrEmpty(pluginRoot)) {
                path = pluginRoot.TrimEnd('/') + "/" + path;
            }
            return new Origin { Repo = market.Repo, Ref = market.Ref, Path = path };
        }
        Dictionary<string, object> obj = source as Dictionary<string, object>;
        string kind = Json.Str(obj, "source");
        if (kind == "github") {
            // The ref falls back to sha, then to "HEAD"; a missing repo stays null and Install
            // rejects it.
            return new Origin { Repo = Json.Str(obj, "repo"), Ref = Json.Str(obj, "ref") ?? Json.Str(obj, "sha") ?? "HEAD", Path = Json.Str(obj, "path") ?? "" };
        }
        if (kind == "url" || kind == "git" || kind == "git-subdir") {
            // Git URLs are accepted only when they point at GitHub.
            string url = Json.Str(obj, "url") ?? "";
            Match m = Regex.Match(url, @"\Ahttps://github\.com/([A-Za-z0-9_.-]+/[A-Za-z0-9_.-]+?)(?:\.git)?/?\z", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ToolException("目前只支持从 GitHub 安装插件：" + url, "unsupported");
            return new Origin { Repo = m.Groups[1].Value, Ref = Json.Str(obj, "ref") ?? Json.Str(obj, "sha") ?? "HEAD", Path = Json.Str(obj, "path") ?? "" };
        }
        // Reports the kind when present, otherwise the serialized source value.
        throw new ToolException("不支持这种插件来源：" + (kind ?? Json.Serialize(source)), "unsupported");
    }

    /// <summary>
    /// Normalizes a repo-relative path: backslashes become slashes, and empty and "." segments are
    /// dropped. Any ".." or ":" throws. For example "./plugins//foo/" becomes "plugins/foo", and
    /// null or "" yields "", meaning the repo root.
    /// </summary>
    private static string CleanPath(string path) {
        List<string> parts = new List<string>();
        foreach (string part in (path ?? "").Replace('\\', '/').Split('/')) {
            if (part.Length == 0 || part == ".") continue;
            if (part == ".." || part.Contains(":")) throw new ToolException("插件路径无效：" + path, "unsafe_archive");
            parts.Add(part);
        }
        return string.Join("/", parts);
    }

    // ------------------------------------------------------------- install

    private object Install(string marketName, string pluginName, CancellationToken cancel) {
        // Both names become directory names, so they are checked before any lookup or download.
        RequireName(marketName, "插件市场");
        RequireName(pluginName, "插件");
        Market market = FindMarket(marketName);
        Dictionary<string, object> catalog = FetchCatalog(market.Repo, market.Ref, cancel);
        Dictionary<string, object> entry = Json.Items(catalog, "plugins").OfType<Dictionary<string, object>>()
            .FirstOrDefault(item => Json.Str(item, "name") == pluginName);
        if (entry == null) throw new ToolException("市场 " + marketName + " 里没有插件 " + pluginName + "。", "not_found");

        Origin source = SourceOf(market, catalog, entry);
        // A repo taken from a plugin source is validated the same way as one entered by a user,
        // before it reaches a URL.
        if (source.Repo == null || !RepoName.IsMatch(source.Repo)) throw new ToolException("插件来源仓库无效。", "unsupported");
        CheckRef(source.Ref);
        string subPath = CleanPath(source.Path);

        // The whole repository archive is downloaded at that ref, under ZipLimit; Extract keeps
        // only subPath.
        byte[] zip = Download(Program.CodeloadBase + "/" + source.Repo + "/zip/" + source.Ref, ZipLimit, cancel);

        string marketRoot = Path.Combine(Root, marketName);
        Directory.CreateDirectory(marketRoot);
        // Staging sits in the same parent as the final directory, so the later move is a rename
        // inside marketRoot. The random suffix keeps concurrent installs apart.
        string staging = Path.Combine(marketRoot, ".staging-" + Guid.NewGuid().ToString("N"));
        // The finally block always tries to delete staging; after a successful move that path no
        // longer exists.
        try {
            Extract(zip, subPath, staging, cancel);

            // The plugin's own manifest supplies the version.
            string manifestPath = Path.Combine(staging, ".claude-plugin", "plugin.json");
            // The manifest is read from the extracted copy, before it is moved into place.
            Dictionary<string, object> manifest = Json.ReadFile(manifestPath);
            if (manifest == null) {
                // Without a manifest, one is made from the catalog entry.
                manifest = new Dictionary<string, object> { { "name", pluginName } };
                foreach (string key in new[] { "version", "description", "author" }) {
                    if (entry.ContainsKey(key)) manifest[key] = entry[key];
                }
                // The generated manifest is written into staging, so the installed copy always has
                // one.
                Json.WriteFile(manifestPath, manifest);
            }
            // Precedence is manifest version, then catalog version, then "".
            string version = Json.Str(manifest, "version") ?? Json.Str(entry, "version") ?? "";
            string finalDir = Path.Combine(marketRoot, pluginName);
            string id = marketName + "/" + pluginName;

            // Listeners run synchronously on this thread before the lock is taken.
            Notify(id);  // stop anything we are about to replace
            lock (gate) {
                if (Directory.Exists(finalDir)) {
                    // The old copy is moved aside before it is deleted, so the
                    // new copy can take its place even if deleting fails.
                    string old = Path.Combine(marketRoot, ".old-" + Guid.NewGuid().ToString("N"));
                    // A failure here throws out of the lock before staging is moved; the finally
                    // block then removes staging.
                    Directory.Move(finalDir, old);
                    Atomic.TryDeleteDirectory(old);
                }
                Directory.Move(staging, finalDir);

                Dictionary<string, object> state = Load();
                List<Dictionary<string, object>> plugins = Rows(state, "plugins");
                // Reinstalling replaces the old row and marks the plugin enabled again, even if it
                // was disabled before.
                plugins.RemoveAll(row => Json.Str(row, "id") == id);
                plugins.Add(new Dictionary<string, object> {
                    { "id", id }, { "name", pluginName }, { "version", version }, { "enabled", true }, { "installed", Json.Now() }
                });
                state["plugins"] = plugins.ToArray();
                Save(state);
            }
            Notify(id);  // and reload the version that is now in place

            // The response is built from local values instead of reloading state, then installed
            // and enabled are stripped from it.
            PluginInfo plugin = new PluginInfo { Id = id, Market = marketName, Name = pluginName, Version = version, Directory = finalDir, IsEnabled = true };
            Dictionary<string, object> details = Describe(plugin);
            details.Remove("installed");
            details.Remove("enabled");
            Dictionary<string, object> r = Result.Ok();
            r["plugin"] = details;
            return r;
        } finally {
            Atomic.TryDeleteDirectory(staging);
        }
    }

    /// <summary>Unpack zip, keeping only files under subPath (repo-relative, "" for all).</summary>
    private static void Extract(byte[] zip, string subPath, string staging, CancellationToken cancel) {
        // The zip is read from the in-memory bytes, so nothing but the kept files touches disk.
        using (ZipArchive archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read)) {
            // GitHub archives keep everything under one top folder; never
            // assume what that folder is called.
            List<string> names = archive.Entries.Select(entry => entry.FullName.Replace('\\', '/')).ToList();
            string prefix = "";
            // If every entry is the first segment or lies under it, that segment is the prefix.
            // With "repo-main/" and "repo-main/plugins/x/a.md" the prefix is "repo-main/"; with
            // root files "a.md" and "b.md" it is "".
            if (names.Count > 0) {
                string first = names[0].Split('/')[0];
                if (first.Length > 0 && names.All(name => name == first || name.StartsWith(first + "/", StringComparison.Ordinal))) prefix = first + "/";
            }
            // For example prefix "repo-main/" and subPath "plugins/foo" give
            // "repo-main/plugins/foo/".
            string wanted = prefix + (subPath.Length == 0 ? "" : subPath + "/");

            // The trailing separator stops a sibling such as "...staging-x2" from passing the
            // containment test below.
            string full = Path.GetFullPath(staging).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(staging);
            long total = 0;
            int count = 0;
            foreach (ZipArchiveEntry entry in archive.Entries) {
                cancel.ThrowIfCancellationRequested();
                string name = entry.FullName.Replace('\\', '/');
                // Entries outside the wanted folder are skipped, as is the folder entry itself,
                // whose rest is empty.
                if (!name.StartsWith(wanted, StringComparison.Ordinal)) continue;
                string rest = name.Substring(wanted.Length);
                if (rest.Length == 0) continue;
                // Rejects absolute paths, drive or stream colons, and parent segments before any
                // path is built.
                if (rest.StartsWith("/", StringComparison.Ordinal) || rest.Contains(":") || rest.Split('/').Any(part => part == "..")) {
                    throw new ToolException("插件压缩包里有不安全的路径：" + name, "unsafe_archive");
                }
                bool isDirectory = name.EndsWith("/", StringComparison.Ordinal);
                if (IsLink(entry)) {
                    // A link could point back out of the staging folder.
                    throw new ToolException("插件压缩包里有符号链接，已拒绝安装：" + name, "unsafe_archive");
                }
                string destination = Path.GetFullPath(Path.Combine(staging, rest.Replace('/', Path.DirectorySeparatorChar)));
                // Second check on the fully resolved path, compared case-insensitively.
                if (!destination.StartsWith(full, StringComparison.OrdinalIgnoreCase)) {
                    throw new ToolException("插件压缩包里有不安全的路径：" + name, "unsafe_archive");
                }
                // Directory entries are created but count toward neither the file count nor the
                // size limit.
                if (isDirectory) { Directory.CreateDirectory(destination); continue; }

                // The declared uncompressed length is summed before writing. More than 10000
                // files, or more than ExtractLimit in total, aborts the extraction.
                total += entry.Length;
                if (++count > 10000 || total > ExtractLimit) throw new ToolException("插件解压后太大。", "too_large");
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                using (Stream from = entry.Open())
                using (FileStream to = new FileStream(destination, FileMode.Create, FileAccess.Write)) {
                    // A stream longer than the entry's stated length means the
                    // archive is not what it claims to be.
                    byte[] buffer = new byte[81920];
                    long written = 0;
                    int n;
                    while ((n = from.Read(buffer, 0, buffer.Length)) > 0) {
                        written += n;
                        // The actual bytes may exceed the declared length by 1024 bytes at most,
                        // and a single file may never pass ExtractLimit.
                        if (written > entry.Length + 1024 || written > ExtractLimit) {
                            throw new ToolException("插件压缩包内容异常。", "unsafe_archive");
                        }
                        to.Write(buffer, 0, n);
                    }
                }
            }
            // Only files count, so a subfolder that holds nothing but directories is treated as
            // missing.
            if (count == 0) throw new ToolException("下载的压缩包里没有这个插件的文件夹：" + (subPath.Length == 0 ? "（仓库根目录）" : subPath), "not_found");
        }
    }

    /// <summary>
    /// Only MissingMemberException is turned into false; any other exception propagates.
    /// </summary>
    private static bool IsLink(ZipArchiveEntry entry) {
        // Older runtimes lack this property; on a runtime that has it, links
        // are unix mode 0xA000 in the archive.
        try { return LinkAttribute(entry); } catch (MissingMemberException) { return false; }
    }

    /// <summary>Kept apart so a missing property on an older runtime fails
    /// here, where IsLink can catch it.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool LinkAttribute(ZipArchiveEntry entry) {
        // The high 16 bits hold the unix mode, and 0xF000 masks its file-type bits; for example
        // 0xA1FF0000 gives 0xA1FF, then 0xA000, a link. Archives without unix attributes give 0,
        // which is not treated as a link.
        int mode = (entry.ExternalAttributes >> 16) & 0xF000;
        return mode == 0xA000;
    }

    // ------------------------------------------------------------- on/off

    private object Change(string action, string id) {
        // A null id becomes "", which splits into one part and is rejected.
        string[] parts = (id ?? "").Split('/');
        if (parts.Length != 2) throw new ToolException("插件 id 应写成 市场/插件。", "invalid_arguments");
        RequireName(parts[0], "插件市场");
        RequireName(parts[1], "插件");
        // Enable skips this first notification; disable and remove notify before the lock so
        // listeners release the directory.
        if (action != "enable") Notify(id);  // stop the worker before its directory goes away or is swapped

        bool found;
        lock (gate) {
            Dictionary<string, object> state = Load();
            List<Dictionary<string, object>> plugins = Rows(state, "plugins");
            // Only the first row with this id is changed or removed.
            Dictionary<string, object> row = plugins.FirstOrDefault(item => Json.Str(item, "id") == id);
            found = row != null;
            if (found) {
                if (action == "remove") {
                    plugins.Remove(row);
                    string dir = Path.Combine(Root, parts[0], parts[1]);
                    if (Directory.Exists(dir)) {
                        // Set aside first, so the plugin's own path is free even
                        // if deleting fails.
                        string old = Path.Combine(Root, parts[0], ".old-" + Guid.NewGuid().ToString("N"));
                        // A failed move is ignored, and the delete is then tried on the original
                        // path.
                        try { Directory.Move(dir, old); dir = old; } catch (Exception) { }
                        Atomic.TryDeleteDirectory(dir);
                    }
                } else {
                    // Disable stores false explicitly, which Installed treats as off; enable
                    // stores true.
                    row["enabled"] = action == "enable";
                }
                state["plugins"] = plugins.ToArray();
                Save(state);
            }
        }
        // Thrown only after the lock is released; nothing was saved for a missing id.
        if (!found) throw new ToolException("没有安装这个插件：" + id, "not_found");
        // Every successful action notifies afterwards, so listeners reload or drop the plugin.
        Notify(id);
        Dictionary<string, object> r = Result.Ok();
        r["id"] = id;
        if (action != "remove") r["enabled"] = action == "enable";
        else r["removed"] = true;
        return r;
    }

    private void Notify(string id) {
        // Copying to a local keeps a concurrent unsubscribe from nulling the delegate between the
        // check and the call; handler exceptions reach the caller.
        Action<string> a = PluginChanged;
        if (a != null) a(id);
    }
}
