namespace TorlaVo.Core.Power;

/// <summary>A warning raised while checking a power tree.</summary>
public enum PowerFlagKind
{
    /// <summary>
    /// UnknownLoadCurrent is zero, so an unset flag reports an unknown load current.
    /// </summary>
    UnknownLoadCurrent,
    ConverterOverRated,
    LowHeadroom,
    LdoOverDissipation,
    HighInrush,
    Incomputable
}
