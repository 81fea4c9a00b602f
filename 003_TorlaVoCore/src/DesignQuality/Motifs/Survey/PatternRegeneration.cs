using System.Text;

namespace TorlaVo.Core.DesignQuality.Motifs.Survey;

/// <summary>
/// The merged outcome of <see cref="PatternRegeneration.Run"/>.
/// </summary>
public sealed record PatternRegenerationResult(
    VerdictsDocument Verdicts,
    ConventionSet Conventions,
    IReadOnlyList<string> Notices);

/// <summary>
/// Rewrites the human-facing survey products without touching the surveyed
/// projects: merges a file of newly classified Applicable entries into
/// verdicts.json, rebuilds conventions.json from it, and re-renders report.html.
/// </summary>
public static class PatternRegeneration
{
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>
    /// Reads the museum that a corpus survey left in <paramref name="outDirectory"/>.
    /// <see cref="ExamplesJson"/> drives the tree; <see cref="VerdictsJson"/> and, when
    /// present, <see cref="CropsJson"/> and <see cref="NetsJson"/> supply rationales,
    /// crop paths and net names. The merged verdicts are then written first and hashed,
    /// so conventions.json records exactly the verdicts.json on disk.
    /// </summary>
    public static PatternRegenerationResult Run(
        string outDirectory,
        IReadOnlyList<VerdictExportDocument> exports)
    {
        ArgumentException.ThrowIfNullOrEmpty(outDirectory);
        ArgumentNullException.ThrowIfNull(exports);

        string examplesPath = Path.Combine(outDirectory, "examples.json");
        // Check this before anything is written, so a missing examples.json leaves the output
        // files unchanged.
        if (!File.Exists(examplesPath))
        {
            throw new FileNotFoundException(
                "examples.json is missing; run 'torlavo-cli corpus survey' before regenerating verdicts, conventions and the report.",
                examplesPath);
        }

        string examplesText = File.ReadAllText(examplesPath, Utf8NoBom);
        ExamplesDocument examples = ExamplesJson.Parse(examplesText);
        string? verdictsText = ReadOptional(outDirectory, "verdicts.json");
        // Without a verdicts.json, merging starts from an empty document for the examples' motif,
        // so a first regeneration still succeeds.
        VerdictsDocument existing = verdictsText is null
            ? VerdictsDocument.Empty(examples.Motif)
            : VerdictsJson.Parse(verdictsText);
        // Crops and nets are optional; a null document is passed to the report renderer as is.
        string? cropsText = ReadOptional(outDirectory, "crops.json");
        CropsDocument? crops = cropsText is null ? null : CropsJson.Parse(cropsText);
        string? netsText = ReadOptional(outDirectory, "nets.json");
        NetsDocument? nets = netsText is null ? null : NetsJson.Parse(netsText);

        VerdictMergeResult merged = VerdictMerge.Regenerate(examples, existing, exports);
        // Hash this exact string, not a re-serialization, so the hash in conventions.json matches
        // the verdicts.json written just above.
        string mergedText = VerdictsJson.Serialize(merged.Verdicts);
        PatternJson.WriteFile(Path.Combine(outDirectory, "verdicts.json"), mergedText);
        // Conventions are built only from the merged verdicts, after verdicts.json is written, so
        // both files come from the same data.
        ConventionSet conventions = ConventionBuilder.Build(
            examples, merged.Verdicts, PatternJson.Sha256Hex(examplesText), PatternJson.Sha256Hex(mergedText));
        PatternJson.WriteFile(Path.Combine(outDirectory, "conventions.json"), ConventionsJson.Serialize(conventions));
        PatternJson.WriteFile(Path.Combine(outDirectory, "report.html"),
            PatternReport.Render(examples, merged.Verdicts, conventions, crops, nets));
        return new PatternRegenerationResult(merged.Verdicts, conventions, merged.Notices);
    }

    private static string? ReadOptional(string directory, string fileName)
    {
        string path = Path.Combine(directory, fileName);
        return File.Exists(path) ? File.ReadAllText(path, Utf8NoBom) : null;
    }
}
