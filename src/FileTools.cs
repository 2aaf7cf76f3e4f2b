/*
 * Resolves file paths against a per-scope working directory and builds the plans for reading,
 * writing, editing and rewinding files. Each Plan method checks its arguments at once and returns
 * an ActionPlan whose Run delegate does the work later, after Agent has settled the permission.
 * Writes and edits share Save, which holds a per-path lock, keeps the file's encoding, records a
 * checkpoint around the write and returns a diff. Rewinds hand the listed turns to Checkpoints.
 * Edit plans are Exclusive and carry a rule key for the whole project or for one folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

/// <summary>
/// The working directory of each scope, and the file jobs: windows_read, windows_write,
/// windows_edit and device_rewind.
/// </summary>
internal sealed class FileTools {
    /// <summary>
    /// Case is ignored, so "photo.PNG" is also read as an image.
    /// </summary>
    private static readonly HashSet<string> Images = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".gif", ".bmp" };
    public readonly Settings Settings;
    private readonly Checkpoints checkpoints;
    /// <summary>
    /// Maps a scope to its working directory, with a null scope stored as "". It is locked on
    /// itself.
    /// </summary>
    private readonly Dictionary<string, string> directories = new Dictionary<string, string>(StringComparer.Ordinal);

    public FileTools(Settings settings, Checkpoints checkpoints) { Settings = settings; this.checkpoints = checkpoints; }

    public string DefaultDirectory() {
        string project = Settings.ProjectFolder;
        // A project folder that no longer exists falls back to the home directory.
        return project != null && Directory.Exists(project) ? project : Program.HomeDirectory;
    }

    public string WorkingDirectory(string scope) {
        string directory;
        // A stored directory that has since been deleted gives the default but stays in the map.
        lock (directories) if (directories.TryGetValue(scope ?? "", out directory) && Directory.Exists(directory)) return directory;
        return DefaultDirectory();
    }

    public void SetWorkingDirectory(string scope, string directory) {
        if (directory == null) return;
        lock (directories) directories[scope ?? ""] = directory;
    }

    public void ResetWorkingDirectories() { lock (directories) directories.Clear(); }

    /// <summary>
    /// A relative path joins the scope's directory, and an absolute path replaces it. For example,
    /// with C:\Proj, "src\a.cs" gives C:\Proj\src\a.cs and "..\x" gives C:\x. Characters that
    /// cannot form a path become invalid_arguments.
    /// </summary>
    private string FullPath(Job job) {
        string path = Arg.Required(job.Args, "path");
        try { return Path.GetFullPath(Path.Combine(WorkingDirectory(job.Scope), path)); }
        catch (Exception) { throw new ToolException("路径无效：" + path, "invalid_arguments"); }
    }

    private bool InsideProject(string path) {
        string project = Settings.ProjectFolder;
        // The added separator keeps C:\Proj2\a from counting as inside C:\Proj. The project folder
        // itself does not count as inside.
        return project != null && path.StartsWith(project.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shares writing, so the log of a running background command can be read.
    /// </summary>
    private static byte[] ReadAll(string path) {
        // FileShare.Delete is included too, so another process may delete or rename the file
        // during the read.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var copy = new MemoryStream()) { stream.CopyTo(copy); return copy.ToArray(); }
    }

    public ActionPlan PlanRead(Job job) {
        string path = FullPath(job);
        // offset is a 1-based line number with a default of 1. limit has a default of 2000.
        int offset = Arg.Int(job.Args, "offset", 1, 1, int.MaxValue), limit = Arg.Int(job.Args, "limit", 2000, 1, int.MaxValue);
        return new ActionPlan { Class = ToolClass.Read, Kind = "read", Label = path, RuleKey = "read", InsideProject = InsideProject(path), Run = delegate(CancellationToken cancel) { return Read(path, offset, limit); } };
    }

    private static object Read(string path, int offset, int limit) {
        if (!File.Exists(path)) throw new ToolException("文件不存在：" + path, "not_found");
        var result = Result.Ok();
        result["path"] = path;
        if (Images.Contains(Path.GetExtension(path))) {
            // Images are returned through ImageCodec.Jpeg with the bounds 1920 and 1080, not as
            // text.
            using (var stream = new MemoryStream(ReadAll(path))) using (var image = System.Drawing.Image.FromStream(stream)) result["image"] = ImageCodec.Jpeg(image, 1920, 1080, result);
            return result;
        }
        Encoding encoding; bool bom;
        // Decode gives null for a binary file and reports the encoding and BOM that it found.
        string text = TextCodec.Decode(ReadAll(path), out encoding, out bom);
        if (text == null) throw new ToolException("这是二进制文件，不能按文字读取：" + path, "binary_file");
        List<string> lines = TextCodec.Lines(text);
        var content = new StringBuilder();
        int end = (int)Math.Min(lines.Count, offset - 1L + limit);
        // Each line starts with its 1-based number and a tab.
        for (int i = offset - 1; i < end; i++) content.Append(i + 1).Append('\t').Append(lines[i]).Append('\n');
        result["content"] = content.ToString();
        result["total_lines"] = lines.Count;
        result["encoding"] = TextCodec.Name(encoding, bom);
        if (end < lines.Count) result["truncated"] = true;
        return result;
    }

    private ActionPlan EditPlan(string path) {
        bool inside = InsideProject(path);
        // Inside the project, one "Always" or "Forever" covers every file in the project. Outside
        // it, the key covers only the file's own folder, for example "edit:D:\notes" for
        // D:\notes\a.txt.
        return new ActionPlan { Class = ToolClass.Edit, Kind = "edit", Label = path, Exclusive = true, InsideProject = inside,
            RuleKey = inside ? "edit:project:" + Settings.ProjectFolder : "edit:" + Path.GetDirectoryName(path) };
    }

    public ActionPlan PlanWrite(Job job) {
        string path = FullPath(job), content = Arg.Required(job.Args, "content");
        var plan = EditPlan(path);
        // The change ignores the old text, so a missing file or a binary file is simply replaced.
        plan.Run = delegate(CancellationToken cancel) { return Save(job, path, false, delegate(string old) { return content; }); };
        return plan;
    }

    public ActionPlan PlanEdit(Job job) {
        string path = FullPath(job), find = Arg.Required(job.Args, "old_string"), put = Arg.Required(job.Args, "new_string");
        bool all = Arg.Bool(job.Args, "replace_all", false);
        // An empty old_string is rejected because it would match at every position.
        if (find.Length == 0) throw new ToolException("old_string 不能是空的。", "invalid_arguments");
        var plan = EditPlan(path);
        plan.Run = delegate(CancellationToken cancel) {
            int count = 0;
            var result = Save(job, path, true, delegate(string old) {
                // In a CRLF file the line breaks of both strings stand for CRLF.
                if (old.Contains("\r\n")) { find = find.Replace("\r\n", "\n").Replace("\n", "\r\n"); put = put.Replace("\r\n", "\n").Replace("\n", "\r\n"); }
                int first = old.IndexOf(find, StringComparison.Ordinal);
                // Counts non-overlapping matches, so "aa" occurs once in "aaa".
                for (int at = first; at >= 0; at = old.IndexOf(find, at + find.Length, StringComparison.Ordinal)) count++;
                if (count == 0) throw new ToolException("文件里找不到 old_string。", "no_match");
                if (count > 1 && !all) throw new ToolException("old_string 在文件里出现了 " + count + " 次。请给出更多上下文，或使用 replace_all。", "not_unique");
                if (all) return old.Replace(find, put);
                // Only one match remains at this point, so the first match is the one replaced.
                return old.Substring(0, first) + put + old.Substring(first + find.Length);
            });
            result["replacements"] = all ? count : 1;
            return result;
        };
        return plan;
    }

    /// <summary>
    /// Writes what change makes of the old text, under the path's lock and with a checkpoint. An
    /// existing text file keeps its encoding and BOM; a new one is UTF-8 without BOM.
    /// </summary>
    private Dictionary<string, object> Save(Job job, string path, bool mustExist, Func<string, string> change) {
        // The lock covers the read, the checkpoint and the write, so two jobs cannot interleave on
        // the same file.
        lock (PathLocks.For(path)) {
            byte[] before = File.Exists(path) ? ReadAll(path) : null;
            if (before == null && mustExist) throw new ToolException("文件不存在：" + path, "not_found");
            Encoding encoding = new UTF8Encoding(false); bool bom = false;
            string old = before == null ? null : TextCodec.Decode(before, out encoding, out bom);
            if (before != null && old == null) {
                if (mustExist) throw new ToolException("这是二进制文件，不能按文字修改：" + path, "binary_file");
                // A binary file being overwritten loses its detected encoding and is written as
                // UTF-8 without a BOM. Its diff starts from empty text.
                encoding = new UTF8Encoding(false);
            }
            string text = change(old);
            byte[] after = TextCodec.Encode(text, encoding, bom);
            // The old bytes are recorded before the write. A failed write discards the entry, and
            // a successful one completes it with the new bytes.
            Checkpoints.Entry entry = checkpoints.Record(job.Scope, job.Turn, job.Thread, path, before);
            try {
                // Missing parent folders are created, so a write may start a new directory tree.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                Atomic.Write(path, after);
            } catch (Exception) { checkpoints.Discard(entry); throw; }
            checkpoints.Complete(entry, after);
            bool cut;
            var result = Result.Ok();
            result["path"] = path;
            result["created"] = before == null;
            result["encoding"] = TextCodec.Name(encoding, bom);
            // Uses 3 lines of context and stops at 64 KB, setting cut when it does.
            result["diff"] = LineDiff.Unified(path, old ?? "", text, 3, 64 * 1024, out cut);
            if (cut) result["diff_truncated"] = true;
            return result;
        }
    }

    public ActionPlan PlanRewind(Job job) {
        object raw;
        var items = job.Args.TryGetValue("turns", out raw) ? raw as IList : null;
        // turns must be a non-empty array that holds only strings.
        if (items == null || items.Count == 0 || items.Cast<object>().Any(item => !(item is string))) throw new ToolException("turns 应该是轮次 id 的文字数组。", "invalid_arguments");
        List<string> turns = items.Cast<string>().ToList();
        bool force = Arg.Bool(job.Args, "force", false);
        // The single key "edit:rewind" lets one approval cover every rewind. InsideProject stays
        // false, so acceptEdits mode never allows a rewind without asking.
        return new ActionPlan { Class = ToolClass.Edit, Kind = "edit", Exclusive = true, RuleKey = "edit:rewind", Label = "撤销这些轮次的修改：" + string.Join("、", turns),
            Run = delegate(CancellationToken cancel) { return checkpoints.Rewind(job.Scope, turns, force); } };
    }
}
