/*
 * Runs a loopback-only HTTP/1.1 server on a random port. A background thread accepts connections
 * and hands each to the thread pool, where Serve reads one request head, checks the Origin against
 * the site's scheme and authority and the per-instance random Key, then routes to Save or Send.
 * Save streams a POST body into a uniquely named file under the attachments subfolder of the
 * folder the project callback returns, and Send streams back a file only if its parent folder has
 * that name. Every reply carries the CORS and private-network headers and closes the connection,
 * and Dispose ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>
/// A tiny HTTP endpoint bound to loopback only. NetAccess runs on an HTTPS
/// origin, so the browser will not send local attachments here without a
/// Local Network Access preflight. The helper receives users' files from
/// their own webpage, stores them in the chosen local folder and serves
/// them back on request.
/// </summary>
internal sealed class LocalFiles : IDisposable {
  /// <summary>
  /// Subfolder that Save creates under the chosen folder, and the parent-folder name that Send
  /// requires.
  /// </summary>
  public const string FolderName = "netaccess-attachments";

  /// <summary>
  /// 1,073,741,824 bytes, checked against Content-Length before anything is written.
  /// </summary>
  private const long MaxBytes = 1L << 30;
  /// <summary>
  /// 16,384 bytes: the largest head ReadHead accepts, also used as CloseGently's drain buffer size.
  /// </summary>
  private const int MaxHead = 16 << 10;

  /// <summary>
  /// Lookups ignore case; Send uses application/octet-stream for any extension not listed.
  /// </summary>
  private static readonly Dictionary<string, string> Types =
      new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
    {".png", "image/png"}, {".jpg", "image/jpeg"}, {".jpeg", "image/jpeg"},
    {".gif", "image/gif"}, {".webp", "image/webp"}, {".bmp", "image/bmp"},
    {".pdf", "application/pdf"}, {".txt", "text/plain; charset=utf-8"}
  };

  private readonly TcpListener listener;
  private readonly string origin;
  private readonly Func<string> project;
  private volatile bool stopped;

  public readonly int Port;
  public readonly string Key;

  /// <summary>
  /// The project callback is called on each upload, so a newly chosen folder is used without
  /// restarting.
  /// </summary>
  public LocalFiles(Uri site, Func<string> project) {
    origin = site.GetLeftPart(UriPartial.Authority);
    this.project = project;
    byte[] secret = new byte[24];
    using (RandomNumberGenerator gen = RandomNumberGenerator.Create()) gen.GetBytes(secret);
    // 24 random bytes make a 32-character Base64 string with no padding, and swapping + and /
    // makes it URL-safe.
    Key = Convert.ToBase64String(secret).Replace('+', '-').Replace('/', '_')
        .TrimEnd('=');
    // Port 0 lets the OS pick a free port, which is read back into Port after Start.
    listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    Port = ((IPEndPoint)listener.LocalEndpoint).Port;
    (new Thread(Accept) { IsBackground = true, Name = "NetAccess local files" })
        .Start();
  }

  public void Dispose() {
    // Set before Stop so the exception this causes in AcceptTcpClient ends the loop instead of
    // being retried.
    stopped = true;
    try { listener.Stop(); } catch (Exception) {}
  }

  private void Accept() {
    while (!stopped) {
      TcpClient client;
      try { client = listener.AcceptTcpClient(); }
      catch (Exception) {
        if (stopped) break;
        // Other accept failures wait 200 ms before retrying, so a lasting error does not spin the
        // thread.
        Thread.Sleep(200);
        continue;
      }
      // Each connection runs on the thread pool, so a slow upload does not block the next accept.
      ThreadPool.QueueUserWorkItem(state => Serve((TcpClient)state), client);
    }
  }

  private void Serve(TcpClient client) {
    using (client) {
      try {
        try {
          // A peer stalled for 30 seconds makes a read or write throw, which ends the request
          // through the outer catch.
          client.ReceiveTimeout = 30000;
          client.SendTimeout = 30000;
          NetworkStream stream = client.GetStream();
          Request request = ReadHead(stream);
          // A malformed, oversized or truncated head gets no reply; the connection is just closed.
          if (request == null) return;
          // Origin is checked first, so even preflights from other pages get 403, and the match is
          // exact, including scheme and port.
          if (!string.Equals(request.Header("Origin"), origin, StringComparison.Ordinal)) {
            Reply(stream, 403, Error("只有 NetAccess 网页可以使用这个本机接口。"));
            return;
          }
          // Preflights are answered before the key check because browsers send them without custom
          // header values.
          if (request.Method == "OPTIONS") { Reply(stream, 204, null); return; }
          if (!SameKey(request.Header("X-NetAccess-Key"))) {
            Reply(stream, 401, Error("本机接口的口令不对，请刷新 NetAccess 网页。"));
            return;
          }
          if (request.Method == "POST" && request.Path == "/attach")
            Save(stream, request);
          else if (request.Method == "GET" && request.Path == "/attachment")
            Send(stream, request);
          else
            Reply(stream, 404, Error("没有这个本机接口。"));
        } catch (Exception) {}
      } finally {
        // Runs on every path, exceptions included, before the using block disposes the client.
        CloseGently(client);
      }
    }
  }

  // Half-close and drain what the browser still sends, for a short while,
  // so it reads the reply instead of a reset connection.
  private static void CloseGently(TcpClient client) {
    try {
      Socket socket = client.Client;
      socket.Shutdown(SocketShutdown.Send);
      socket.ReceiveTimeout = 2000;
      byte[] buffer = new byte[MaxHead];
      DateTime until = DateTime.UtcNow.AddSeconds(2);
      long drained = 0;
      // Draining stops after 2 seconds or 16 MiB, whichever comes first, and a receive timeout
      // ends it through the catch.
      while (DateTime.UtcNow < until && drained < 16L << 20) {
        int read = socket.Receive(buffer);
        if (read <= 0) break;
        drained += read;
      }
    } catch (Exception) {}
  }

  private static Request ReadHead(NetworkStream stream) {
    byte[] buffer = new byte[MaxHead];
    int total = 0, end = -1;
    while (end < 0) {
      // A full buffer with no blank line yet means the head exceeds MaxHead, so the request is
      // dropped.
      if (total == buffer.Length) return null;
      int read = stream.Read(buffer, total, buffer.Length - total);
      if (read <= 0) return null;
      total += read;
      // Scanning starts three bytes before the new data, so a terminator split across two reads is
      // still found.
      for (int i = Math.Max(0, total - read - 3); i + 3 < total; i++)
        if (buffer[i] == '\r' && buffer[i + 1] == '\n' &&
            buffer[i + 2] == '\r' && buffer[i + 3] == '\n') { end = i; break; }
    }
    string[] lines = Encoding.ASCII
        .GetString(buffer, 0, end).Split(new[] { "\r\n" }, StringSplitOptions.None);
    string[] start = lines[0].Split(' ');
    // Needs exactly method, target and version, as in "GET /attachment?path=x HTTP/1.1".
    if (start.Length != 3 || !start[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
      return null;
    Request request = new Request { Method = start[0] };
    string target = start[1];
    int mark = target.IndexOf('?');
    // For "/attachment?path=a%20b", Path is "/attachment" and Query is "path=a%20b".
    request.Path = mark < 0 ? target : target.Substring(0, mark);
    request.Query = mark < 0 ? "" : target.Substring(mark + 1);
    foreach (string line in lines.Skip(1)) {
      int colon = line.IndexOf(':');
      // Lines without a colon, or starting with one, are skipped, and a repeated header keeps its
      // last value.
      if (colon > 0) request.Headers[line.Substring(0, colon).Trim()] =
          line.Substring(colon + 1).Trim();
    }
    // Body bytes that arrived with the head; Save writes these before reading more from the
    // stream.
    request.Rest = new byte[total - end - 4];
    Array.Copy(buffer, end + 4, request.Rest, 0, request.Rest.Length);
    return request;
  }

  private bool SameKey(string given) {
    if (given == null) return false;
    byte[] a = Encoding.UTF8.GetBytes(given), b = Encoding.UTF8.GetBytes(Key);
    // Equal-length keys are compared over every byte, so timing does not show where the first
    // difference is.
    if (a.Length != b.Length) return false;
    int diff = 0;
    for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
    return diff == 0;
  }

  private void Save(NetworkStream stream, Request request) {
    long length;
    // NumberStyles.None accepts only digits, so a missing, signed or padded length gets 411.
    if (!long.TryParse(request.Header("Content-Length") ?? "", NumberStyles.None,
        CultureInfo.InvariantCulture, out length)) {
      Reply(stream, 411, Error("需要文件长度。"));
      return;
    }
    if (length > MaxBytes) { Reply(stream, 413, Error("单个文件不能超过 1 GB。")); return; }
    string root = project();
    if (string.IsNullOrEmpty(root) || !System.IO.Directory.Exists(root)) {
      Reply(stream, 409, Error("请先在页面下方选择本机文件夹，附件会放在这个文件夹的 netaccess-attachments 里。"));
      return;
    }
    string raw;
    // The name arrives percent-encoded, and a decoding failure falls back to empty, which SafeName
    // turns into "file".
    try { raw = Uri.UnescapeDataString(request.Header("X-NetAccess-Name") ?? ""); }
    catch (Exception) { raw = ""; }
    string folder = System.IO.Path.Combine(root, FolderName);
    System.IO.Directory.CreateDirectory(folder);
    string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
    string safe = SafeName(raw);
    string path = System.IO.Path.Combine(folder, stamp + "-" + safe);
    // Names from the same second get a counter: yyyyMMdd-HHmmss-a.png, then
    // yyyyMMdd-HHmmss-2-a.png, and so on.
    for (int n = 2; System.IO.File.Exists(path); n++)
      path = System.IO.Path.Combine(folder, stamp + "-" + n + "-" + safe);
    bool complete = false, created = false;
    try {
      // If another upload takes the name after the Exists check, CreateNew throws, created stays
      // false, and the request ends without a reply.
      using (System.IO.FileStream output =
          new System.IO.FileStream(path, System.IO.FileMode.CreateNew,
              System.IO.FileAccess.Write)) {
        created = true;
        long left = length;
        // Bytes in Rest past Content-Length are ignored: with length 100 and 300 bytes in Rest,
        // only 100 are written.
        int taken = (int)Math.Min(left, request.Rest.Length);
        output.Write(request.Rest, 0, taken);
        left -= taken;
        byte[] buffer = new byte[81920];
        while (left > 0) {
          int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
          if (read <= 0) break;
          output.Write(buffer, 0, read);
          left -= read;
        }
        // A client that closes early leaves left above zero, so the file is deleted and 400 is
        // sent.
        complete = left == 0;
      }
    } finally {
      // A short body or a failed write removes the partial file; a create that lost the name to
      // another upload leaves that upload's file alone.
      if (!complete && created) { try { System.IO.File.Delete(path); } catch (Exception) {} }
    }
    if (!complete) { Reply(stream, 400, Error("文件没有传完整，请重试。")); return; }
    Reply(stream, 200, Json.Serialize(new Dictionary<string, object> {
      { "ok", true }, { "path", path },
      { "name", System.IO.Path.GetFileName(path) },
      { "size", length }
    }));
  }

  private void Send(NetworkStream stream, Request request) {
    string given = request.Parameter("path");
    string wanted = null;
    // GetFullPath resolves ".." segments first, so the folder check applies to the resolved
    // location.
    try { if (!string.IsNullOrEmpty(given)) wanted = System.IO.Path.GetFullPath(given); }
    catch (Exception) { wanted = null; }
    // The file must exist, must not be a reparse point, and its immediate parent must be named
    // like FolderName in any case; every failure gets the same 404.
    if (wanted == null ||
        !string.Equals(System.IO.Path.GetFileName(
            System.IO.Path.GetDirectoryName(wanted)), FolderName,
            StringComparison.OrdinalIgnoreCase) ||
        !System.IO.File.Exists(wanted) ||
        (System.IO.File.GetAttributes(wanted) &
         System.IO.FileAttributes.ReparsePoint) != 0) {
      Reply(stream, 404, Error("这个附件已不在这台电脑上。"));
      return;
    }
    string type;
    if (!Types.TryGetValue(System.IO.Path.GetExtension(wanted), out type))
      type = "application/octet-stream";
    // Sharing read, write and delete lets other programs keep using or removing the file while it
    // streams.
    using (System.IO.FileStream input =
        new System.IO.FileStream(wanted, System.IO.FileMode.Open,
            System.IO.FileAccess.Read,
            System.IO.FileShare.Read | System.IO.FileShare.Write |
            System.IO.FileShare.Delete)) {
      // Content-Length is the size at open, and the body is copied from disk in 81,920-byte
      // chunks.
      WriteHead(stream, 200, type, input.Length);
      input.CopyTo(stream, 81920);
    }
  }

  // Keep a readable file name without letting it become a path.
  private static string SafeName(string name) {
    name = (name ?? "").Replace('/', '\\');
    // Both slash kinds count as separators, and only the last segment is kept, so "../x/a.png"
    // becomes "a.png".
    name = name.Substring(name.LastIndexOf('\\') + 1);
    HashSet<char> bad = new HashSet<char>(System.IO.Path.GetInvalidFileNameChars());
    StringBuilder clean = new StringBuilder();
    foreach (char ch in name)
      clean.Append(bad.Contains(ch) || char.IsControl(ch) ? '_' : ch);
    // Trailing dots and spaces are removed because Windows does not keep them in file names.
    string result = clean.ToString().Trim().TrimEnd('.', ' ');
    // A 120-character name ending in .pdf becomes its first 96 characters plus .pdf, and an
    // extension over 12 characters is dropped instead.
    if (result.Length > 100) {
      string extension = System.IO.Path.GetExtension(result);
      if (extension.Length > 12) extension = "";
      result = result.Substring(0, 100 - extension.Length) + extension;
    }
    // The stem is taken before the "file" prefix, so "con.txt" gives CON and becomes "_con.txt",
    // while ".png" becomes "file.png".
    string stem = System.IO.Path.GetFileNameWithoutExtension(result).ToUpperInvariant();
    if (result.Length == 0 || result.StartsWith(".", StringComparison.Ordinal)) result = "file" + result;
    if (new[] { "CON", "PRN", "AUX", "NUL", "COM1", "COM2", "COM3", "COM4", "LPT1",
                "LPT2", "LPT3" }.Contains(stem)) result = "_" + result;
    return result;
  }

  private static string Error(string message) {
    return Json.Serialize(new Dictionary<string, object> {
      { "ok", false }, { "error", message }
    });
  }

  private void Reply(NetworkStream stream, int status, string json) {
    // A null body sends no Content-Type and a Content-Length of 0, as in the 204 preflight reply.
    byte[] body = json == null ? new byte[0] : Encoding.UTF8.GetBytes(json);
    WriteHead(stream, status, json == null ? null : "application/json; charset=utf-8", body.Length);
    stream.Write(body, 0, body.Length);
  }

  private void WriteHead(NetworkStream stream, int status, string type, long length) {
    string text;
    switch (status) {
      case 200: text = "OK"; break;
      case 204: text = "No Content"; break;
      case 401: text = "Unauthorized"; break;
      case 403: text = "Forbidden"; break;
      case 404: text = "Not Found"; break;
      case 409: text = "Conflict"; break;
      case 411: text = "Length Required"; break;
      case 413: text = "Payload Too Large"; break;
      // Any other status, including Save's 400, is labeled Bad Request.
      default:  text = "Bad Request"; break;
    }
    StringBuilder head = new StringBuilder();
    head.Append("HTTP/1.1 ").Append(status).Append(' ').Append(text).Append("\r\n");
    // Only the single allowed origin is echoed, and Vary: Origin stops caches from reusing the
    // reply for other origins.
    head.Append("Access-Control-Allow-Origin: ").Append(origin).Append("\r\n");
    head.Append("Vary: Origin\r\n");
    head.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
    head.Append("Access-Control-Allow-Headers: X-NetAccess-Key, X-NetAccess-Name, Content-Type\r\n");
    // Lets a public HTTPS page reach this loopback server, and browsers may cache the preflight
    // for 600 seconds.
    head.Append("Access-Control-Allow-Private-Network: true\r\n");
    head.Append("Access-Control-Max-Age: 600\r\n");
    head.Append("Cache-Control: no-store\r\n");
    head.Append("X-Content-Type-Options: nosniff\r\n");
    if (type != null) head.Append("Content-Type: ").Append(type).Append("\r\n");
    head.Append("Content-Length: ").Append(length.ToString(CultureInfo.InvariantCulture))
        .Append("\r\n");
    head.Append("Connection: close\r\n\r\n");
    byte[] raw = Encoding.ASCII.GetBytes(head.ToString());
    stream.Write(raw, 0, raw.Length);
  }

  /// <summary>
  /// Parsed request head, filled in by ReadHead.
  /// </summary>
  private sealed class Request {
    public string Method, Path, Query;
    public Dictionary<string, string> Headers =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public byte[] Rest = new byte[0];
    public string Header(string name) {
      string value;
      return Headers.TryGetValue(name, out value) ? value : null;
    }
    public string Parameter(string name) {
      foreach (string part in (Query ?? "").Split('&')) {
        int equals = part.IndexOf('=');
        // The first pair with an exactly matching name wins, and "+" becomes a space before
        // percent-decoding, as in form encoding.
        if (equals > 0 && part.Substring(0, equals) == name) {
          try { return Uri.UnescapeDataString(part.Substring(equals + 1).Replace('+', ' ')); }
          catch (Exception) { return null; }
        }
      }
      return null;
    }
  }
}
