using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// A job's refusal. The agent turns it into Result.Fail(Code, Message).
/// </summary>
internal sealed class ToolException : Exception {
    public readonly string Code;
    public ToolException(string message, string code) : base(message) { Code = code; }
}

internal static class Result {
    public static Dictionary<string, object> Ok() { return new Dictionary<string, object> { { "ok", true } }; }
    public static Dictionary<string, object> Fail(string code, string message) {
        return new Dictionary<string, object> { { "ok", false }, { "error", code }, { "message", message } };
    }
}

/// <summary>
/// Reads job arguments as the portal sends them (parsed JSON).
/// </summary>
internal static class Arg {
    public static string Required(Dictionary<string, object> args, string key) {
        string value = Json.Str(args, key);
        if (value == null) throw new ToolException("缺少参数 " + key + "。", "invalid_arguments");
        return value;
    }

    public static string Str(Dictionary<string, object> args, string key, string fallback) { return Json.Str(args, key) ?? fallback; }

    /// <summary>
    /// A missing or non-integer value gives the fallback; the result is clamped to min..max.
    /// </summary>
    public static int Int(Dictionary<string, object> args, string key, int fallback, int min, int max) {
        object raw;
        long? number = args != null && args.TryGetValue(key, out raw) ? Number(raw) : null;
        long value = number ?? fallback;
        return (int)Math.Max(min, Math.Min(max, value));
    }

    public static bool Bool(Dictionary<string, object> args, string key, bool fallback) {
        object raw;
        return args != null && args.TryGetValue(key, out raw) && raw is bool ? (bool)raw : fallback;
    }

    /// <summary>
    /// A JSON whole number (int, long, or a whole double or decimal), else null.
    /// </summary>
    public static long? Number(object raw) {
        if (raw is int) return (int)raw;
        if (raw is long) return (long)raw;
        if (raw is double) { double d = (double)raw; if (d == Math.Floor(d) && d >= long.MinValue && d <= long.MaxValue) return (long)d; }
        if (raw is decimal) { decimal m = (decimal)raw; if (m == decimal.Floor(m) && m >= long.MinValue && m <= long.MaxValue) return (long)m; }
        return null;
    }
}

internal static class TextUtil {
    public static string Sha256(byte[] data) {
        using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// White space and line breaks fold into single spaces; longer text is cut to max characters
    /// ending in "…".
    /// </summary>
    public static string OneLine(string text, int max) {
        string line = Regex.Replace(text ?? "", @"\s+", " ").Trim();
        return line.Length <= max ? line : line.Substring(0, max - 1) + "…";
    }
}

internal static class SystemTools {
    public static string FindOnPath(string name) {
        bool windows = Path.DirectorySeparatorChar == '\\';
        string[] extensions = windows && !Path.HasExtension(name) ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD").Split(';') : new[] { "" };
        foreach (string directory in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)) {
            foreach (string extension in extensions) {
                try {
                    string candidate = Path.Combine(directory.Trim().Trim('"'), name + extension);
                    if (directory.Trim().Length > 0 && File.Exists(candidate)) return Path.GetFullPath(candidate);
                } catch (ArgumentException) { }
            }
        }
        return null;
    }

    public static string OsName() { return Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " 64-bit" : ""); }
}

internal static class Git {
    /// <summary>
    /// Branch, short status and the last five commits of the work tree holding folder; null when
    /// the folder is in no repository or git cannot run.
    /// </summary>
    public static Dictionary<string, object> Describe(string folder, CancellationToken cancel) {
        if (Run(folder, "rev-parse --is-inside-work-tree", cancel) != "true") return null;
        return new Dictionary<string, object> {
            { "branch", Run(folder, "rev-parse --abbrev-ref HEAD", cancel) },
            { "status", Run(folder, "status --short", cancel) },
            { "recent_commits", Run(folder, "log -n 5 --oneline", cancel) }
        };
    }

    /// <summary>
    /// The trimmed output of one git command, or null when it fails or takes over 10 seconds.
    /// </summary>
    private static string Run(string folder, string arguments, CancellationToken cancel) {
        var info = new ProcessStartInfo("git", "-C " + ProcessText.QuoteArgument(folder) + " " + arguments) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false)
        };
        try {
            using (Process process = Process.Start(info)) {
                Task<string> output = ProcessText.ReadBounded(process.StandardOutput, 20000, delegate(bool cut) { });
                Task<string> errors = ProcessText.ReadBounded(process.StandardError, 20000, delegate(bool cut) { });
                Stopwatch clock = Stopwatch.StartNew();
                while (!process.WaitForExit(100)) {
                    if (cancel.IsCancellationRequested || clock.ElapsedMilliseconds > 10000) { Native.KillTree(process.Id); return null; }
                }
                return process.ExitCode == 0 && output.Wait(2000) ? output.Result.Trim() : null;
            }
        } catch (Exception) { return null; }
    }
}

internal static class ProcessText {
    /// <summary>
    /// Reads to the end of the stream, so the child never blocks on a full pipe, and keeps the
    /// first limit characters; cut(true) tells that some were dropped.
    /// </summary>
    public static Task<string> ReadBounded(StreamReader reader, int limit, Action<bool> cut) {
        return Task.Run(delegate {
            var text = new StringBuilder();
            char[] buffer = new char[8192];
            bool dropped = false;
            int count;
            while ((count = reader.Read(buffer, 0, buffer.Length)) > 0) {
                int keep = Math.Min(count, limit - text.Length);
                if (keep > 0) text.Append(buffer, 0, keep);
                if (keep < count) dropped = true;
            }
            if (dropped) cut(true);
            return text.ToString();
        });
    }

    /// <summary>
    /// One argument by the Windows command-line rules: quoted when empty or holding a space, tab
    /// or quote, with backslashes before a quote doubled.
    /// </summary>
    public static string QuoteArgument(string value) {
        if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return value;
        var text = new StringBuilder("\"");
        int slashes = 0;
        foreach (char ch in value) {
            if (ch == '\\') { slashes++; continue; }
            text.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes).Append(ch);
            slashes = 0;
        }
        return text.Append('\\', slashes * 2).Append('"').ToString();
    }
}

/// <summary>
/// Output collected from two streams at once, kept to limit characters.
/// </summary>
internal sealed class BoundedText {
    private readonly int limit;
    private readonly StringBuilder text = new StringBuilder();
    private bool truncated;
    public BoundedText(int limit) { this.limit = limit; }

    public bool Truncated { get { lock (text) return truncated; } }

    public void AppendLine(string line) {
        lock (text) {
            int room = limit - text.Length;
            if (line.Length + 1 <= room) { text.Append(line).Append('\n'); return; }
            if (room > 0) text.Append(line, 0, Math.Min(line.Length, room));
            truncated = true;
        }
    }

    public override string ToString() { lock (text) return text.ToString(); }
}
