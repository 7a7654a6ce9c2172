/// <summary>
/// Identity constants used by the plugin attribute and its Harmony id.
/// </summary>
internal static class PluginInfo
{
    public const string PluginGuid = "Valravex.HearthSizes";
    public const string PluginName = "Hearth Sizes";
    public const string PluginVersion = "0.1.0";
}
