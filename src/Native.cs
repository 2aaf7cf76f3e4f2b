using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Windows calls. Where user32 or kernel32 is missing (Mono), each wrapper does nothing and
/// returns a neutral value, so the tray's folder picker still opens.
/// </summary>
internal static class Native {
    public delegate bool EnumWindowsProc(IntPtr window, IntPtr state);

    [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")] private static extern bool SetProcessDPIAwareNative();
    [DllImport("user32.dll", EntryPoint = "EnumThreadWindows")] private static extern bool EnumThreadWindowsNative(uint thread, EnumWindowsProc callback, IntPtr state);
    [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)] private static extern int GetClassNameNative(IntPtr window, StringBuilder name, int capacity);
    [DllImport("user32.dll", EntryPoint = "PostMessage")] private static extern bool PostMessageNative(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")] private static extern bool SetWindowPosNative(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")] private static extern bool SetForegroundWindowNative(IntPtr window);

    public static void EnableDpiAwareness() { try { SetProcessDPIAwareNative(); } catch (Exception) { } }
    public static bool EnumThreadWindows(uint thread, EnumWindowsProc callback, IntPtr state) { try { return EnumThreadWindowsNative(thread, callback, state); } catch (Exception) { return false; } }
    public static int GetClassName(IntPtr window, StringBuilder name, int capacity) { try { return GetClassNameNative(window, name, capacity); } catch (Exception) { return 0; } }
    public static bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam) { try { return PostMessageNative(window, message, wParam, lParam); } catch (Exception) { return false; } }
    public static bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags) { try { return SetWindowPosNative(window, after, x, y, width, height, flags); } catch (Exception) { return false; } }
    public static bool SetForegroundWindow(IntPtr window) { try { return SetForegroundWindowNative(window); } catch (Exception) { return false; } }

    /// <summary>
    /// On .NET Framework the AppDomain's thread id is the OS thread id that EnumThreadWindows takes.
    /// </summary>
#pragma warning disable 618
    public static uint GetCurrentThreadId() { return (uint)AppDomain.GetCurrentThreadId(); }
#pragma warning restore 618

    /// <summary>
    /// Ends the process and all its descendants: taskkill on Windows; elsewhere the descendants
    /// found through /proc, then the process.
    /// </summary>
    public static void KillTree(int pid) {
        if (Path.DirectorySeparatorChar == '\\') {
            try {
                using (Process taskkill = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "taskkill.exe"), "/PID " + pid + " /T /F") { UseShellExecute = false, CreateNoWindow = true })) taskkill.WaitForExit(10000);
            } catch (Exception) { }
            return;
        }
        var children = new Dictionary<int, List<int>>();
        foreach (string folder in Directory.GetDirectories("/proc")) {
            int id;
            if (!int.TryParse(Path.GetFileName(folder), out id)) continue;
            try {
                // The parent id is the second field after the command name, which ends at the last ')'.
                string stat = File.ReadAllText(Path.Combine(folder, "stat"));
                int parent = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
                if (!children.ContainsKey(parent)) children[parent] = new List<int>();
                children[parent].Add(id);
            } catch (Exception) { }
        }
        var tree = new List<int> { pid };
        for (int i = 0; i < tree.Count; i++) { List<int> below; if (children.TryGetValue(tree[i], out below)) tree.AddRange(below); }
        tree.Reverse();
        foreach (int id in tree) { try { using (Process process = Process.GetProcessById(id)) process.Kill(); } catch (Exception) { } }
    }
}
