using TorlaVo.AI.Ir.Layout;

namespace TorlaVo.AI.Ir;

/// <summary>
/// Which text localization and transliteration policies the text postpasses saw at capture:
/// whether each configuration was loaded, available and configured.
/// </summary>
internal sealed record SchematicTextPostprocessSnapshot(
    bool LocalizationPolicyConfigurationLoaded,
    bool TransliterationPolicyConfigurationLoaded,
    bool LocalizationPolicyAvailable,
    bool TransliterationPolicyAvailable,
    bool LocalizationPolicyConfigured,
    bool TransliterationPolicyConfigured)
{
    private const string IdentityPrefix = "schematic-text-postprocess-sha256/v1:";

    /// <summary>Sweeps of the text pass the capture says were switched off (none unless set).</summary>
    internal bool SkipPairRestack { get; init; }
    internal bool SkipLabelSweep { get; init; }
    internal bool SkipPowerSweep { get; init; }
    internal bool SkipDedupSweep { get; init; }
    internal bool SkipConsolidateSweep { get; init; }

    internal string StableIdentity => StableIdentityHash.Create(IdentityPrefix, writer =>
    {
        writer.Add(LocalizationPolicyConfigurationLoaded);
        writer.Add(TransliterationPolicyConfigurationLoaded);
        writer.Add(LocalizationPolicyAvailable);
        writer.Add(TransliterationPolicyAvailable);
        writer.Add(LocalizationPolicyConfigured);
        writer.Add(TransliterationPolicyConfigured);
        writer.Add(SkipPairRestack);
        writer.Add(SkipLabelSweep);
        writer.Add(SkipPowerSweep);
        writer.Add(SkipDedupSweep);
        writer.Add(SkipConsolidateSweep);
    });
}

/// <summary>The versions of the postprocess stages (pipeline, power flags, text, annotation, page fit, serializer).</summary>
internal sealed record SchematicPostprocessPolicySnapshot(
    string PipelinePolicyVersion,
    string PowerPolicyVersion,
    string TextPolicyVersion,
    string AnnotationPolicyVersion,
    string PagePolicyVersion,
    string SerializerPolicyVersion)
{
    private const string IdentityPrefix = "schematic-postprocess-policy-sha256/v1:";

    internal string StableIdentity => StableIdentityHash.Create(IdentityPrefix, writer =>
    {
        writer.Add(PipelinePolicyVersion);
        writer.Add(PowerPolicyVersion);
        writer.Add(TextPolicyVersion);
        writer.Add(AnnotationPolicyVersion);
        writer.Add(PagePolicyVersion);
        writer.Add(SerializerPolicyVersion);
    });
}

/// <summary>One page on a page-selection ladder: a KiCad paper name and its orientation.</summary>
internal sealed record SchematicPageCandidate(string Paper, bool Portrait);

/// <summary>
/// The document fields a generated sheet is written with: project, title block, format and
/// generator, initial paper, fonts, root page number, grid and text height (IU), and the
/// UUID-noise policy finalists are compared under.
/// </summary>
internal sealed record SchematicDocumentSnapshot(
    string ProjectName,
    string? Title,
    string? Date,
    int FormatVersion,
    string Generator,
    string InitialPaper,
    string? Revision,
    string? Company,
    bool EmbeddedFonts,
    string RootSheetPage,
    long GridIu,
    long TextHeightIu,
    string SemanticNoisePolicyVersion)
{
    private const string IdentityPrefix = "schematic-document-sha256/v1:";

    /// <summary>The title and date as written into the sheet (empty when none).</summary>
    internal string EffectiveTitle => Title ?? string.Empty;
    internal string EffectiveDate => Date ?? string.Empty;

    internal string StableIdentity => StableIdentityHash.Create(IdentityPrefix, writer =>
    {
        writer.Add(ProjectName);
        writer.Add(Title);
        writer.Add(Date);
        writer.Add(FormatVersion);
        writer.Add(Generator);
        writer.Add(InitialPaper);
        writer.Add(Revision);
        writer.Add(Company);
        writer.Add(EmbeddedFonts);
        writer.Add(RootSheetPage);
        writer.Add(GridIu);
        writer.Add(TextHeightIu);
        writer.Add(SemanticNoisePolicyVersion);
    });
}

