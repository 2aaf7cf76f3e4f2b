/*
 * Converts file bytes to text with a detected encoding and back again, shrinks images into base64
 * JPEG, and runs PowerShell commands on behalf of a job scope. ShellTool.Plan checks the arguments
 * and returns an ActionPlan. Its Run delegate either runs the command to completion or starts it
 * in the background. Both paths wrap the command in a generated script written to the temp folder.
 * Foreground runs gather output into one bounded buffer and read the final directory back from a
 * side file. Background runs log to a file and are tracked in a lock-guarded list that
 * StopBackground empties.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

// 编码检测：
//   * 带 BOM 的 UTF-8 / UTF-16 按对应编码读取。
//   * 无 BOM 时先按严格 UTF-8 解码，失败再回退到系统 ANSI 代码页。
//   * 含 NUL 字节的二进制：返回 null，由出口工具拒绝操作并报告。
internal static class TextCodec
{
    // 返回 null 表示无法可靠判定编码文本（二进制）。
    // bom 返回文件头是否带字节顺序标记，写回时据此决定是否保留（不当场带出 BOM）。
    public static string Decode(byte[] data, out Encoding encoding, out bool bom)
    {
        // The BOM checks run in order: UTF-8 first, then UTF-16 LE (FF FE), then UTF-16 BE (FE
        // FF). Each encoding is built without a preamble, so Encode adds the header from bom
        // alone.
        bom = false;
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
        {
            bom = true;
            encoding = new UTF8Encoding(false);
            return encoding.GetString(data, 3, data.Length - 3);
        }
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
        {
            bom = true;
            encoding = new UnicodeEncoding(false, false);
            return encoding.GetString(data, 2, data.Length - 2);
        }
        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
        {
            bom = true;
            encoding = new UnicodeEncoding(true, false);
            return encoding.GetString(data, 2, data.Length - 2);
        }
        // Only the first 8000 bytes are scanned for NUL. UTF-16 text without a BOM has NUL bytes
        // next to ASCII characters, so it is treated as binary here.
        int sample = Math.Min(data.Length, 8000);
        for (int i = 0; i < sample; i++)
            if (data[i] == 0) { encoding = null; return null; } // 二进制
        // strict UTF-8 只接受真正合法的多字节 UTF-8，外加兼容 ASCII（常见文本）。
        try
        {
            // Decoding uses a throwing instance, while the encoding handed back for writing does
            // not throw. For example, C3 A9 decodes as é, but a lone E9 throws and falls through
            // to the ANSI path.
            encoding = new UTF8Encoding(false);
            return new UTF8Encoding(false, true).GetString(data);
        }
        catch (DecoderFallbackException)
        {
            encoding = Encoding.Default; // strict 回退：ANSI code page
            return encoding.GetString(data);
        }
    }

    /// <summary>
    /// Mirrors Decode: the payload never carries a preamble of its own, so the header is prepended
    /// only when bom is true.
    /// </summary>
    public static byte[] Encode(string text, Encoding encoding, bool bom)
    {
        byte[] payload = encoding.GetBytes(text);
        if (!bom) return payload;
        byte[] head;
        // Code page 1201 is big-endian UTF-16 and gets FE FF; other UnicodeEncoding instances get
        // FF FE. Any other encoding gets no header even when bom is true.
        if (encoding is UTF8Encoding) head = new byte[] { 0xEF, 0xBB, 0xBF };
        else if (encoding is UnicodeEncoding) head = encoding.CodePage == 1201 ? new byte[] { 0xFE, 0xFF } : new byte[] { 0xFF, 0xFE };
        else head = new byte[0];
        byte[] output = new byte[head.Length + payload.Length];
        Buffer.BlockCopy(head, 0, output, 0, head.Length);
        Buffer.BlockCopy(payload, 0, output, head.Length, payload.Length);
        return output;
    }

    /// <summary>
    /// Gives a short label for reporting. Encodings that are neither UTF-8 nor UTF-16 fall back to
    /// WebName, for example "windows-1252".
    /// </summary>
    public static string Name(Encoding encoding, bool bom)
    {
        if (encoding is UTF8Encoding) return bom ? "utf-8-bom" : "utf-8";
        if (encoding is UnicodeEncoding) return encoding.CodePage == 1201 ? "utf-16be" : "utf-16le";
        return encoding.WebName;
    }

    // 按行拆分并去掉 CRLF 的 \r，保证查询/编辑可读。
    public static System.Collections.Generic.List<string> Lines(string text)
    {
        // Splits on \n only and drops a single trailing empty element. "a\r\nb\r\n" gives [a, b],
        // but "a\n\n" gives [a, ""], and empty text gives an empty list.
        var lines = new System.Collections.Generic.List<string>(text.Split('\n'));
        if (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
        // Only one trailing \r is removed; a lone \r in the middle of a line stays.
        for (int i = 0; i < lines.Count; i++)
            if (lines[i].EndsWith("\r", StringComparison.Ordinal)) lines[i] = lines[i].Substring(0, lines[i].Length - 1);
        return lines;
    }

}

internal static class ImageCodec
{
    // 超过 maxWidth × maxHeight 就等比缩小后再编码成 JPEG。
    public static string Jpeg(System.Drawing.Image source, int maxWidth, int maxHeight, System.Collections.Generic.Dictionary<string, object> result)
    {
        // Capping scale at 1.0 means images are only ever shrunk. For 4000×3000 with a 1600×1600
        // limit, the ratios are 0.4 and 0.533, so scale is 0.4 and the result is 1600×1200.
        double scale = Math.Min(1.0, Math.Min((double)maxWidth / source.Width, (double)maxHeight / source.Height));
        int width = Math.Max(1, (int)Math.Round(source.Width * scale)), height = Math.Max(1, (int)Math.Round(source.Height * scale));
        // The 24-bit format has no alpha, so the canvas is cleared to white first and transparent
        // areas come out white.
        using (var bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
        {
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.Clear(System.Drawing.Color.White);
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(source, 0, 0, width, height);
            }
            // Encodes at quality 80 first and retries once at 55 when the result is over 1,200,000
            // bytes. The second result is returned even if it is still larger.
            var output = Encode(bitmap, 80L);
            if (output.Length > 1200000) output = Encode(bitmap, 55L);
            result["image_type"] = "image/jpeg";
            result["image_width"] = width; result["image_height"] = height;
            return Convert.ToBase64String(output);
        }
    }

    public static byte[] Encode(System.Drawing.Bitmap bitmap, long quality)
    {
        // First throws if no JPEG encoder is registered.
        var codec = System.Linq.Enumerable.First(System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders(), item => item.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
        using (var stream = new MemoryStream())
        using (var parameters = new System.Drawing.Imaging.EncoderParameters(1))
        {
            parameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
            bitmap.Save(stream, codec, parameters);
            return stream.ToArray();
        }
    }
}

internal sealed class ShellTool
{
    /// <summary>
    /// files supplies and stores the working directory for each scope. The background list is
    /// shared between threads and is only touched while holding gate.
    /// </summary>
    private readonly FileTools files;
    private readonly System.Collections.Generic.List<Background> background = new System.Collections.Generic.List<Background>();
    private readonly object gate = new object();
    public ShellTool(FileTools files) { this.files = files; }

    // 系统自带的 Windows PowerShell。脚本文件里写 UTF-8 BOM 让中文正确解析。
    public static string PowerShellPath { get { return Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"); } }

    /// <summary>
    /// Arguments are checked when the plan is built, before anything runs. Blank commands and
    /// commands over 100000 characters are refused. Scope is captured now so the delegate later
    /// runs against this job's scope.
    /// </summary>
    public ActionPlan Plan(Job job)
    {
        string command = Arg.Required(job.Args, "command");
        if (command.Trim().Length == 0) throw new ToolException("命令是空的。", "invalid_arguments");
        if (command.Length > 100000) throw new ToolException("命令太长。请把脚本写进文件后再运行。", "invalid_arguments");
        int timeout = Arg.Int(job.Args, "timeout", 120000, 1000, 600000);
        bool inBackground = Arg.Bool(job.Args, "run_in_background", false);
        string scope = job.Scope;
        // The background branch ignores the cancellation token; only foreground runs react to it.
        return new ActionPlan { Class = ToolClass.Execute, Kind = "bash", Label = command, RuleKey = RuleFor(command), Run = delegate (System.Threading.CancellationToken cancel) { return inBackground ? StartBackground(scope, command) : Run(scope, command, timeout, cancel); } };
    }

    private static string RuleFor(string command)
    {
        // Produces the approval key. For example, "git status" gives "bash:git", while "dir |
        // more" or "Write-Output (1+1)" fall back to "bash:exact:" plus the whole trimmed command.
        string trimmed = command.Trim();
        // 复合命令（pipe / && / ; / `）的首词程序无法代表整条命令，退回精确匹配。
        if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, "[;|`\\n]|&&|\\$\\(|>|<")) return "bash:exact:" + trimmed;
        // 指纹是审批记忆，不是运行时安全边界；这里元字符排除后只需抽出首词。
        var program = System.Text.RegularExpressions.Regex.Match(trimmed, "\\A&?\\s*(?:'([^']+)'|\"([^\"]+)\"|(\\S+))");
        // 首词之后的括号或花括号是 PowerShell 会求值的表达式或脚本块，首词同样代表不了整条命令。
        if (System.Text.RegularExpressions.Regex.IsMatch(trimmed.Substring(program.Length), "[(){}]")) return "bash:exact:" + trimmed;
        // Picks whichever group matched: the single-quoted, double-quoted or bare first word. For
        // example, & 'C:\Tools\my app.exe' -x yields C:\Tools\my app.exe.
        string exe = program.Groups[1].Success ? program.Groups[1].Value : program.Groups[2].Success ? program.Groups[2].Value : program.Groups[3].Value;
        // Slashes are normalized, a trailing backslash is trimmed, the extension is dropped and
        // the name is lowercased, so "C:/Tools/Git.EXE" becomes "git".
        exe = Path.GetFileNameWithoutExtension(exe.Replace('/', '\\').TrimEnd('\\')).ToLowerInvariant();
        return "bash:" + exe;
    }

    /// <summary>
    /// Builds a PowerShell single-quoted literal with embedded quotes doubled, so O'Brien becomes
    /// 'O''Brien' and nothing inside is expanded.
    /// </summary>
    private static string Quote(string value) { return "'" + value.Replace("'", "''") + "'"; }

    // 用户脚本外壳：工具环境准备 + 切换工作目录 + 用户脚本；
    // directoryRecordPath 不为 null 时在 finally 里记录执行后的工作目录，最后按 LASTEXITCODE / $Error 决定退出码。
    private static string Script(string command, string workingDirectory, string directoryRecordPath)
    {
        var builder = new StringBuilder();
        builder.Append("$ProgressPreference = 'SilentlyContinue'\n");
        builder.Append("try { [Console]::OutputEncoding = New-Object System.Text.UTF8Encoding($false) } catch {}\n");
        builder.Append("$OutputEncoding = New-Object System.Text.UTF8Encoding($false)\n");
        // A wide buffer reduces wrapping of formatted output. The failure is ignored for hosts
        // that have no raw UI.
        builder.Append("try { $Host.UI.RawUI.BufferSize = New-Object Management.Automation.Host.Size(4096, 3000) } catch {}\n");
        // If the stored directory can no longer be entered, the script starts in $HOME instead of
        // failing.
        builder.Append("try { Set-Location -LiteralPath ").Append(Quote(workingDirectory)).Append(" -ErrorAction Stop } catch { Set-Location -LiteralPath $HOME }\n");
        // Resetting LASTEXITCODE and noting the current $Error count lets the exit logic below
        // count only what this command caused.
        builder.Append("$global:LASTEXITCODE = 0\n$__netaccessErrors = $Error.Count\n");
        // The user command sits in try so the finally can still record the directory after a
        // terminating error. Its output goes through Out-Default there, dot-sourced so the scope
        // stays the script's, because PowerShell 7 drops formatted output still pending at exit.
        builder.Append("try {\n. {\n").Append(command).Append("\n} | Out-Default\n}\nfinally {\n");
        if (directoryRecordPath != null)
            builder.Append("  try { [System.IO.File]::WriteAllText(").Append(Quote(directoryRecordPath)).Append(", (Get-Location).ProviderPath) } catch {}\n");
        builder.Append("}\n");
        // A nonzero native exit code wins. Otherwise any new $Error entry, even a non-terminating
        // one, gives 1; else 0.
        builder.Append("if ($global:LASTEXITCODE -ne 0 -and $global:LASTEXITCODE -ne $null) { exit $global:LASTEXITCODE }\n");
        builder.Append("if ($Error.Count -gt $__netaccessErrors) { exit 1 }\nexit 0\n");
        return builder.ToString();
    }

    private static ProcessStartInfo StartInfo(string scriptPath, string workingDirectory)
    {
        // -ExecutionPolicy Bypass lets the unsigned temp script run, and the path is double-quoted
        // so spaces in the temp path survive.
        var info = new ProcessStartInfo(PowerShellPath, "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + scriptPath + "\"")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false),
            WorkingDirectory = Directory.Exists(workingDirectory) ? workingDirectory : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        };
        info.EnvironmentVariables["NETACCESS_HELPER"] = "1";
        return info;
    }

    private sealed class Background { public Process Process; public string Log; public string Script; }

    private object Run(string scope, string command, int timeout, System.Threading.CancellationToken cancel)
    {
        string workingDirectory = files.WorkingDirectory(scope);
        string script = Path.Combine(Path.GetTempPath(), "netaccess-" + Guid.NewGuid().ToString("N") + ".ps1");
        string record = script + ".cwd";
        File.WriteAllText(script, Script(command, workingDirectory, record), new UTF8Encoding(true));

        // stdout and stderr are merged into one buffer in arrival order.
        var output = new BoundedText(30000);
        var done = new System.Threading.ManualResetEventSlim();
        var stderrDone = new System.Threading.ManualResetEventSlim();
        bool timedOut = false, cancelled = false;
        int exitCode = -1;
        var clock = Stopwatch.StartNew();
        // The script and the .cwd record are deleted in the finally, whether the run finishes,
        // times out, is cancelled or throws.
        try
        {
            using (var process = new Process { StartInfo = StartInfo(script, workingDirectory) })
            {
                // A null Data marks the end of that stream, which releases the matching wait
                // below.
                process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data == null) done.Set(); else output.AppendLine(e.Data); };
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { if (e.Data == null) stderrDone.Set(); else output.AppendLine(e.Data); };
                process.Start();
                // Closing stdin gives commands that read input end-of-input instead of leaving
                // them waiting.
                process.StandardInput.Close();
                process.BeginOutputReadLine(); process.BeginErrorReadLine();
                // Polls every 100 ms and checks cancellation before the timeout. Either one kills
                // the whole process tree and leaves the loop.
                while (!process.WaitForExit(100))
                {
                    if (cancel.IsCancellationRequested) { cancelled = true; Native.KillTree(process.Id); break; }
                    if (clock.ElapsedMilliseconds > timeout) { timedOut = true; Native.KillTree(process.Id); break; }
                }
                // The waits are bounded, so late output cannot hang the call. A process that still
                // has not exited leaves exitCode at -1.
                process.WaitForExit(3000); done.Wait(2000); stderrDone.Wait(500);
                if (process.HasExited) exitCode = process.ExitCode;
            }
            string actualDirectory = null;
            // A missing or unreadable record leaves actualDirectory null before it is passed to
            // SetWorkingDirectory.
            try { if (File.Exists(record)) actualDirectory = File.ReadAllText(record).Trim(); } catch (Exception) { }
            // The directory is stored even when the run was cancelled, because this happens before
            // the throw.
            files.SetWorkingDirectory(scope, actualDirectory);
            if (cancelled) throw new OperationCanceledException();
            var result = Result.Ok();
            result["exit_code"] = exitCode;
            result["output"] = output.ToString();
            if (output.Truncated) result["output_truncated"] = true;
            // A timeout is reported as a result field, not an error. For example, 120000 ms shows
            // as 120 seconds.
            if (timedOut) result["timed_out"] = "命令超过 " + (timeout / 1000) + " 秒，已经结束。长时间运行的程序请用 run_in_background=true。";
            result["duration_ms"] = clock.ElapsedMilliseconds;
            result["cwd"] = files.WorkingDirectory(scope);
            return result;
        }
        finally { TryDelete(script); TryDelete(record); }
    }

    // 后台命令：把输出写进日志文件（上限 20 MB），立即返回进程号和日志路径。
    private object StartBackground(string scope, string command)
    {
        // Entries that have exited, or can no longer be queried, are pruned first, so the limit of
        // 8 counts only live processes.
        lock (gate)
        {
            background.RemoveAll(delegate(Background item) { try { return item.Process.HasExited; } catch (Exception) { return true; } });
            if (background.Count >= 8) throw new ToolException("已经有 8 个后台命令在运行。请先结束不需要的（Stop-Process -Id <pid>）。", "too_many_background");
        }
        string workingDirectory = files.WorkingDirectory(scope);
        string logDir = Path.Combine(Program.DataDirectory, "logs");
        Directory.CreateDirectory(logDir);
        // The id combines local time with six hex characters and names both the log and the
        // script.
        string id = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        string log = Path.Combine(logDir, "background-" + id + ".log");
        string script = Path.Combine(Path.GetTempPath(), "netaccess-bg-" + id + ".ps1");
        // A null record path means background runs never update the scope's directory; the
        // returned cwd is the starting one.
        File.WriteAllText(script, Script(command, workingDirectory, null), new UTF8Encoding(true));

        // The sharing flags allow reading the log while it is being written, and AutoFlush makes
        // each line visible at once.
        StreamWriter writer = new StreamWriter(new FileStream(log, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete), new UTF8Encoding(false)) { AutoFlush = true };
        long written = 0;
        DataReceivedEventHandler collect = delegate(object sender, DataReceivedEventArgs e)
        {
            if (e.Data == null) return;
            // stdout and stderr events can arrive on different threads, so writes share this lock.
            // written counts characters plus the newline, not bytes, and is checked before each
            // write, so the last line can pass the cap.
            lock (writer)
            {
                if (written > 20971520) return; // 日志上限 20 MB
                written += e.Data.Length + 1;
                try { writer.WriteLine(e.Data); } catch (Exception) { }
            }
        };
        var process = new Process { StartInfo = StartInfo(script, workingDirectory), EnableRaisingEvents = true };
        process.OutputDataReceived += collect; process.ErrorDataReceived += collect;
        process.Exited += delegate(object sender, EventArgs e)
        {
            // The handler moves to the thread pool and waits 1500 ms before closing. Lines
            // arriving after Dispose are swallowed by the try in collect.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                System.Threading.Thread.Sleep(1500); // 让 OutputDataReceived 把异步输出刷完
                lock (writer)
                {
                    try { writer.WriteLine("[NetAccess] 后台命令已结束，退出码 " + process.ExitCode); } catch (Exception) { }
                    try { writer.Dispose(); } catch (Exception) { }
                }
                // The background script is deleted only here, once the process has exited.
                TryDelete(script);
            });
        };
        process.Start();
        process.StandardInput.Close();
        process.BeginOutputReadLine(); process.BeginErrorReadLine();
        lock (gate) { background.Add(new Background { Process = process, Log = log, Script = script }); }
        var result = Result.Ok();
        result["background"] = true;
        result["pid"] = process.Id;
        result["log_file"] = log;
        result["cwd"] = workingDirectory;
        result["note"] = "命令在后台运行。用 windows_read 读取 log_file 查看输出；结束它可运行 Stop-Process -Id " + process.Id + "（或 taskkill /PID " + process.Id + " /T /F）。";
        return result;
    }

    /// <summary>
    /// Takes a snapshot and clears the list under the lock, then kills each process tree outside
    /// it. A failure on one item does not stop the rest.
    /// </summary>
    public void StopBackground()
    {
        Background[] active;
        lock (gate) { active = background.ToArray(); background.Clear(); }
        foreach (Background item in active) { try { if (!item.Process.HasExited) Native.KillTree(item.Process.Id); } catch (Exception) { } }
    }

    /// <summary>
    /// Missing files and delete errors are both ignored, so cleanup never throws.
    /// </summary>
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { } }
}
