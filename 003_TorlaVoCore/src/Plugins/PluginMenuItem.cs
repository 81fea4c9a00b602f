namespace TorlaVo.Core.Plugins;

/// <summary>
/// An entry a plugin adds to the menu; its Header is handed back to ExecuteMenuItem when chosen.
/// </summary>
public sealed record PluginMenuItem(string Header);
