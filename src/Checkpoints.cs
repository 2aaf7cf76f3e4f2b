/*
 * Keeps per-turn checkpoints of files before they are changed, and can roll those turns back.
 * Record saves the prior bytes and a manifest entry under root/scope/turn before a write. Complete
 * stores the hash of the bytes that were written, and Discard drops an entry. Rewind reads the
 * manifests of the given turns and puts each path back to its state before its earliest recorded
 * change. It reports paths whose current content no longer matches the last recorded result.
 * Manifest changes are made under one lock, and Prune trims old folders by age and total size in
 * the background.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal sealed class Checkpoints {
    /// <summary>
    /// Turn folders older than this are removed by Prune, oldest first.
    /// </summary>
    private static readonly TimeSpan KeepFor = TimeSpan.FromDays(30);
    /// <summary>
    /// Cap on the total size of all turn folders: 500 MiB, which is 524,288,000 bytes.
    /// </summary>
    private const long KeepBytes = 500L*1024*1024;
    /// <summary>
    /// Names of 1 to 100 ASCII letters, digits, underscores or hyphens are used as folder names
    /// unchanged; \A and \z anchor the whole string.
    /// </summary>
    private static readonly Regex SafeName = new Regex(@"\A[A-Za-z0-9_-]{1,100}\z");

    /// <summary>
    /// Handle returned by Record and passed back to Complete or Discard; Seq locates the manifest
    /// entry inside Folder.
    /// </summary>
    public sealed class Entry { public string Folder; public int Seq; }
    /// <summary>
    /// One manifest entry flattened for Rewind, tagged with its turn and that turn's position in
    /// the requested list so changes to one path can be ordered.
    /// </summary>
    private sealed class Change {
        public string Turn; public string Folder; public string Path; public string Time; public string Before;
        public string BeforeHash; public string AfterHash; public bool Existed; public int Seq; public int TurnIndex;
    }
    /// <summary>
    /// Size and creation time of one turn folder, gathered by Prune to choose what to delete.
    /// </summary>
    private sealed class TurnFolder { public string Path; public DateTime Created; public long Size; }

    private readonly string root;
    /// <summary>
    /// Serializes every read-modify-write of a manifest and the folder deletions that go with it.
    /// </summary>
    private readonly object gate = new object();
    /// <summary>
    /// 1 while a queued prune is pending or running, 0 otherwise; switched only through
    /// Interlocked.
    /// </summary>
    private int pruning;

    public Checkpoints(string root) { this.root = root; }

    /// <summary>
    /// Null or empty becomes "_". Any value outside SafeName is replaced by the first 32 characters
    /// of TextUtil.Sha256 of its UTF-8 bytes, so the original characters do not reach the path.
    /// </summary>
    private static string Safe(string value) {
        if (string.IsNullOrEmpty(value)) return "_";
        if (SafeName.IsMatch(value)) return value;
        return TextUtil.Sha256(Encoding.UTF8.GetBytes(value)).Substring(0, 32);
    }

    private string Folder(string scope, string turn) { return Path.Combine(root, Safe(scope), Safe(turn)); }

    /// <summary>
    /// Keeps only the dictionary items of the manifest's entries list; other items are skipped, and
    /// a missing list yields an empty result.
    /// </summary>
    private static List<Dictionary<string, object>> Entries(Dictionary<string, object> manifest) {
        List<Dictionary<string, object>> entries = new List<Dictionary<string, object>>();
        System.Collections.IList items = Json.Items(manifest, "entries");
        if (items != null) foreach (object item in items) { Dictionary<string, object> entry = item as Dictionary<string, object>; if (entry != null) entries.Add(entry); }
        return entries;
    }

    /// <summary>
    /// A missing seq, or one Arg.Number does not turn into a number, counts as 0.
    /// </summary>
    private static int Seq(Dictionary<string, object> entry) {
        object raw;
        long? seq = entry.TryGetValue("seq", out raw) ? Arg.Number(raw) : null;
        return seq.HasValue ? (int)seq.Value : 0;
    }

    /// <summary>
    /// Returns null and records nothing without a turn. A null before means the file did not exist,
    /// so no .bin copy is written and existed is false. The new seq is one past the highest stored
    /// seq: with entries 1 and 3 the next is 4, and an empty manifest starts at 1.
    /// </summary>
    public Entry Record(string scope, string turn, string thread, string path, byte[] before) {
        if (string.IsNullOrEmpty(turn)) return null;
        Entry entry;
        bool created;
        lock (gate) {
            string folder = Folder(scope, turn);
            Directory.CreateDirectory(folder);
            string manifestPath = Path.Combine(folder, "manifest.json");
            Dictionary<string, object> manifest = Json.ReadFile(manifestPath);
            // A missing manifest marks the first change of this turn; only then is the header with
            // scope, turn, thread and creation time written.
            created = manifest == null;
            if (manifest == null) manifest = new Dictionary<string, object> {
                { "scope", scope ?? "" }, { "turn", turn }, { "thread", thread ?? "" }, { "created", Json.NowPrecise() } };
            List<Dictionary<string, object>> entries = Entries(manifest);
            int seq = entries.Count == 0 ? 1 : entries.Max(item => Seq(item)) + 1;
            string beforeFile = null;
            // Prior bytes are stored as <seq>.bin beside the manifest before the entry that names
            // them is saved.
            if (before != null) { beforeFile = seq + ".bin"; File.WriteAllBytes(Path.Combine(folder, beforeFile), before); }
            // after_sha256 stays null until Complete runs; Rewind treats a null there as an
            // unfinished change.
            entries.Add(new Dictionary<string, object> { { "seq", seq }, { "path", path }, { "existed", before != null },
                { "before", beforeFile }, { "before_sha256", before == null ? null : TextUtil.Sha256(before) },
                { "after_sha256", null }, { "time", Json.NowPrecise() } });
            manifest["entries"] = entries.ToArray();
            Json.WriteFile(manifestPath, manifest);
            entry = new Entry { Folder = folder, Seq = seq };
        }
        // Pruning is queued outside the lock and only when a turn's manifest was just created, not
        // on every write.
        if (created) PruneLater();
        return entry;
    }

    /// <summary>
    /// Writes the hash of the written bytes into the matching entry; nothing happens if the
    /// manifest or entry is gone.
    /// </summary>
    public void Complete(Entry entry, byte[] after) {
        if (entry == null) return;
        Update(entry, delegate(Dictionary<string, object> item) {
            item["after_sha256"] = TextUtil.Sha256(after);
        }, false);
    }

    /// <summary>
    /// Removes the entry and its .bin copy, deleting the turn folder when it held the last entry;
    /// any error is swallowed.
    /// </summary>
    public void Discard(Entry entry) {
        if (entry == null) return;
        try { Update(entry, null, true); } catch (Exception) { }
    }

    /// <summary>
    /// Reloads the manifest under the lock, finds the entry by seq, then either runs change on it
    /// or removes it and writes the list back. A missing manifest or entry is a silent no-op, and
    /// change is only called when remove is false.
    /// </summary>
    private void Update(Entry entry, Action<Dictionary<string, object>> change, bool remove) {
        lock (gate) {
            string manifestPath = Path.Combine(entry.Folder, "manifest.json");
            Dictionary<string, object> manifest = Json.ReadFile(manifestPath);
            if (manifest == null) return;
            List<Dictionary<string, object>> entries = Entries(manifest);
            Dictionary<string, object> item = entries.FirstOrDefault(candidate => Seq(candidate) == entry.Seq);
            if (item == null) return;
            if (remove) {
                entries.Remove(item);
                string before = Json.Str(item, "before");
                if (before != null) TryDelete(Path.Combine(entry.Folder, before));
                // With no entries left the whole folder is deleted and the manifest is not
                // rewritten.
                if (entries.Count == 0) { Atomic.TryDeleteDirectory(entry.Folder); return; }
            } else change(item);
            manifest["entries"] = entries.ToArray();
            Json.WriteFile(manifestPath, manifest);
        }
    }

    private static void TryDelete(string path) {
        try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
    }

    /// <summary>
    /// Turns without entries are listed as missing. Without force, a path is left alone and
    /// reported when its last change never completed, the file was deleted, or its content differs
    /// from the last recorded hash.
    /// </summary>
    public object Rewind(string scope, List<string> turns, bool force) {
        List<string> restored = new List<string>(), deleted = new List<string>();
        List<object> conflicts = new List<object>();
        List<string> missing = new List<string>();
        List<Change> changes = new List<Change>();
        List<string> folders = new List<string>();
        // Manifests are read under gate, but the file restores below run outside it, under a
        // per-path lock.
        lock (gate) {
            for (int turnIndex = 0; turnIndex < turns.Count; turnIndex++) {
                string folder = Folder(scope, turns[turnIndex]);
                Dictionary<string, object> manifest = Json.ReadFile(Path.Combine(folder, "manifest.json"));
                List<Dictionary<string, object>> entries = Entries(manifest);
                if (entries.Count == 0) { missing.Add(turns[turnIndex]); continue; }
                folders.Add(folder);
                foreach (Dictionary<string, object> entry in entries) {
                    string path = Json.Str(entry, "path");
                    if (string.IsNullOrEmpty(path)) continue;
                    changes.Add(new Change { Turn = turns[turnIndex], Folder = folder, Path = path,
                        Time = Json.Str(entry, "time") ?? "", Before = Json.Str(entry, "before"),
                        BeforeHash = Json.Str(entry, "before_sha256"), AfterHash = Json.Str(entry, "after_sha256"),
                        Existed = entry.TryGetValue("existed", out object rawExisted) && Equals(rawExisted, true), Seq = Seq(entry), TurnIndex = turnIndex });
                }
            }
        }
        // Paths that could not be rolled back; their entries are kept so a later Rewind can retry
        // them.
        HashSet<string> blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in changes.GroupBy(change => change.Path, StringComparer.OrdinalIgnoreCase)) {
            // Changes to one path are ordered by stored time text compared ordinally, then turn
            // position, then seq. The first gives the state to restore and the last the state
            // expected now: if turn A edits f and turn B edits it again, A's copy is restored and
            // B's after hash is checked.
            List<Change> pathChanges = group.OrderBy(change => change.Time, StringComparer.Ordinal).ThenBy(change => change.TurnIndex).ThenBy(change => change.Seq).ToList();
            Change first = pathChanges[0], last = pathChanges[pathChanges.Count - 1];
            string path = first.Path;
            lock (PathLocks.For(path)) {
                bool currentExists = File.Exists(path);
                string currentHash = currentExists ? TextUtil.Sha256(File.ReadAllBytes(path)) : null;
                // Already in the pre-change state, either existing with the saved hash or still
                // absent, the path is counted without being touched.
                if (currentExists == first.Existed && (!currentExists || currentHash == first.BeforeHash)) {
                    (currentExists ? restored : deleted).Add(path);
                    continue;
                }
                string reason = null;
                // An unfinished last change wins over deletion, which wins over a hash mismatch; a
                // null reason means the file is exactly as the last change left it.
                if (last.AfterHash == null) reason = "这次修改没有完成，无法确认文件状态。";
                else if (!currentExists) reason = "文件在这之后被删除了。";
                else if (currentHash != last.AfterHash) reason = "文件在这之后又被修改过。";
                // With force the reason is ignored and the restore goes ahead.
                if (reason != null && !force) { conflicts.Add(new Dictionary<string, object> { { "path", path }, { "reason", reason } }); blocked.Add(path); continue; }
                try {
                    if (first.Existed) {
                        string source = first.Before == null ? null : Path.Combine(first.Folder, first.Before);
                        // A missing saved copy cannot be restored and is reported even with force.
                        if (source == null || !File.Exists(source)) { conflicts.Add(new Dictionary<string, object> { { "path", path }, { "reason", "检查点数据缺失。" } }); blocked.Add(path); continue; }
                        string parent = Path.GetDirectoryName(path);
                        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                        // Parent folders are recreated first so a file whose directory was removed
                        // can still be restored.
                        Atomic.Write(path, File.ReadAllBytes(source));
                        restored.Add(path);
                    } else { if (File.Exists(path)) File.Delete(path); deleted.Add(path); }
                } catch (Exception ex) { conflicts.Add(new Dictionary<string, object> { { "path", path }, { "reason", "无法恢复：" + ex.Message } }); blocked.Add(path); }
            }
        }
        // With no blocked path every turn folder is removed; otherwise each manifest keeps only
        // entries for blocked paths, and the .bin copies of the rest are deleted.
        lock (gate) {
            foreach (string folder in folders) {
                if (blocked.Count == 0) { Atomic.TryDeleteDirectory(folder); continue; }
                string manifestPath = Path.Combine(folder, "manifest.json");
                Dictionary<string, object> manifest = Json.ReadFile(manifestPath);
                if (manifest == null) continue;
                List<Dictionary<string, object>> entries = Entries(manifest);
                List<Dictionary<string, object>> remaining = new List<Dictionary<string, object>>();
                foreach (Dictionary<string, object> entry in entries) {
                    if (blocked.Contains(Json.Str(entry, "path") ?? "")) remaining.Add(entry);
                    else { string before = Json.Str(entry, "before"); if (before != null) TryDelete(Path.Combine(folder, before)); }
                }
                // A folder whose entries all belonged to handled paths is removed; a failed
                // manifest rewrite is ignored.
                if (remaining.Count == 0) Atomic.TryDeleteDirectory(folder);
                else { manifest["entries"] = remaining.ToArray(); try { Json.WriteFile(manifestPath, manifest); } catch (Exception) { } }
            }
        }
        Dictionary<string, object> result = Result.Ok();
        result["restored"] = restored.ToArray(); result["deleted"] = deleted.ToArray();
        result["conflicts"] = conflicts.ToArray(); result["missing_turns"] = missing.ToArray();
        return result;
    }

    /// <summary>
    /// A call while the flag is already 1 returns at once; the flag is cleared in finally even when
    /// Prune throws.
    /// </summary>
    public void PruneLater() {
        if (Interlocked.Exchange(ref pruning, 1) == 1) return;
        ThreadPool.QueueUserWorkItem(delegate { try { Prune(); } catch (Exception) { } finally { Interlocked.Exchange(ref pruning, 0); } });
    }

    /// <summary>
    /// Deletes turn folders oldest first until the rest are within 30 days and fit in KeepBytes,
    /// then removes empty scope folders. Example: 600 MB in total with a 150 MB oldest folder from
    /// last week; deleting it leaves 450 MB, and the loop stops at the next folder if that one is
    /// recent.
    /// </summary>
    public void Prune() {
        if (!Directory.Exists(root)) return;
        List<TurnFolder> turns = new List<TurnFolder>();
        foreach (string scopeFolder in Directory.GetDirectories(root)) foreach (string turnFolder in Directory.GetDirectories(scopeFolder)) {
            TurnFolder turn = new TurnFolder { Path = turnFolder, Created = Directory.GetCreationTimeUtc(turnFolder) };
            string created = Json.Str(Json.ReadFile(Path.Combine(turnFolder, "manifest.json")), "created");
            // A created time in the manifest that parses overrides the directory's creation time;
            // it is read as UTC.
            if (created != null && DateTime.TryParse(created, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime parsed)) turn.Created = parsed;
            // Size stays 0 when enumeration fails, so such a folder counts only by age.
            try { turn.Size = new DirectoryInfo(turnFolder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length); } catch (Exception) { }
            turns.Add(turn);
        }
        long total = turns.Sum(item => item.Size);
        DateTime cutoff = DateTime.UtcNow - KeepFor;
        foreach (TurnFolder turn in turns.OrderBy(item => item.Created)) {
            // The first folder that is both recent and within budget ends the loop, since every
            // later one is newer and total has not changed.
            if (turn.Created >= cutoff && total <= KeepBytes) break;
            // total shrinks only when the deletion reports success, so a folder that could not be
            // removed still counts toward the cap.
            lock (gate) { if (Atomic.TryDeleteDirectory(turn.Path)) total -= turn.Size; }
        }
        foreach (string scopeFolder in Directory.GetDirectories(root)) {
            try { if (Directory.GetFileSystemEntries(scopeFolder).Length == 0) Directory.Delete(scopeFolder); } catch (Exception) { }
        }
    }
}
