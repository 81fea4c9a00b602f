using System.Collections.Generic;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Model;

namespace TorlaVo.Core.Plugins;

/// <summary>An extension that acts on the open board and may offer menu entries.</summary>
public interface ITorlaVoPlugin
{
    string Name { get; }

    string Description { get; }

    string Version { get; }

    void Execute(Board board, EditHistory history);

    IEnumerable<PluginMenuItem> GetMenuItems();

    /// <summary>
    /// The header string selects which of the entries returned by GetMenuItems was chosen.
    /// </summary>
    void ExecuteMenuItem(string menuItemHeader, Board board, EditHistory history);
}
