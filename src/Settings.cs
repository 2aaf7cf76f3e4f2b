using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// The tray's choices, saved as JSON at path on every change. A null path keeps them in memory.
/// </summary>
internal sealed class Settings {
    private readonly string path;
    private readonly object gate = new object();
    private string projectFolder;
    private LocalCap cap = LocalCap.Follow;

    private Settings(string path) { this.path = path; }

    /// <summary>
    /// A missing or broken file gives no folder and LocalCap.Follow.
    /// </summary>
    public static Settings Load(string path) {
        var settings = new Settings(path);
        var document = path == null ? null : Json.ReadFile(path);
        settings.projectFolder = Json.Str(document, "project_folder");
        LocalCap cap;
        if (Enum.TryParse(Json.Str(document, "cap") ?? "", out cap) && Enum.IsDefined(typeof(LocalCap), cap)) settings.cap = cap;
        return settings;
    }

    public string ProjectFolder {
        get { lock (gate) return projectFolder; }
        set { lock (gate) { projectFolder = value; Save(); } }
    }

    public string ProjectName {
        get { string folder = ProjectFolder; return folder == null ? null : Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)); }
    }

    public LocalCap Cap {
        get { lock (gate) return cap; }
        set { lock (gate) { cap = value; Save(); } }
    }

    private void Save() {
        if (path == null) return;
        try { Json.WriteFile(path, new Dictionary<string, object> { { "project_folder", projectFolder }, { "cap", cap.ToString() } }); }
        catch (Exception) { }
    }
}
