/*
 * Keeps one pooled connection per MCP server name, opens stdio or HTTP transports on demand and
 * relays JSON-RPC messages through them. Handle wraps Forward. Forward calls Connect to reuse or
 * replace the pooled connection and run the initialize handshake once per connection. It then
 * rewrites each request id to a host-wide counter and restores the caller's id on the reply. Tool
 * listings fill a per-server read-only table that IsReadOnly consults, and a one-minute timer
 * closes idle or dead connections.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

internal sealed class McpHost : IDisposable {
    /// <summary>
    /// Keyed by the server config name with ordinal comparison and guarded by gate.
    /// </summary>
    private readonly Dictionary<string, McpConnection> connections = new Dictionary<string, McpConnection>(StringComparer.Ordinal);
    /// <summary>
    /// Maps server name to tool name to whether that tool's annotations carried readOnlyHint true;
    /// RememberTools rebuilds it.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, bool>> readOnly = new Dictionary<string, Dictionary<string, bool>>(StringComparer.Ordinal);
    private readonly FileTools files;
    private readonly object gate = new object();
    private readonly Timer idle;
    /// <summary>
    /// Shared counter for outgoing request ids, used for both initialize and forwarded requests so
    /// ids never repeat across connections.
    /// </summary>
    private long ids;

    public McpHost(FileTools files) {
        this.files = files;
        // The first check fires one minute after construction and then every minute on a
        // thread-pool thread.
        idle = new Timer(_ => CloseIdle(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    public bool IsReadOnly(string server, string tool) {
        Dictionary<string, bool> tools; bool flag;
        // Unknown servers, unknown tools and a null tool name (looked up as empty string) all
        // yield false.
        lock (gate) return readOnly.TryGetValue(server, out tools) && tools.TryGetValue(tool ?? "", out flag) && flag;
    }

    private void CloseIdle() {
        List<McpConnection> closing = new List<McpConnection>();
        // A connection is closed only when no requests are in flight and it has been unused for
        // over ten minutes or its transport is no longer alive; iterating a ToList snapshot allows
        // removal inside the loop.
        lock (gate) foreach (KeyValuePair<string, McpConnection> item in connections.ToList())
                if (item.Value.Active == 0 && (DateTime.UtcNow - item.Value.LastUsed > TimeSpan.FromMinutes(10) || !item.Value.Alive)) {
                    connections.Remove(item.Key); closing.Add(item.Value);
                }
        // Disposal runs after the lock is released, so a slow shutdown doesn't block other
        // callers.
        foreach (McpConnection connection in closing) connection.Dispose();
    }

    public void Close(Func<McpConfig, bool> which) {
        List<McpConnection> closing = new List<McpConnection>();
        // Every pooled connection whose config matches the predicate is removed under the lock and
        // disposed after it.
        lock (gate) foreach (KeyValuePair<string, McpConnection> item in connections.ToList()) if (which(item.Value.Config)) {
                    connections.Remove(item.Key); closing.Add(item.Value);
                }
        foreach (McpConnection connection in closing) connection.Dispose();
    }

    /// <summary>
    /// Stops the idle timer, then closes every pooled connection.
    /// </summary>
    public void Dispose() { idle.Dispose(); Close(config => true); }

    private McpConnection Connect(McpConfig config, Dictionary<string, object> initialize, CancellationToken cancel) {
        McpConnection connection;
        McpConnection stale = null;
        lock (gate) {
            if (connections.TryGetValue(config.Name, out connection))
                if (!connection.Alive || connection.Fingerprint != config.Fingerprint() || connection.InitializeError != null) {
                    stale = connection; connections.Remove(config.Name); connection = null;
                }
            if (connection == null) {
                string workingFolder = files.Settings.ProjectFolder;
                // Any type other than "stdio" is treated as HTTP.
                connection = config.Type == "stdio" ? (McpConnection)new StdioMcp(config, files.DefaultDirectory(), workingFolder) : new HttpMcp(config, workingFolder);
                connections[config.Name] = connection;
            }
            connection.LastUsed = DateTime.UtcNow;
        }
        if (stale != null) stale.Dispose();
        // InitGate serialises the handshake per connection, so concurrent callers wait and then
        // see the stored result or error rather than initializing twice.
        lock (connection.InitGate) if (connection.InitializeResult == null && connection.InitializeError == null) {
                // A caller's own initialize params are passed through; otherwise default params
                // are sent.
                Dictionary<string, object> request = initialize ?? new Dictionary<string, object> { { "protocolVersion", "2025-06-18" }, { "capabilities", new Dictionary<string, object>() }, { "clientInfo", new Dictionary<string, object> { { "name", "netaccess-helper" }, { "version", "13.0.0" } } } };
                long id = Interlocked.Increment(ref ids);
                Dictionary<string, object> response = connection.Request(new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "id", id }, { "method", "initialize" }, { "params", request } }, id, cancel);
                Dictionary<string, object> result = Json.Child(response, "result");
                if (result != null) {
                    // The result is stored before the initialized notification is sent to the
                    // server.
                    connection.InitializeResult = result; connection.Initialized(result); connection.Notify(new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "method", "notifications/initialized" } });
                } else
                    connection.InitializeError = Json.Child(response, "error") ?? new Dictionary<string, object> { { "code", -32603 }, { "message", "initialize failed" } };
            }
        return connection;
    }
    /// <summary>
    /// Removes the connection only if it is still the pooled one for its name, so a replacement
    /// made meanwhile stays; the connection is disposed either way.
    /// </summary>
    private void Forget(McpConnection connection) { lock (gate) { McpConnection current; if (connections.TryGetValue(connection.Config.Name, out current) && current == connection) connections.Remove(connection.Config.Name); } connection.Dispose(); }

    public object Handle(McpConfig config, Dictionary<string, object> message, CancellationToken cancel) {
        try {
            Dictionary<string, object> ok = Result.Ok(); ok["response"] = Forward(config, message, cancel, true); return ok;
        } catch (McpException ex) {
            // McpException becomes a failure result with code mcp_unavailable plus the server's
            // stderr.
            Dictionary<string, object> r = Result.Fail("mcp_unavailable", ex.Message); r["stderr"] = ex.Stderr; return r;
        }
    }
    private Dictionary<string, object> Forward(McpConfig config, Dictionary<string, object> message, CancellationToken cancel, bool retry) {
        string method = Json.Str(message, "method");
        object id; bool hasId = message.TryGetValue("id", out id) && id != null;
        // An incoming initialize lends its params to the handshake; the server sees at most one
        // initialize per connection.
        McpConnection connection = Connect(config, method == "initialize" ? Json.Child(message, "params") : null, cancel);
        if (connection.InitializeError != null) {
            Dictionary<string, object> error = connection.InitializeError; Forget(connection);
            // A client initialize gets the stored error as its JSON-RPC reply; any other method
            // raises McpException.
            if (method == "initialize" && hasId) return new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "id", id }, { "error", error } };
            throw new McpException("MCP 服务器 " + config.Name + " 初始化失败：" + (Json.Str(error, "message") ?? "未知错误"), connection.Stderr);
        }
        // Repeat initialize calls are answered from the cached result without contacting the
        // server.
        if (method == "initialize") return new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "id", id }, { "result", connection.InitializeResult } };
        if (!hasId) {
            // Messages without an id are notifications and get no reply; initialized and cancelled
            // ones are not passed on.
            if (method != "notifications/initialized" && method != "notifications/cancelled") connection.Notify(message);
            return null;
        }
        long forwarded = Interlocked.Increment(ref ids);
        // The copy carries a host-wide id so replies cannot collide, e.g. a client id 1 may go out
        // as 42, and the reply's id is set back to 1 below.
        Dictionary<string, object> copy = new Dictionary<string, object>(message); copy["id"] = forwarded;
        // A nonzero Active keeps CloseIdle from closing the connection mid-request.
        Interlocked.Increment(ref connection.Active);
        Dictionary<string, object> response;
        try {
            response = connection.Request(copy, forwarded, cancel);
        } catch (McpSessionExpired) {
            // Clearing the result makes the next Connect rerun the handshake; one retry is
            // allowed, and a second expiry raises McpException.
            connection.InitializeResult = null;
            if (!retry) throw new McpException("MCP 服务器 " + config.Name + " 的会话已失效。", "");
            return Forward(config, message, cancel, false);
        } finally {
            Interlocked.Decrement(ref connection.Active); connection.LastUsed = DateTime.UtcNow;
        }
        if (response == null) throw new McpException("MCP 服务器 " + config.Name + " 没有回应。", connection.Stderr);
        // RememberTools gets the original request so it can read the pagination cursor.
        if (method == "tools/list") RememberTools(config.Name, message, response);
        Dictionary<string, object> shifted = new Dictionary<string, object>(response); shifted["id"] = id;
        return shifted;
    }

    private void RememberTools(string server, Dictionary<string, object> request, Dictionary<string, object> response) {
        IList tools = Json.Items(Json.Child(response, "result"), "tools");
        if (tools == null) return;
        // A request without a cursor starts a fresh listing and resets the server's table; paged
        // requests add to it.
        bool first = Json.Str(Json.Child(request, "params"), "cursor") == null;
        lock (gate) {
            Dictionary<string, bool> list;
            if (!readOnly.TryGetValue(server, out list) || first) readOnly[server] = list = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (Dictionary<string, object> tool in tools.OfType<Dictionary<string, object>>()) {
                string name = Json.Str(tool, "name"); if (name == null) continue;
                Dictionary<string, object> annotations = Json.Child(tool, "annotations"); object hint;
                // Only the boolean true counts; a missing or non-boolean hint records false.
                list[name] = annotations != null && annotations.TryGetValue("readOnlyHint", out hint) && Equals(hint, true);
            }
        }
    }
}
