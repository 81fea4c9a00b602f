/*
 * Defines the records an assembly export fixture passes around (policy, footprint observations,
 * output descriptors, manifest, bundle, build and evaluation results) and the projection that
 * replays a source board under a policy. AssemblyExportFixtureProjection.TryCreate checks the
 * profile and requires the board bytes to be strict UTF-8 without a byte-order mark. Those bytes
 * must also parse without recovery and serialize back to the identical text. It then resolves the
 * variant, checks footprint identities and observes every footprint into a census sorted by
 * reference. Each refusal becomes one source issue instead of an escaping exception.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Export;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;

namespace TorlaVo.AI.Ir.Production;

/// <summary>
/// The explicit assembly export policy: profile identity, the variant to export (null takes the
/// board's current variant), reference prefixes left out of placement files and the field names
/// read for MPN and manufacturer.
/// </summary>
internal sealed record AssemblyExportFixturePolicy
{
    /// <summary>
    /// Every text argument goes through the contract guards, so a policy can't be built with
    /// invalid names; the profile version is not range-checked here, and TryCreate compares it
    /// against the supported version instead.
    /// </summary>
    public AssemblyExportFixturePolicy(
        string ProfileId,
        int ProfileVersion,
        string? VariantName,
        IReadOnlyList<string> PnpExcludedPrefixes,
        string MpnFieldName,
        string ManufacturerFieldName)
    {
        this.ProfileId = AssemblyExportFixtureContractGuards.RequireText(ProfileId, nameof(ProfileId));
        this.ProfileVersion = ProfileVersion;
        // A null variant stays null so the projection can fall back to the board's current
        // variant; a named one is checked with allowEmpty set, unlike the other text fields.
        this.VariantName = VariantName is null ? null : AssemblyExportFixtureContractGuards.RequireText(VariantName, nameof(VariantName), allowEmpty: true);
        // The prefixes are frozen with a case-insensitive comparer, matching the case-insensitive
        // prefix test in Observe and the HashSet passed to the export settings.
        this.PnpExcludedPrefixes = AssemblyExportFixtureContractGuards.FreezeTokens(PnpExcludedPrefixes, nameof(PnpExcludedPrefixes), StringComparer.OrdinalIgnoreCase);
        this.MpnFieldName = AssemblyExportFixtureContractGuards.RequireText(MpnFieldName, nameof(MpnFieldName));
        this.ManufacturerFieldName = AssemblyExportFixtureContractGuards.RequireText(ManufacturerFieldName, nameof(ManufacturerFieldName));
    }

    public string ProfileId { get; }
    public int ProfileVersion { get; }
    public string? VariantName { get; }
    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<string> PnpExcludedPrefixes { get; }
    public string MpnFieldName { get; }
    public string ManufacturerFieldName { get; }
}

/// <summary>
/// One footprint as the fixture observes it under the resolved policy: effective (variant) fields
/// and flags, whether it enters the BOM and the placement file, and its pose relative to the
/// drill/place origin (millimetre-free nanometres, Y up).
/// </summary>
internal sealed record AssemblyExportFixtureComponentObservation(
    Guid FootprintId,
    string Reference,
    string EffectiveValue,
    string FootprintLibraryId,
    string ObservedMpn,
    string ObservedManufacturer,
    bool EffectiveDnp,
    bool EffectiveExcludeFromBom,
    bool EffectiveExcludeFromPosFiles,
    bool ExcludedByPnpPrefix,
    bool IncludedInBom,
    bool IncludedInPickAndPlace,
    bool IsPlacedAutoplaceStatus,
    long XNmAfterOrigin,
    long YNmAfterOrigin,
    string RotationDegreesText,
    string Side);

/// <summary>
/// Describes one output file by role, media type, content hash and byte length, the values
/// AssemblyExportFixtureFile computes from its exact bytes.
/// </summary>
internal sealed record AssemblyExportFixtureOutputDescriptor(
    string Role,
    string MediaType,
    ArtifactHash ContentHash,
    long ByteLength);

/// <summary>One generated output of the fixture, path-free, identified by its role.</summary>
internal sealed record AssemblyExportFixtureFile(string Role, string MediaType, ImmutableArray<byte> ExactBytes)
{
    internal AssemblyExportFixtureFile(string role, string mediaType, byte[] exactBytes)
        : this(role, mediaType, ImmutableArray.Create(exactBytes))
    {
    }

    /// <summary>
    /// The hash is recomputed from the bytes on every access; nothing is cached.
    /// </summary>
    internal ArtifactHash ContentHash => ArtifactHash.Compute(ExactBytes.AsSpan());

    internal long ByteLength => ExactBytes.Length;
}

/// <summary>
/// The component census is treated as a set keyed by reference and the outputs as a set keyed by
/// role, so canonical JSON does not depend on list order. OutputSetHash is meant to hold
/// ComputeOutputSetHash of Outputs.
/// </summary>
internal sealed record AssemblyExportFixtureManifestBody(
    string SchemaId,
    int SchemaVersion,
    string ProducerId,
    string ProducerVersion,
    ArtifactHash SourceBoardContentHash,
    long SourceBoardByteLength,
    AssemblyExportFixturePolicy Policy,
    [property: CanonicalCollection(CanonicalCollectionSemantics.SemanticSet, "reference")]
    IReadOnlyList<AssemblyExportFixtureComponentObservation> Components,
    [property: CanonicalCollection(CanonicalCollectionSemantics.SemanticSet, "role")]
    IReadOnlyList<AssemblyExportFixtureOutputDescriptor> Outputs,
    ArtifactHash OutputSetHash)
{
    /// <summary>The hash of the canonical JSON of the descriptors in ordinal role order.</summary>
    internal static ArtifactHash ComputeOutputSetHash(IReadOnlyList<AssemblyExportFixtureOutputDescriptor> outputs) =>
        CanonicalDesignJson.ComputeHash(outputs.OrderBy(output => output.Role, StringComparer.Ordinal).ToArray());
}

/// <summary>The manifest body sealed with the hash of its canonical JSON.</summary>
internal sealed record AssemblyExportFixtureManifestDocument(
    AssemblyExportFixtureManifestBody Body,
    ArtifactHash BodyHash);

/// <summary>The exact source board, the manifest and the two CSV outputs handed over together.</summary>
internal sealed record AssemblyExportFixtureBundle(
    ImmutableArray<byte> SourceBoardBytes,
    ImmutableArray<byte> ManifestBytes,
    IReadOnlyList<AssemblyExportFixtureFile> Files)
{
    /// <summary>
    /// Wraps plain arrays for callers that build byte[] buffers; ImmutableArray.Create copies each
    /// array, so later changes to the buffers don't reach the bundle.
    /// </summary>
    internal AssemblyExportFixtureBundle(byte[] sourceBoardBytes, byte[] manifestBytes, IReadOnlyList<AssemblyExportFixtureFile> files)
        : this(ImmutableArray.Create(sourceBoardBytes), ImmutableArray.Create(manifestBytes), files)
    {
    }
}

internal sealed record AssemblyExportFixtureBuildIssue(
    AssemblyExportFixtureBuildIssueCode Code,
    string? Subject,
    string Diagnostic);

/// <summary>A built bundle, or the issues that refused it.</summary>
internal sealed record AssemblyExportFixtureBuildResult(
    AssemblyExportFixtureBundle? Bundle,
    IReadOnlyList<AssemblyExportFixtureBuildIssue> Issues)
{
    /// <summary>
    /// Completeness rests only on the bundle being present; a Refused result with an empty issue
    /// list is still incomplete.
    /// </summary>
    internal bool IsComplete => Bundle is not null;

    internal static AssemblyExportFixtureBuildResult Complete(AssemblyExportFixtureBundle bundle) => new(bundle, []);

    internal static AssemblyExportFixtureBuildResult Refused(IReadOnlyList<AssemblyExportFixtureBuildIssue> issues) => new(null, issues);

    internal AssemblyExportFixtureBundle RequireBundle() =>
        Bundle ?? throw new InvalidOperationException("The assembly export fixture was refused.");
}

internal sealed record AssemblyExportFixtureCheck(
    string CheckId,
    int CheckVersion,
    AssemblyExportFixtureCheckOutcome Outcome,
    ArtifactHash? EvidenceHash,
    string Diagnostic);

internal sealed record AssemblyExportFixtureEvaluationIssue(
    AssemblyExportFixtureEvaluationIssueCode Code,
    string? Subject,
    string Diagnostic);

internal sealed record AssemblyExportFixtureEvaluationResult(
    IReadOnlyList<AssemblyExportFixtureCheck> Checks,
    IReadOnlyList<AssemblyExportFixtureEvaluationIssue> Issues)
{
    /// <summary>
    /// Any mismatch wins, then all-matched, else indeterminate: [Matched, Indeterminate] gives
    /// Indeterminate, [Matched, Mismatch, Indeterminate] gives Mismatch. An empty check list
    /// satisfies All and gives Matched.
    /// </summary>
    internal AssemblyExportFixtureEvaluationOutcome Outcome => Checks.Any(check => check.Outcome == AssemblyExportFixtureCheckOutcome.Mismatch)
        ? AssemblyExportFixtureEvaluationOutcome.Mismatch
        : Checks.All(check => check.Outcome == AssemblyExportFixtureCheckOutcome.Matched)
            ? AssemblyExportFixtureEvaluationOutcome.Matched
            : AssemblyExportFixtureEvaluationOutcome.Indeterminate;
}

internal sealed record AssemblyExportFixtureSourceIssue(
    AssemblyExportFixtureSourceIssueCode Code,
    string? Subject,
    string Diagnostic);

/// <summary>
/// The exact source board replayed under the policy: the parsed board, the export settings the
/// policy resolves to, the resolved policy (variant named) and the observed component census.
/// </summary>
internal sealed class AssemblyExportFixtureProjection
{
    /// <summary>
    /// Throws on invalid bytes instead of substituting replacement characters; the resulting
    /// DecoderFallbackException is one of the boundary exceptions, so bad encoding becomes a source
    /// issue.
    /// </summary>
    private static readonly UTF8Encoding s_strictUtf8 = new(false, true);

    private AssemblyExportFixtureProjection(
        Board board,
        FabricationExportSettings settings,
        AssemblyExportFixturePolicy policy,
        IReadOnlyList<AssemblyExportFixtureComponentObservation> components)
    {
        Board = board;
        Settings = settings;
        Policy = policy;
        Components = components;
    }

    internal Board Board { get; }
    internal FabricationExportSettings Settings { get; }
    internal AssemblyExportFixturePolicy Policy { get; }
    internal IReadOnlyList<AssemblyExportFixtureComponentObservation> Components { get; }

    /// <summary>The failures a deterministic replay of bad input may raise; anything else is a fault.</summary>
    internal static bool IsBoundaryException(Exception exception) =>
        exception is ArgumentException or FormatException or InvalidOperationException or OverflowException
            or DecoderFallbackException or EncoderFallbackException or ParseException or NotSupportedException;

    /// <summary>
    /// Each stage that fails sets one issue and returns false; projection is only meaningful when
    /// the result is true, and issue only when it is false.
    /// </summary>
    internal static bool TryCreate(
        ReadOnlySpan<byte> exactSourceBoardBytes,
        AssemblyExportFixturePolicy policy,
        out AssemblyExportFixtureProjection projection,
        out AssemblyExportFixtureSourceIssue issue)
    {
        ArgumentNullException.ThrowIfNull(policy);
        projection = null!;
        issue = null!;
        // The profile is checked before any parsing, so an unsupported policy is reported with its
        // profile ID as subject even when the board is bad too.
        if (!string.Equals(policy.ProfileId, AssemblyExportFixtureV1.ProfileId, StringComparison.Ordinal)
            || policy.ProfileVersion != AssemblyExportFixtureV1.ProfileVersion)
        {
            issue = new(AssemblyExportFixtureSourceIssueCode.ExportPolicyInvalid, policy.ProfileId, "The assembly export profile ID or version is unsupported.");
            return false;
        }

        Board board;
        try
        {
            // Encoding.GetString does not strip a preamble, so a BOM would end up as a leading
            // U+FEFF in the text; it is refused explicitly here instead.
            if (exactSourceBoardBytes.IsEmpty || exactSourceBoardBytes.StartsWith(Encoding.UTF8.Preamble))
                throw new FormatException("The source PCB bytes are empty or carry a byte-order mark.");
            string text = s_strictUtf8.GetString(exactSourceBoardBytes);
            board = KicadPcbParser.Parse(text);
            // The source must be exactly what the writer gives back for its own parse.
            if (board.SourceRecoveries.Count != 0 || !string.Equals(KicadPcbSerializer.Serialize(board), text, StringComparison.Ordinal))
                throw new FormatException("The source PCB is not a canonical writer replay.");
        }
        catch (Exception exception) when (IsBoundaryException(exception))
        {
            issue = new(AssemblyExportFixtureSourceIssueCode.SourceBoardInvalidOrNonCanonical, null,
                "The source PCB is not a strict canonical kicad_pcb replay (" + exception.GetType().Name + ").");
            return false;
        }

        // The variant comes from the policy first, then from the board's current variant; an empty
        // result means no variant. With no policy variant and a board current variant of ASM, ASM
        // is looked up and must exist.
        string variantName = policy.VariantName ?? board.CurrentVariant ?? string.Empty;
        BoardVariant? variant = variantName.Length == 0 ? null : board.FindVariant(variantName);
        if (variantName.Length != 0 && variant is null)
        {
            issue = new(AssemblyExportFixtureSourceIssueCode.ExportPolicyInvalid, variantName, "The policy names a variant the board does not define.");
            return false;
        }

        var references = board.Footprints.Select(footprint => footprint.Reference).ToArray();
        // References feed comma-separated outputs, so empty, comma-bearing or padded references
        // are refused; R1 and r1 together also fail, as do two footprints sharing an ID.
        if (references.Any(reference => reference.Length == 0 || reference.Contains(',') || !string.Equals(reference, reference.Trim(), StringComparison.Ordinal))
            || references.Distinct(StringComparer.OrdinalIgnoreCase).Count() != references.Length
            || board.Footprints.Select(footprint => footprint.Id).Distinct().Count() != references.Length)
        {
            issue = new(AssemblyExportFixtureSourceIssueCode.ComponentIdentityCensusInvalid, null,
                "Footprint references must be non-empty, comma-free, unique ignoring case, with unique identities.");
            return false;
        }

        try
        {
            // The resolved policy records the variant actually used (empty when none) instead of
            // null, so the manifest states what was exported.
            var resolved = new AssemblyExportFixturePolicy(policy.ProfileId, policy.ProfileVersion, variantName,
                policy.PnpExcludedPrefixes, policy.MpnFieldName, policy.ManufacturerFieldName);
            var settings = new FabricationExportSettings
            {
                VariantName = variantName,
                UseDrillPlaceFileOrigin = true,
                MpnFieldName = policy.MpnFieldName,
                ManufacturerFieldName = policy.ManufacturerFieldName,
                PnpExcludedPrefixes = new HashSet<string>(policy.PnpExcludedPrefixes, StringComparer.OrdinalIgnoreCase),
            };
            // A board without an auxiliary axis origin is measured from the default origin.
            var origin = board.Setup.AuxAxisOrigin ?? default;
            // Sorting by reference ordinally gives a deterministic census; an OverflowException
            // from Observe is caught below as EvidenceConstructionFailed.
            var components = board.Footprints
                .Select(footprint => Observe(footprint, variantName, policy, origin))
                .OrderBy(component => component.Reference, StringComparer.Ordinal)
                .ToArray();
            projection = new(board, settings, resolved, Array.AsReadOnly(components));
            return true;
        }
        catch (Exception exception) when (IsBoundaryException(exception))
        {
            issue = new(AssemblyExportFixtureSourceIssueCode.EvidenceConstructionFailed, null,
                "The component census could not be observed (" + exception.GetType().Name + ").");
            return false;
        }
    }

    private static AssemblyExportFixtureComponentObservation Observe(
        Footprint footprint,
        string variantName,
        AssemblyExportFixturePolicy policy,
        TorlaVo.Core.Geometry.Vector2L origin)
    {
        // Overrides are looked up only when a variant is in use, matching its name ordinally; a
        // footprint without an entry for that variant keeps its base fields and flags.
        FootprintVariant? overrides = variantName.Length == 0
            ? null
            : footprint.Variants.FirstOrDefault(candidate => string.Equals(candidate.Name, variantName, StringComparison.Ordinal));
        // A field resolves from the variant override, then the footprint's own fields, then the
        // fallback; a part with no MPN field anywhere observes an empty MPN.
        string Field(string name, string fallback) =>
            overrides is not null && overrides.Fields.TryGetValue(name, out var overridden) ? overridden
            : footprint.Fields.TryGetValue(name, out var value) ? value : fallback;

        // Each flag takes the override's value when one applies and otherwise the footprint's own
        // flag.
        bool dnp = overrides?.Dnp ?? footprint.Dnp;
        bool excludeFromBom = overrides?.ExcludeFromBom ?? footprint.ExcludeFromBom;
        bool excludeFromPos = overrides?.ExcludeFromPosFiles ?? footprint.ExcludeFromPosFiles;
        string prefix = ReferencePrefix(footprint.Reference);
        // The prefix is compared ignoring case, so a policy prefix tp excludes TP3 from the
        // placement file.
        bool excludedByPrefix = policy.PnpExcludedPrefixes.Contains(prefix, StringComparer.OrdinalIgnoreCase);
        // Formatted with up to six decimals and invariant culture, so 90.0 gives 90 and 12.5 gives
        // 12.5.
        double rotation = footprint.Orientation.Normalize().Degrees;
        // BOM entry needs neither DNP nor BOM exclusion; the placement file also needs no
        // position-file exclusion and no excluded prefix. Offsets use checked arithmetic, and Y is
        // negated so it points up: board Y 5000000 with origin Y 2000000 gives -3000000.
        return new(
            footprint.Id,
            footprint.Reference,
            Field("Value", footprint.Value),
            footprint.LibraryId,
            Field(policy.MpnFieldName, string.Empty),
            Field(policy.ManufacturerFieldName, string.Empty),
            dnp,
            excludeFromBom,
            excludeFromPos,
            excludedByPrefix,
            !dnp && !excludeFromBom,
            !dnp && !excludeFromPos && !excludedByPrefix,
            footprint.IsPlaced,
            checked(footprint.Position.X - origin.X),
            checked(-(footprint.Position.Y - origin.Y)),
            rotation.ToString("0.######", CultureInfo.InvariantCulture),
            footprint.Side == BoardSide.Bottom ? "bottom" : "top");
    }

    /// <summary>
    /// The scan takes leading letters and underscores, then keeps that prefix only when the rest is
    /// all digits: TP_3 gives TP_, R gives R, and 12 gives an empty prefix.
    /// </summary>
    private static string ReferencePrefix(string reference)
    {
        int end = 0;
        while (end < reference.Length && (char.IsLetter(reference[end]) || reference[end] == '_'))
            end++;
        // As the exporters read designators: letters then digits ("C14" gives "C"); any other
        // shape ("U1A") is its own prefix.
        return reference.AsSpan(end).ContainsAnyExcept("0123456789") ? reference : reference[..end];
    }
}
