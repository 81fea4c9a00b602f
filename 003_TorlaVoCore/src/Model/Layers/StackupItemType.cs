namespace TorlaVo.Core.Model.Layers;

/// <summary>
/// Layer-scoped material descriptor kind. New code serializes the KiCad type names directly;
/// enum spelling is not a third serialized vocabulary.
/// </summary>
public enum StackupItemType
{
    /// <summary>
    /// Copper is zero and is the default descriptor kind.
    /// </summary>
    Copper,
    Dielectric,
    SolderMask,
    SolderPaste,
    SilkScreen
}
