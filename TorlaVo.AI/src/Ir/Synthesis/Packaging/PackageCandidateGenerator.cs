namespace TorlaVo.AI.Ir.Synthesis.Packaging;

/// <summary>
/// The package family of a candidate footprint.
/// </summary>
public enum PackageFamily
{
    /// <summary>
    /// Unknown marks a footprint whose family could not be classified, rather than defaulting it to
    /// a guessed family.
    /// </summary>
    Unknown,
    Tht,
    Soic,
    Sop,
    Sot,
    Sc70,
    Dfn,
    Qfn,
    Bga,
    ChipLarge,
    ChipSmall
}

/// <summary>Which ordering candidate packages follow: solderability first (the default) or
/// size first.</summary>
public enum PackagePreference
{
    /// <summary>
    /// SolderabilityFirst is listed first, so it is the value of default(PackagePreference).
    /// </summary>
    SolderabilityFirst,
    SizeFirst
}
