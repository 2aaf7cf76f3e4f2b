using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

// Shared low-level helpers: JSON I/O, atomic file writes, locks.
internal static class Json
{
    // One serializer configured for path-heavy payloads (bundles, manifests).
    public static JavaScriptSerializer New()
    {
        // A fresh serializer is built on every call, so callers never share one instance; the 64
        // MiB length and 256-level depth raise the default limits for large nested payloads.
        return new JavaScriptSerializer
        {
            MaxJsonLength = 64 * 1024 * 1024,
            RecursionLimit = 256
        };
    }

    public static string Serialize(object value)
    {
        return New().Serialize(value);
    }

    public static object Parse(string text)
    {
        return New().DeserializeObject(text);
    }

    // Typed access helpers; they return null rather than throwing on bad shape.
    public static Dictionary<string, object> ParseObject(string text)
    {
        try
        {
            // A top-level array or scalar fails the cast and yields null, just as malformed text
            // does through the catch below.
            return Parse(text) as Dictionary<string, object>;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static Dictionary<string, object> ReadFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            Encoding encoding;
            bool bom;
            // The raw bytes go through TextCodec so that the file's encoding and byte-order mark
            // are detected, not assumed; those outputs are discarded here.
            string text = TextCodec.Decode(File.ReadAllBytes(path), out encoding, out bom);
            return text == null ? null : ParseObject(text);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void WriteFile(string path, object value)
    {
        string dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The file is written as UTF-8 without a byte-order mark.
        byte[] data = new UTF8Encoding(false).GetBytes(Serialize(value));
        Atomic.Write(path, data);
    }

    public static Dictionary<string, object> Obj(object value)
    {
        return value as Dictionary<string, object>;
    }

    public static IList List(object value)
    {
        return value as IList;
    }

    public static string Str(Dictionary<string, object> value, string key)
    {
        object o;
        if (value == null || !value.TryGetValue(key, out o)) return null;
        // A key that is present but holds a number, bool or object also yields null.
        return o as string;
    }

    public static Dictionary<string, object> Child(Dictionary<string, object> value, string key)
    {
        object o;
        if (value == null || !value.TryGetValue(key, out o)) return null;
        return o as Dictionary<string, object>;
    }

    public static IList Items(Dictionary<string, object> value, string key)
    {
        object o;
        if (value == null || !value.TryGetValue(key, out o)) return null;
        return o as IList;
    }

    // ISO-8601 UTC timestamp, second precision.
    public static string Now()
    {
        // For example, "2024-03-05T14:07:09Z"; the invariant culture keeps digits and separators
        // fixed whatever the thread culture is.
        return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    // ISO-8601 UTC timestamp with seven fractional digits.
    public static string NowPrecise()
    {
        return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
    }
}

internal static class Atomic
{
    // Temp file + replace: a reader never sees a partial file.
    public static void Write(string path, byte[] data)
    {
        // The temp file sits in the target's own directory, so the Replace or Move below stays on
        // one volume.
        string tmp = Path.Combine(Path.GetDirectoryName(path),
            ".netaccess-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllBytes(tmp, data);
            if (File.Exists(path))
            {
                // Replace swaps the content in one step without keeping a backup; if that raises
                // an IOException, an overwriting copy is used instead, and that copy is not
                // atomic.
                try { File.Replace(tmp, path, null, true); }
                catch (IOException) { File.Copy(tmp, path, true); }
            }
            else
            {
                File.Move(tmp, path);
            }
        }
        finally
        {
            // After a successful Replace or Move the temp file is gone; it remains only after the
            // Copy fallback or a failed write, and cleanup errors are swallowed so they never hide
            // the original exception.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
        }
    }

    public static bool TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
            // A directory that does not exist counts as success.
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static string Utf8Prefix(string text, int maxBytes, out bool truncated)
    {
        truncated = false;
        if (text == null) return "";
        // Fast path: encoded length never exceeds 3 bytes per .NET char, so a
        // string this short is certainly within limit.
        if (text.Length * 3 <= maxBytes) return text;
        // Only strings that may be too long pay for an exact byte count.
        if (Encoding.UTF8.GetByteCount(text) <= maxBytes) return text;
        truncated = true;

        // This is a binary search for the longest prefix that fits. With maxBytes 4 and "aéé" (5
        // bytes): mid 2 gives "aé", 3 bytes, so low=2; mid 3 gives 5 bytes, so high=2, and the
        // result is "aé".
        int low = 0, high = text.Length;
        while (low < high)
        {
            int mid = (low + high + 1) / 2;
            if (Encoding.UTF8.GetByteCount(text.Substring(0, mid)) <= maxBytes)
                low = mid;
            else
                high = mid - 1;
        }
        // A cut between a surrogate pair would leave half a character, so the high surrogate is
        // dropped as well.
        if (low > 0 && char.IsHighSurrogate(text[low - 1])) low--;
        return text.Substring(0, low);
    }
}

internal static class PathLocks
{
    /// <summary>
    /// Paths that differ only in letter case map to the same lock object, and entries stay in the
    /// map once created.
    /// </summary>
    static readonly Dictionary<string, object> locks =
        new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    public static object For(string path)
    {
        lock (locks)
        {
            object lk;
            if (!locks.TryGetValue(path, out lk)) locks[path] = lk = new object();
            return lk;
        }
    }
}

// Strict FIFO mutual exclusion. Ordinary locks are deliberately not fair; a
// waiter here owns a dedicated signal and receives the lock only when it reaches
// the front of the queue.
sealed class FifoLock
{
    sealed class Waiter
    {
        public readonly ManualResetEventSlim Signal = new ManualResetEventSlim();
        /// <summary>
        /// Granted is only read and written under the gate, and it tells a cancelled waiter whether
        /// ownership already reached it.
        /// </summary>
        public bool Granted;
    }

    readonly object gate = new object();
    readonly LinkedList<Waiter> queue = new LinkedList<Waiter>();
    /// <summary>
    /// The lock stays held while ownership passes from Exit straight to the next waiter, so a
    /// newcomer cannot barge in between.
    /// </summary>
    bool held;

    // Cancelling removes this waiter in the same critical section that grants it,
    // so either Enter throws or the caller owns the lock and releases it.
    public void Enter(CancellationToken cancel)
    {
        Waiter waiter;
        LinkedListNode<Waiter> node;
        lock (gate)
        {
            // The fast path applies only when nobody holds the lock and nobody is queued;
            // otherwise the caller queues even if the lock is momentarily free.
            if (!held && queue.Count == 0)
            {
                held = true;
                return;
            }
            waiter = new Waiter();
            node = queue.AddLast(waiter);
        }

        try
        {
            waiter.Signal.Wait(cancel);
        }
        catch (OperationCanceledException)
        {
            bool granted = false;
            lock (gate)
            {
                if (waiter.Granted) granted = true;
                else queue.Remove(node);
            }
            // The grant and the cancellation raced, so the lock is handed on to the next waiter
            // before the cancellation propagates.
            if (granted) Exit();
            throw;
        }
        finally { waiter.Signal.Dispose(); }
    }

    public void Exit()
    {
        Waiter waiter;
        lock (gate)
        {
            // When no one is waiting the lock becomes free; otherwise held stays true and the
            // front waiter becomes the owner.
            if (queue.Count == 0) { held = false; return; }
            waiter = queue.First.Value;
            queue.RemoveFirst();
            waiter.Granted = true;
            // The waiter may already have disposed its signal after a cancellation, and that case
            // is ignored because Granted has already been set.
            try { waiter.Signal.Set(); } catch (ObjectDisposedException) { }
        }
    }
}

internal sealed class PermanentRules
{
    readonly string path;
    readonly object gate = new object();
    readonly List<Dictionary<string, object>> rules = new List<Dictionary<string, object>>();

    public event Action Changed;

    public PermanentRules(string path)
    {
        this.path = path;
        var document = Json.ReadFile(path);
        var items = Json.Items(document, "rules");
        if (items == null) return;
        // Keys are deduplicated ignoring case, and the first row in file order wins; rows with no
        // key are dropped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (object item in items)
        {
            var row = item as Dictionary<string, object>;
            string key = Json.Str(row, "key");
            if (string.IsNullOrEmpty(key) || !seen.Add(key)) continue;
            // Each loaded row is normalized to exactly key, label (defaulting to the key) and
            // created (defaulting to empty).
            rules.Add(new Dictionary<string, object>
            {
                { "key", key },
                { "label", Json.Str(row, "label") ?? key },
                { "created", Json.Str(row, "created") ?? "" }
            });
        }
    }

    public bool Contains(string key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        lock (gate) return rules.Any(rule => string.Equals((string)rule["key"], key, StringComparison.OrdinalIgnoreCase));
    }

    public void Add(string key, string label)
    {
        if (string.IsNullOrEmpty(key)) return;
        lock (gate)
        {
            if (rules.Any(rule => string.Equals((string)rule["key"], key, StringComparison.OrdinalIgnoreCase))) return;
            rules.Add(new Dictionary<string, object> { { "key", key }, { "label", label ?? key }, { "created", Json.Now() } });
            // Saving happens under the gate, so concurrent changes reach the file in order.
            Save();
        }
        // Handlers run outside the gate, so they can call back into this object without blocking
        // on it.
        Notify();
    }

    public bool Remove(string key)
    {
        bool changed;
        lock (gate)
        {
            // A null key becomes an empty string, which never matches a stored key because empty
            // keys are never stored.
            changed = rules.RemoveAll(rule => string.Equals((string)rule["key"], key ?? "",
                StringComparison.OrdinalIgnoreCase)) > 0;
            if (changed) Save();
        }
        if (changed) Notify();
        return changed;
    }

    public List<Dictionary<string, object>> List()
    {
        // Each row is copied, so callers can change the returned dictionaries without touching the
        // stored rules.
        lock (gate) return rules.Select(rule => new Dictionary<string, object>(rule)).ToList();
    }

    void Save()
    {
        try
        {
            // Callers hold the gate while this runs, so the array snapshot is consistent.
            Json.WriteFile(path, new Dictionary<string, object>
            {
                { "version", 1 },
                { "rules", rules.ToArray() }
            });
        }
        catch (Exception)
        {
            // The in-memory rule is kept even if saving fails.
        }
    }

    void Notify()
    {
        var changed = Changed;
        if (changed != null) changed();
    }
}
