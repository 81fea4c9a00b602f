namespace TorlaVo.Core.Model;

/// <summary>Where a text item's hide flag was written in the source file.</summary>
public enum PcbTextHideSourceKind
{
    /// <summary>
    /// None is zero, so a default value records that no hide flag was written.
    /// </summary>
    None,
    RootAtom,
    RootList,
    EffectsAtom,
    EffectsList,
}
