namespace TorlaVo.AI.Ir.Synthesis.Packaging;

/// <summary>The catalog's rules for one package family: its solderability tier, nominal land
/// area, minimum pitch, relative assembly cost, and whether its lands force microvias.</summary>
public sealed record PackageProfile(
    PackageFamily Family,
    SolderabilityTier Tier,
    double NominalAreaMm2,
    double MinPitchMm,
    double AssemblyCostFactor,
    bool ForcesMicrovia);

/// <summary>One package variant of a part: its symbol, the footprint it names, and the profile
/// classified from them.</summary>
public sealed record PackageCandidate(string SymbolLibId, string FootprintLibId, PackageProfile Profile);

/// <summary>A re-pick recorded on a decision: at which stage, under which condition, from which
/// symbol to which, and why.</summary>
public sealed record PackageOverride(
    string Stage, string Condition, string? FromSymbolLibId, string ToSymbolLibId, string Rationale);

/// <summary>What was measured from a footprint's lands: how many, the smallest centre-to-centre
/// pitch (0 with fewer than two) and the lands' envelope area.</summary>
public sealed record FootprintGeometry(int LandCount, double MinPitchMm, double AreaMm2);

/// <summary>
/// The packaging constraint one stage decides under: the ordering preference, and optional caps
/// (land area, family set, hardest solderability tier, smallest pitch) plus whether a family that
/// forces microvias is allowed. A null cap does not restrict.
/// </summary>
public sealed record PackageConstraint(
    PackagePreference Preference,
    double? MaxAreaMm2,
    IReadOnlySet<PackageFamily>? AllowedFamilies,
    SolderabilityTier? MaxTier,
    double? MinPitchMm,
    bool AllowMicrovia)
{
    /// <summary>Solderability first, nothing capped.</summary>
    public static PackageConstraint Default { get; } = new(PackagePreference.SolderabilityFirst, null, null, null, null, true);

    /// <summary>Whether a package with this profile meets every cap that is set.</summary>
    public bool Admits(PackageProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Negated so a NaN area is refused under a cap, like the override policy's test.
        if (MaxAreaMm2 is { } area && !(profile.NominalAreaMm2 <= area)) return false;
        if (AllowedFamilies is { } families && !families.Contains(profile.Family)) return false;
        if (MaxTier is { } tier && profile.Tier > tier) return false;
        if (MinPitchMm is { } pitch && profile.MinPitchMm < pitch) return false;
        return AllowMicrovia || !profile.ForcesMicrovia;
    }
}
