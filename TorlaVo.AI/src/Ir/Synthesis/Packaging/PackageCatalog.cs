using System.Collections.Generic;

namespace TorlaVo.AI.Ir.Synthesis.Packaging;

/// <summary>
/// The compiled package-family catalog — family → solderability tier and the nominal rules
/// the synthesizer realizes as code, read without the model.
/// </summary>
public static class PackageCatalog
{
    /// <summary>The catalog's rules for a family.</summary>
    public static PackageProfile ProfileFor(PackageFamily family) => Profiles[family];

    /// <summary>
    /// Assigns a package from the footprint id (best) or the symbol name (fallback the IR can
    /// always offer), with the measured geometry as the tier's evidence.
    /// </summary>
    public static PackageProfile Classify(string symbolName, string footprintLibId, FootprintGeometry geometry = null)
    {
        // Footprint keywords win over the symbol suffix; Unknown keeps ProfileFor from missing a
        // key.
        PackageFamily family = ClassifyByFootprintKeyword(footprintLibId) ?? ClassifyBySymbolSuffix(symbolName) ?? PackageFamily.Unknown;
        PackageProfile profile = ProfileFor(family);
        // Without geometry the catalog's nominal pitch, area and microvia rule stand unchanged.
        if (geometry == null) return profile;

        // Fine pitch is what makes a part reflow-only and a land microvia anchored — measured, not inferred
        // from a keyword the way the family itself is.
        bool forcesMicrovia = geometry.MinPitchMm <= 0.5 || family is PackageFamily.Dfn or PackageFamily.Qfn or PackageFamily.Bga;
        return profile with { MinPitchMm = geometry.MinPitchMm, NominalAreaMm2 = geometry.AreaMm2, ForcesMicrovia = forcesMicrovia };
    }

    // ----------------------------------------------------------------- Mappings

    private static PackageFamily? ClassifyByFootprintKeyword(string footprintLibId)
    {
        if (string.IsNullOrEmpty(footprintLibId)) return null;

        // The footprint's own name carries the package most of the time: "Package_SO:SOIC-8_3.9x4.9mm_P1.27mm".
        int colon = footprintLibId.LastIndexOf(':');
        // Only the part after the last colon is searched, so a library name such as "Package_SO"
        // cannot match a keyword.
        string name = colon >= 0 ? footprintLibId.Substring(colon + 1) : footprintLibId;

        // The first matching rule wins, so the order of FootprintKeywordRules decides between
        // overlapping keywords.
        foreach ((string[] keywords, PackageFamily family) in FootprintKeywordRules)
            foreach (string keyword in keywords)
                if (name.Contains(keyword, System.StringComparison.OrdinalIgnoreCase)) return family;
        return null;
    }

    private static PackageFamily? ClassifyBySymbolSuffix(string symbolName)
    {
        // Takes the text after the last underscore, so "LM358_SOIC" yields "SOIC"; a name with no
        // underscore or a trailing one gives no family.
        int us = symbolName.LastIndexOf('_');
        if (us < 0 || us == symbolName.Length - 1) return null;

        string suffix = symbolName.Substring(us + 1);
        // Matching ignores case, so "soic" and "SOIC" give the same family.
        return SymbolSuffixRules.TryGetValue(suffix, out PackageFamily family) ? family : (PackageFamily?)null;
    }

    /// <summary>
    /// Every PackageFamily used by Classify needs an entry, or ProfileFor throws
    /// KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<PackageFamily, PackageProfile> Profiles = new()
    {
        [PackageFamily.Tht]        = new(PackageFamily.Tht, SolderabilityTier.HandSolderable, 50, 2.54, 1.00, false),
        [PackageFamily.ChipLarge]  = new(PackageFamily.ChipLarge, SolderabilityTier.HandSolderable, 3.0, 1.0, 1.0, false),
        [PackageFamily.Soic]       = new(PackageFamily.Soic, SolderabilityTier.HandSolderable, 30, 1.27, 1.0, false),
        [PackageFamily.Sot]        = new(PackageFamily.Sot, SolderabilityTier.HandSolderable, 8, 0.95, 1.05, false),
        [PackageFamily.Sop]        = new(PackageFamily.Sop, SolderabilityTier.ReflowStandard, 15, 0.65, 1.15, false),
        [PackageFamily.Sc70]       = new(PackageFamily.Sc70, SolderabilityTier.ReflowStandard, 4, 0.65, 1.2, false),
        [PackageFamily.ChipSmall]  = new(PackageFamily.ChipSmall, SolderabilityTier.ReflowStandard, 0.6, 0.5, 1.3, false),
        [PackageFamily.Dfn]        = new(PackageFamily.Dfn, SolderabilityTier.ReflowFinePitch, 9, 0.5, 1.5, true),
        [PackageFamily.Qfn]        = new(PackageFamily.Qfn, SolderabilityTier.ReflowFinePitch, 16, 0.5, 1.6, true),
        [PackageFamily.Bga]        = new(PackageFamily.Bga, SolderabilityTier.Bga, 36, 0.5, 2.2, true),
        [PackageFamily.Unknown]    = new(PackageFamily.Unknown, SolderabilityTier.HandSolderable, 30, 1.27, 1.0, false),
    };

    /// <summary>Footprint-name keywords, most specific first — the order matters.</summary>
    private static readonly (string[] Keywords, PackageFamily Family)[] FootprintKeywordRules =
    {
        (new[] { "bga" }, PackageFamily.Bga),
        (new[] { "qfn" }, PackageFamily.Qfn),
        (new[] { "dfn" }, PackageFamily.Dfn),
        (new[] { "sc-70", "sc70" }, PackageFamily.Sc70),
        (new[] { "sot" }, PackageFamily.Sot),
        (new[] { "msop", "ssop", "tssop" }, PackageFamily.Sop),
        (new[] { "soic", "so-8", "sop" }, PackageFamily.Soic),
        (new[] { "0402", "0201" }, PackageFamily.ChipSmall),
        (new[] { "0805", "0603" }, PackageFamily.ChipLarge),
        (new[] { "tht", "to-", "dip", "pin" }, PackageFamily.Tht),
    };

    /// <summary>The fallback the IR may offer when no footprint is resolved —
    /// the symbol's own name already carries the package.</summary>
    private static readonly Dictionary<string, PackageFamily> SymbolSuffixRules = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["DFN"] = PackageFamily.Dfn, ["MSOP"] = PackageFamily.Sop, ["SSOP"] = PackageFamily.Sop, ["TSSOP"] = PackageFamily.Sop,
        ["QFN"] = PackageFamily.Qfn, ["BGA"] = PackageFamily.Bga, ["SOIC"] = PackageFamily.Soic, ["SO"] = PackageFamily.Soic, ["SOT"] = PackageFamily.Sot,
    };
}
