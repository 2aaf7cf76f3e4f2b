/*
 * Builds a unified diff between two texts. Lines are mapped to integer ids, and Script keeps the
 * common prefix and suffix as unchanged lines and runs Myers only on the middle. When that search
 * runs too long, it falls back to deleting then adding the whole middle. Unified groups the
 * resulting script into hunks with context and stops at a byte budget, reporting truncation
 * through an out flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

// 行级差异：用 Myers 求最短编辑脚本，
// 比逐行比较更能应对在文件中间插入一段的情况。
internal static class LineDiff {
    /// <summary>
    /// Beyond this many edits, or after 3 seconds, Myers gives up and Script replaces the middle
    /// wholesale.
    /// </summary>
    private const int MaxEdits = 2000;
    /// <summary>
    /// Old and New index the old and new line lists; a '+' op only sets New and a '-' op only sets
    /// Old.
    /// </summary>
    private struct Op { public char Kind; public int Old; public int New; }  // ' ' 相同，'-' 删除，'+' 新增

    private static List<string> Split(string text) {
        return TextCodec.Lines(text ?? "");
    }

    /// <summary>
    /// context is the number of unchanged lines kept around each change, and maxBytes caps the
    /// UTF-8 size of the whole result, headers included.
    /// </summary>
    public static string Unified(string path, string oldText, string newText, int context, int maxBytes, out bool truncated) {
        truncated = false;
        List<string> a = Split(oldText), b = Split(newText);
        List<Op> script = Script(a, b);
        // 没有任何改动时返回空串。
        if (!script.Any(op => op.Kind != ' ')) return "";

        StringBuilder output = new StringBuilder();
        output.Append("--- a/").Append(path).Append('\n');
        output.Append("+++ b/").Append(path).Append('\n');

        // 按变更把脚本切成若干改动块，相邻的改动块在上下文里重叠时合并成一块。
        List<int> changeAt = new List<int>();
        for (int i = 0; i < script.Count; i++) if (script[i].Kind != ' ') changeAt.Add(i);
        int c = 0;
        while (c < changeAt.Count) {
            int end = changeAt[c], last = end;
            while (c + 1 < changeAt.Count && changeAt[c + 1] - last <= 2 * context + 1) last = changeAt[++c];
            c++;
            int from = Math.Max(0, end - context), to = Math.Min(script.Count - 1, last + context);
            int oldStart = 0, newStart = 0;
            // '+' ops consume no old line and '-' ops no new line, so counting the others gives
            // zero-based line offsets in each file.
            for (int i = 0; i < from; i++) { if (script[i].Kind != '+') oldStart++; if (script[i].Kind != '-') newStart++; }
            int oldCount = 0, newCount = 0;
            for (int i = from; i <= to; i++) { if (script[i].Kind != '+') oldCount++; if (script[i].Kind != '-') newCount++; }
            StringBuilder block = new StringBuilder();
            block.Append("@@ -").Append(Range(oldStart, oldCount)).Append(" +").Append(Range(newStart, newCount)).Append(" @@\n");
            for (int i = from; i <= to; i++) {
                Op op = script[i];
                // Insertions print the new line; deletions and context print the old one.
                block.Append(op.Kind).Append(op.Kind == '+' ? b[op.New] : a[op.Old]).Append('\n');
            }
            // 累计超过上限就在这里停下，保证返回的差异整体不超过调用方要求的大小。
            if (Encoding.UTF8.GetByteCount(output.ToString()) + Encoding.UTF8.GetByteCount(block.ToString()) > maxBytes) {
                truncated = true;
                // 只保留还能完整放下的行，在行边界上停下，避免返回的差异包含不完整的一行。
                string[] lines = block.ToString().Split('\n');
                int used = Encoding.UTF8.GetByteCount(output.ToString());
                foreach (string line in lines) {
                    int cost = Encoding.UTF8.GetByteCount(line) + 1;
                    // The empty piece after the block's last newline also ends the loop.
                    if (line.Length == 0 || used + cost > maxBytes) break;
                    output.Append(line).Append('\n');
                    used += cost;
                }
                // No later hunk is tried once one has been cut.
                break;
            }
            output.Append(block);
        }
        return output.ToString();
    }

    /// <summary>
    /// before is the zero-based count of lines ahead of the hunk. Before 4 with count 3 gives 5,3;
    /// count 1 gives 5; an insertion at the top of the file gives 0,0.
    /// </summary>
    private static string Range(int before, int count) {
        if (count == 0) return before + ",0";          // 空范围写成它前一行的行号
        if (count == 1) return (before + 1).ToString();  // 单行只写起始行
        return (before + 1) + "," + count;
    }

    // 求最短编辑脚本。复用前后缀相同的行是关键优化：既让 Myers 的复杂度只取决于真正
    // 不同的部分，也保证在文件中间插入一段时，能明确地认为“前面和后面都没改”。
    private static List<Op> Script(List<string> a, List<string> b) {
        // 把每行映射成整数再比较，Myers 内部不再做字符串匹配。
        Dictionary<string, int> ids = new Dictionary<string, int>(StringComparer.Ordinal);
        // One dictionary serves both texts, so equal lines in a and b get the same id, handed out
        // in order of first appearance.
        Func<string, int> id = line => { int value; if (!ids.TryGetValue(line, out value)) ids[line] = value = ids.Count; return value; };
        int[] x = a.Select(id).ToArray();
        int[] y = b.Select(id).ToArray();
        int prefix = 0;
        while (prefix < x.Length && prefix < y.Length && x[prefix] == y[prefix]) prefix++;
        int suffix = 0;
        while (suffix < x.Length - prefix && suffix < y.Length - prefix && x[x.Length - 1 - suffix] == y[y.Length - 1 - suffix]) suffix++;

        List<Op> script = new List<Op>();
        for (int i = 0; i < prefix; i++) script.Add(new Op { Kind = ' ', Old = i, New = i });
        List<Op> inner = Myers(x, prefix, x.Length - suffix, y, prefix, y.Length - suffix);
        // null means Myers hit its edit or time limit.
        if (inner == null) {
            // 中间差异过大时退化成整段替换；放弃寻找最短脚本，保证处理时间有上限。
            inner = new List<Op>();
            for (int i = prefix; i < x.Length - suffix; i++) inner.Add(new Op { Kind = '-', Old = i });
            for (int i = prefix; i < y.Length - suffix; i++) inner.Add(new Op { Kind = '+', New = i });
        }
        script.AddRange(inner);
        for (int i = 0; i < suffix; i++) script.Add(new Op { Kind = ' ', Old = x.Length - suffix + i, New = y.Length - suffix + i });
        return script;
    }

    /// <summary>
    /// Works on a[aStart..aEnd) against b[bStart..bEnd), with x and y relative to those starts.
    /// v[offset+k] holds the furthest x reached on diagonal k = x - y, and offset = max+1 keeps k-1
    /// and k+1 in range. The frontier for diagonals -d..d is copied before each round d, so
    /// backtracking can repeat that round's choice.
    /// </summary>
    private static List<Op> Myers(int[] a, int aStart, int aEnd, int[] b, int bStart, int bEnd) {
        int n = aEnd - aStart, m = bEnd - bStart;
        List<Op> empty = new List<Op>();
        if (n == 0 && m == 0) return empty;
        int max = n + m, offset = max + 1;
        int[] v = new int[2 * max + 3];
        List<int[]> frontiers = new List<int[]>();
        Stopwatch limit = Stopwatch.StartNew();
        int reached = -1;
        for (int d = 0; d <= max; d++) {
            if (d > MaxEdits || limit.ElapsedMilliseconds > 3000) return null;
            int[] snapshot = new int[2 * d + 1];
            Array.Copy(v, offset - d, snapshot, 0, 2 * d + 1);
            frontiers.Add(snapshot);
            for (int k = -d; k <= d; k += 2) {
                // Step down from diagonal k+1, an insertion, at the lower edge or when that
                // neighbour reached further; otherwise step right from k-1, a deletion; then
                // follow matching lines along the diagonal.
                int x = (k == -d || (k != d && v[offset + k - 1] < v[offset + k + 1])) ? v[offset + k + 1] : v[offset + k - 1] + 1;
                int y = x - k;
                while (x < n && y < m && a[aStart + x] == b[bStart + y]) { x++; y++; }
                v[offset + k] = x;
                if (x >= n && y >= m) { reached = d; break; }
            }
            if (reached >= 0) break;
        }
        // 回溯：从终点沿每一步的算法选择往回走，还原出具体的编辑脚本。
        int ox = n, oy = m;
        List<Op> reversed = new List<Op>();
        for (int d = reached; d > 0; d--) {
            int[] snapshot = frontiers[d];
            Func<int, int> value = index => snapshot[index + d];
            int k = ox - oy;
            // Repeats the forward rule on the saved frontier to find which diagonal this step came
            // from.
            int previousK = (k == -d || (k != d && value(k - 1) < value(k + 1))) ? k + 1 : k - 1;
            int previousX = value(previousK), previousY = previousX - previousK;
            // 先退回之前那个 d 条编辑脚本走到的位置，沿途每一步都是相同行。
            while (ox > previousX && oy > previousY) {
                ox--; oy--;
                reversed.Add(new Op { Kind = ' ', Old = aStart + ox, New = bStart + oy });
            }
            // Reaching previousX means the step was vertical, an insertion from b; otherwise it
            // was a deletion from a.
            if (ox == previousX) { oy--; reversed.Add(new Op { Kind = '+', New = bStart + oy }); }
            else { ox--; reversed.Add(new Op { Kind = '-', Old = aStart + ox }); }
            ox = previousX; oy = previousY;
        }
        // What is left after d reaches 0 is the leading run of matching lines.
        while (ox > 0 && oy > 0) {
            ox--; oy--;
            reversed.Add(new Op { Kind = ' ', Old = aStart + ox, New = bStart + oy });
        }
        reversed.Reverse();
        // 每个改动块内部约定为“先删再增”，这样行分组稳定、看起来也符合阅读习惯。
        List<Op> ordered = new List<Op>();
        // Within each run of changes, deletions are moved ahead of insertions, each kind keeping
        // its own order.
        for (int i = 0; i < reversed.Count; ) {
            if (reversed[i].Kind == ' ') { ordered.Add(reversed[i]); i++; continue; }
            int end = i;
            while (end < reversed.Count && reversed[end].Kind != ' ') end++;
            for (int j = i; j < end; j++) if (reversed[j].Kind == '-') ordered.Add(reversed[j]);
            for (int j = i; j < end; j++) if (reversed[j].Kind == '+') ordered.Add(reversed[j]);
            i = end;
        }
        return ordered;
    }
}
