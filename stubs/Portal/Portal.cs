// Stand-in for the VelteVan web portal, which cannot be reached from this machine. It serves the
// helper's protocol (device/pair, device/poll, device/result, device/revoke) on 127.0.0.1:PORT,
// takes jobs from its standard input and prints their results, and plays GitHub's raw and codeload
// downloads from a local folder for the plugin jobs.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class Portal : IDisposable {
    private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
    private readonly HttpListener listener = new HttpListener();
    private readonly string code, github;
    private readonly object gate = new object();
    private readonly HashSet<string> tokens = new HashSet<string>();
    private readonly List<object> jobs = new List<object>(), cancels = new List<object>();
    private readonly HashSet<string> delivered = new HashSet<string>();
    private readonly Dictionary<string, object> results = new Dictionary<string, object>();
    private string files;
    private int numbered;

    /// <summary>Each line the portal prints: a job's result, or the helper's files port and key.</summary>
    public event Action<string> Printed;
    public Dictionary<string, object> Files { get { lock (gate) return files == null ? null : (Dictionary<string, object>)json.DeserializeObject(files); } }

    public Portal(int port, string code, string github) {
        this.code = code; this.github = github;
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
    }

    public static void Main(string[] args) {
        if (args.Length < 2) { Console.Error.WriteLine("usage: Portal PORT CODE [GITHUB]"); Environment.Exit(2); }
        using (var portal = new Portal(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : null)) {
            portal.Printed += Console.WriteLine;
            portal.Start();
            Console.Error.WriteLine("portal on http://127.0.0.1:" + args[0] + "/ — one job a line, e.g. {\"id\":\"1\",\"tool\":\"device_context\",\"args\":{}}");
            string line;
            while ((line = Console.ReadLine()) != null) {
                try { portal.Add(line); } catch (Exception error) { Console.Error.WriteLine("not a job: " + error.Message); }
            }
        }
    }

    public void Start() {
        listener.Start();
        new Thread(delegate() {
            while (listener.IsListening) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate { Serve(context); });
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() { try { listener.Close(); } catch (Exception) { } }

    /// <summary>One input line: a job object, or {"cancel": "ID"}. A job without an id gets one.</summary>
    public void Add(string line) {
        if (line.Trim().Length == 0) return;
        var item = (Dictionary<string, object>)json.DeserializeObject(line);
        lock (gate) {
            if (item.ContainsKey("cancel")) cancels.Add(item["cancel"]);
            else { if (!item.ContainsKey("id")) item["id"] = "job-" + ++numbered; jobs.Add(item); }
            Monitor.PulseAll(gate);
        }
    }

    /// <summary>The result of job id, waiting up to timeout for it; null when none came.</summary>
    public object Result(string id, TimeSpan timeout) {
        DateTime until = DateTime.UtcNow + timeout;
        lock (gate) {
            object result;
            while (!results.TryGetValue(id, out result)) { TimeSpan left = until - DateTime.UtcNow; if (left <= TimeSpan.Zero || !Monitor.Wait(gate, left)) return null; }
            return result;
        }
    }

    private void Print(object value) { var printed = Printed; if (printed != null) printed(json.Serialize(value)); }

    private void Serve(HttpListenerContext context) {
        var request = context.Request;
        int status = 200; object answer = new Dictionary<string, object>(); byte[] raw = null;
        try {
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "GET" && path.StartsWith("/raw/")) raw = RawFile(path.Substring(5));
            else if (request.HttpMethod == "GET" && path.StartsWith("/codeload/")) raw = Archive(path.Substring(10));
            else if (request.HttpMethod == "POST" && path.StartsWith("/device/")) {
                Dictionary<string, object> body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = json.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object> ?? new Dictionary<string, object>();
                string header = request.Headers["Authorization"] ?? "";
                string token = header.StartsWith("Bearer ") ? header.Substring(7) : null;
                bool known; lock (gate) known = token != null && tokens.Contains(token);
                if (path == "/device/pair") answer = Pair(body, ref status);
                else if (!known) { status = 401; answer = new Dictionary<string, object> { { "message", "unknown token" } }; }
                else if (path == "/device/poll") answer = Poll(token, body, ref status);
                else if (path == "/device/result") answer = Take(body, ref status);
                else if (path == "/device/revoke") lock (gate) { tokens.Remove(token); Monitor.PulseAll(gate); }
                else status = 404;
            } else status = 404;
            if (raw == null && (request.HttpMethod == "GET")) status = 404;
        } catch (Exception error) { status = 500; answer = new Dictionary<string, object> { { "message", error.Message } }; raw = null; }
        try {
            context.Response.StatusCode = status;
            byte[] bytes = raw ?? Encoding.UTF8.GetBytes(json.Serialize(answer));
            context.Response.ContentType = raw == null ? "application/json; charset=utf-8" : "application/octet-stream";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        } catch (Exception) { }
    }

    private object Pair(Dictionary<string, object> body, ref int status) {
        if (!Equals(body.ContainsKey("code") ? body["code"] : null, code)) { status = 403; return new Dictionary<string, object> { { "message", "配对码无效。" } }; }
        byte[] random = new byte[24];
        using (var source = RandomNumberGenerator.Create()) source.GetBytes(random);
        string token = BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
        lock (gate) tokens.Add(token);
        return new Dictionary<string, object> { { "token", token }, { "remembered", false } };
    }

    /// <summary>Held up to 25 s until a job or a cancel is queued, or the token is revoked.</summary>
    private object Poll(string token, Dictionary<string, object> body, ref int status) {
        string seen = body.ContainsKey("files") ? json.Serialize(body["files"]) : null;
        lock (gate) {
            if (seen != null && seen != files) { files = seen; Print(new Dictionary<string, object> { { "files", body["files"] } }); }
            DateTime until = DateTime.UtcNow.AddSeconds(25);
            while (jobs.Count == 0 && cancels.Count == 0 && tokens.Contains(token)) { TimeSpan left = until - DateTime.UtcNow; if (left <= TimeSpan.Zero || !Monitor.Wait(gate, left)) break; }
            if (!tokens.Contains(token)) { status = 401; return new Dictionary<string, object> { { "message", "revoked token" } }; }
            var answer = new Dictionary<string, object> { { "jobs", jobs.ToArray() }, { "cancel", cancels.ToArray() } };
            foreach (Dictionary<string, object> job in jobs) delivered.Add(Convert.ToString(job["id"]));
            jobs.Clear(); cancels.Clear();
            return answer;
        }
    }

    private object Take(Dictionary<string, object> body, ref int status) {
        string id = body.ContainsKey("id") ? Convert.ToString(body["id"]) : "";
        lock (gate) {
            if (!delivered.Remove(id)) { status = 404; return new Dictionary<string, object> { { "message", "unknown job" } }; }
            results[id] = body.ContainsKey("result") ? body["result"] : null;
            Print(new Dictionary<string, object> { { "id", id }, { "result", results[id] } });
            Monitor.PulseAll(gate);
        }
        return new Dictionary<string, object>();
    }

    /// <summary>OWNER/REPO/REF/PATH serves GITHUB/OWNER/REPO/PATH.</summary>
    private byte[] RawFile(string rest) {
        string[] parts = rest.Split(new[] { '/' }, 4);
        if (github == null || parts.Length < 4 || parts.Any(part => part == "..") || rest.Contains("/../")) return null;
        // The REF part is ignored and any ref serves the same local file, unlike GitHub's raw
        // downloads, which serve the file as it is at that ref.
        string file = Path.Combine(github, parts[0], parts[1], parts[3]);
        return File.Exists(file) ? File.ReadAllBytes(file) : null;
    }

    /// <summary>OWNER/REPO/zip/REF serves a zip of GITHUB/OWNER/REPO with every entry under "REPO-REF/".</summary>
    private byte[] Archive(string rest) {
        string[] parts = rest.Split(new[] { '/' }, 4);
        if (github == null || parts.Length < 4 || parts[2] != "zip" || parts[0] == ".." || parts[1] == "..") return null;
        string folder = Path.Combine(github, parts[0], parts[1]);
        if (!Directory.Exists(folder)) return null;
        using (var output = new MemoryStream()) {
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true)) {
                // Every file under the folder goes into the zip, a .git folder included, whatever
                // REF is. GitHub's archive holds only the files tracked at REF, and here REF only
                // names the top folder.
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories)) {
                    string name = parts[1] + "-" + parts[3].Replace('/', '-') + "/" + file.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                    using (Stream entry = zip.CreateEntry(name).Open()) { byte[] bytes = File.ReadAllBytes(file); entry.Write(bytes, 0, bytes.Length); }
                }
            }
            return output.ToArray();
        }
    }
}
