namespace TorlaVo.Core.Model.Padstack;

/// <summary>
/// Which unconnected copper layers a padstack keeps.
/// </summary>
public enum UnconnectedLayerMode
{
    /// <summary>
    /// Values are explicit, so reordering members leaves stored numbers unchanged.
    /// </summary>
    KeepAll = 0,

    StartEndOnly = 1,

    RemoveAll = 2,

    RemoveExceptStartAndEnd = 3
}
