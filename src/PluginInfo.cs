/// <summary>
/// Plain data record describing a plugin and whether it is enabled.
/// </summary>
internal sealed class PluginInfo {
    public string Id, Market, Name, Version, Installed, Directory;
    public bool IsEnabled;
}
