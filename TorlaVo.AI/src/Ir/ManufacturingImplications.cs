using System.Globalization;
using TorlaVo.AI.Ir.Synthesis.Packaging;

namespace TorlaVo.AI.Ir;

/// <summary>
/// What the chosen packages ask of manufacturing: per part its family, solderability tier,
/// assembly cost factor and whether it forces microvias; the summed cost factor, whether any part
/// needs microvias, and the hardest tier on the board.
/// </summary>
public sealed record ManufacturingImplications(
    IReadOnlyList<PartImplication> Parts,
    double TotalAssemblyCostFactor,
    bool MicroviasRequired,
    SolderabilityTier HardestTier)
{
    /// <summary>Derives the implications of every package decision that chose a profile, in reference order.</summary>
    public static ManufacturingImplications From(IReadOnlyDictionary<string, PackageDecision> decisions)
    {
        ArgumentNullException.ThrowIfNull(decisions);
        List<PartImplication> parts = decisions
            .Where(pair => pair.Value.Profile is not null)
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new PartImplication(
                pair.Key,
                pair.Value.ChosenSymbolLibId ?? string.Empty,
                pair.Value.Profile!.Family,
                pair.Value.Profile.Tier,
                pair.Value.Profile.AssemblyCostFactor,
                pair.Value.Profile.ForcesMicrovia,
                pair.Value.Rationale,
                pair.Value.OverrideHistory.ToList()))
            .ToList();
        return new ManufacturingImplications(
            parts,
            parts.Sum(part => part.AssemblyCostFactor),
            parts.Any(part => part.ForcesMicrovia),
            parts.Count == 0 ? SolderabilityTier.HandSolderable : parts.Max(part => part.Tier));
    }

    /// <summary>Advisory findings: parts needing microvias and parts beyond standard reflow.</summary>
    public IReadOnlyList<string> ToFindings()
    {
        var findings = new List<string>();
        if (MicroviasRequired)
        {
            findings.Add("Microvias required by " + string.Join(", ",
                Parts.Where(part => part.ForcesMicrovia).Select(part => part.RefDes)) + ".");
        }

        foreach (PartImplication part in Parts.Where(part => part.Tier > SolderabilityTier.ReflowStandard))
        {
            findings.Add(string.Create(CultureInfo.InvariantCulture,
                $"{part.RefDes} ({part.Family}) needs {part.Tier} assembly: {part.Rationale}"));
        }

        return findings;
    }
}

/// <summary>What one part's package asks of manufacturing, with the overrides that led to it.</summary>
public sealed record PartImplication(
    string RefDes,
    string SymbolLibId,
    PackageFamily Family,
    SolderabilityTier Tier,
    double AssemblyCostFactor,
    bool ForcesMicrovia,
    string Rationale,
    IReadOnlyList<PackageOverride> Overrides);
