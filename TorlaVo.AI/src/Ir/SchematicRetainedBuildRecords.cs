/*
 * Holds the immutable records that describe one retained schematic build, from the prepared asset
 * and identity-slot bindings through the owned inputs, read-back evidence, authority evidence and
 * artifact, to the two result records. Each identity-bearing record computes its StableIdentity
 * once in its constructor by passing its own versioned prefix and an ordered list of its values to
 * StableIdentityHash.Create. Evidence records nest by identity: authority evidence writes the
 * read-back's identity, and the artifact writes both of those. The artifact and both result
 * records have private constructors, so their static factories are the only way to build them, and
 * those factories enforce the pairings: success with a value, rejection without one.
 */
using System.Collections.Immutable;
using TorlaVo.AI.Ir.Intent;
using TorlaVo.AI.Ir.Layout;

namespace TorlaVo.AI.Ir;

// The records of one retained build: the asset and identity-slot bindings a binding preparation
// captures, the inputs it hands a request, and the read-back evidence and artifact the build core
// returns. Every identity is a hash of the record's own inputs.

/// <summary>One prepared symbol asset as the retained build binds it.</summary>
internal sealed record SchematicRetainedBuildAssetBinding
{
    /// <summary>
    /// The versioned prefix goes into the hash, so changing it, or the set or order of values
    /// written below, changes the identity of every asset binding.
    /// </summary>
    private const string IdentityPrefix = "schematic-retained-build-asset-sha256/v1:";

    internal SchematicRetainedBuildAssetBinding(SchematicCompilerPreparedAsset asset)
    {
        // Throws before any property is read, so a null asset never produces a half-built binding.
        ArgumentNullException.ThrowIfNull(asset);
        FullLibId = asset.FullLibId;
        Resolution = asset.Resolution;
        // The payload is kept but not written into the identity; only its DefinitionSha256 is, so
        // two bindings with the same hash share an identity whatever their payload text.
        DefinitionPayload = asset.DefinitionPayload;
        DefinitionSha256 = asset.DefinitionSha256;
        // The lambda reads the properties assigned above, so those assignments must come before
        // this call.
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            writer.Add(FullLibId);
            // The enum is written by its member name, so renaming a
            // SchematicCompilerAssetResolution member changes existing identities.
            writer.Add(Resolution.ToString());
            writer.Add(DefinitionSha256);
        });
    }

    internal string FullLibId { get; }
    internal SchematicCompilerAssetResolution Resolution { get; }
    internal string? DefinitionPayload { get; }
    internal string? DefinitionSha256 { get; }
    internal string StableIdentity { get; }
}

/// <summary>One reserved identity slot: its placeholder while unbound, or a concrete identity.</summary>
internal sealed record SchematicRetainedBuildIdentitySlot
{
    private const string IdentityPrefix = "schematic-retained-build-identity-slot-sha256/v1:";

    /// <summary>
    /// Private, so CreatePlaceholder and CreateBoundForTest are the only ways to get a slot: either
    /// an unbound placeholder with a null bound identity, or a bound slot with an empty placeholder
    /// identity.
    /// </summary>
    private SchematicRetainedBuildIdentitySlot(
        SchematicRetainedBuildIdentitySlotKind kind,
        SchematicRetainedBuildIdentityBindingState bindingState,
        string slotIdentity,
        string? boundIdentity,
        string placeholderIdentity)
    {
        Kind = kind;
        BindingState = bindingState;
        SlotIdentity = slotIdentity;
        BoundIdentity = boundIdentity;
        PlaceholderIdentity = placeholderIdentity;
        // Kind and binding state are both hashed, so a placeholder slot and a bound slot that
        // share a slot identity still get different stable identities.
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            writer.Add(Kind.ToString());
            writer.Add(BindingState.ToString());
            writer.Add(SlotIdentity);
            // Null for every placeholder slot, which the writer's nullable string overload
            // accepts.
            writer.Add(BoundIdentity);
            writer.Add(PlaceholderIdentity);
        });
    }

    internal SchematicRetainedBuildIdentitySlotKind Kind { get; }
    internal SchematicRetainedBuildIdentityBindingState BindingState { get; }
    internal string SlotIdentity { get; }
    internal string? BoundIdentity { get; }
    internal string PlaceholderIdentity { get; }
    internal string StableIdentity { get; }

    /// <summary>
    /// The binding state is fixed to UnboundPlaceholder here and the bound identity left null; no
    /// argument is checked.
    /// </summary>
    internal static SchematicRetainedBuildIdentitySlot CreatePlaceholder(
        SchematicRetainedBuildIdentitySlotKind kind, string slotIdentity, string placeholderIdentity)
        => new(kind, SchematicRetainedBuildIdentityBindingState.UnboundPlaceholder, slotIdentity, null, placeholderIdentity);

    /// <summary>A bound slot has no placeholder; its placeholder identity is empty.</summary>
    internal static SchematicRetainedBuildIdentitySlot CreateBoundForTest(
        SchematicRetainedBuildIdentitySlotKind kind, string slotIdentity, string boundIdentity)
        => new(kind, SchematicRetainedBuildIdentityBindingState.Bound, slotIdentity, boundIdentity, string.Empty);
}

/// <summary>The outcome of binding a retained attempt: the binding, or the reason it was refused.</summary>
internal sealed record SchematicRetainedBuildInputBindingResult
{
    /// <summary>
    /// Private, so a result comes only from Success, which always carries a binding with failure
    /// None and no detail, or from Rejected, which always leaves the binding null.
    /// </summary>
    private SchematicRetainedBuildInputBindingResult(
        SchematicRetainedBuildInputBindingPreparation? binding,
        SchematicRetainedBuildBindingFailure failure,
        string? detail)
    {
        Binding = binding;
        Failure = failure;
        Detail = detail;
    }

    internal SchematicRetainedBuildInputBindingPreparation? Binding { get; }
    internal SchematicRetainedBuildBindingFailure Failure { get; }
    internal string? Detail { get; }

    /// <summary>
    /// The null check makes a non-null Binding the mark of success.
    /// </summary>
    internal static SchematicRetainedBuildInputBindingResult Success(
        SchematicRetainedBuildInputBindingPreparation binding)
        => new(binding ?? throw new ArgumentNullException(nameof(binding)),
            SchematicRetainedBuildBindingFailure.None, null);

    /// <summary>
    /// No check is made on the failure value passed in.
    /// </summary>
    internal static SchematicRetainedBuildInputBindingResult Rejected(
        SchematicRetainedBuildBindingFailure failure, string? detail)
        => new(null, failure, detail);
}

/// <summary>Separately owned copies of everything one retained build reads.</summary>
internal sealed record SchematicRetainedBuildOwnedInputs(
    BoardDesign Design,
    ReconciledIntent? Intent,
    SchematicTextPostprocessSnapshot TextProfile,
    SchematicPageSelectionProfile PageSelection,
    string ProjectName,
    string InitializedSchematicPayload,
    string InitializedSchematicSha256,
    Guid RootSheetUuid,
    ImmutableArray<string> Warnings,
    ImmutableArray<SchematicRetainedBuildAssetBinding> Assets,
    SchematicCompilerBuildRuntime Runtime,
    string GeometryProfileIdentity,
    SchematicLayoutPlan Plan);

/// <summary>What a fresh parse of the serialized build shows.</summary>
internal sealed record SchematicRetainedReadBackEvidence
{
    /// <summary>
    /// Versioned prefix of the read-back identity; every constructor argument below is written
    /// after it in a fixed order.
    /// </summary>
    private const string IdentityPrefix = "schematic-retained-read-back-sha256/v1:";

    internal SchematicRetainedReadBackEvidence(
        string exactSha256, string canonicalReadBackSha256, Guid rootSheetUuid,
        string paper, bool isPortraitPaper, string? title, string? date, string? revision,
        int symbolsPlaced, int netsRealized, int symbolCount, int wireCount, int junctionCount,
        int labelCount, int globalLabelCount, int hierarchicalLabelCount, int noConnectCount,
        int textCount, int sheetInstanceCount, int objectIdentityCount,
        bool everyObjectIdentityIsExplicitAndUnique, bool canonicalRoundTripExact,
        bool sourcePathIsEmpty)
    {
        ExactSha256 = exactSha256;
        CanonicalReadBackSha256 = canonicalReadBackSha256;
        RootSheetUuid = rootSheetUuid;
        Paper = paper;
        IsPortraitPaper = isPortraitPaper;
        Title = title;
        Date = date;
        Revision = revision;
        SymbolsPlaced = symbolsPlaced;
        NetsRealized = netsRealized;
        SymbolCount = symbolCount;
        WireCount = wireCount;
        JunctionCount = junctionCount;
        LabelCount = labelCount;
        GlobalLabelCount = globalLabelCount;
        HierarchicalLabelCount = hierarchicalLabelCount;
        NoConnectCount = noConnectCount;
        TextCount = textCount;
        SheetInstanceCount = sheetInstanceCount;
        ObjectIdentityCount = objectIdentityCount;
        EveryObjectIdentityIsExplicitAndUnique = everyObjectIdentityIsExplicitAndUnique;
        CanonicalRoundTripExact = canonicalRoundTripExact;
        SourcePathIsEmpty = sourcePathIsEmpty;
        // The order is fixed: eight header values, twelve counts, then three flags, and moving any
        // of them changes the identity.
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            writer.Add(ExactSha256);
            writer.Add(CanonicalReadBackSha256);
            // The "D" format gives 32 lowercase hex digits with hyphens, so the token does not
            // depend on the Guid's default formatting.
            writer.Add(RootSheetUuid.ToString("D"));
            writer.Add(Paper);
            writer.Add(IsPortraitPaper);
            writer.Add(Title);
            writer.Add(Date);
            writer.Add(Revision);
            // The count array always has twelve entries, so no length is written ahead of it,
            // unlike the artifact's warnings.
            foreach (var count in new[]
                     {
                         SymbolsPlaced, NetsRealized, SymbolCount, WireCount, JunctionCount, LabelCount,
                         GlobalLabelCount, HierarchicalLabelCount, NoConnectCount, TextCount,
                         SheetInstanceCount, ObjectIdentityCount,
                     })
                writer.Add(count);
            writer.Add(EveryObjectIdentityIsExplicitAndUnique);
            writer.Add(CanonicalRoundTripExact);
            writer.Add(SourcePathIsEmpty);
        });
    }

    internal string ExactSha256 { get; }
    internal string CanonicalReadBackSha256 { get; }
    internal Guid RootSheetUuid { get; }
    internal string Paper { get; }
    internal bool IsPortraitPaper { get; }
    internal string? Title { get; }
    internal string? Date { get; }
    internal string? Revision { get; }
    internal int SymbolsPlaced { get; }
    internal int NetsRealized { get; }
    internal int SymbolCount { get; }
    internal int WireCount { get; }
    internal int JunctionCount { get; }
    internal int LabelCount { get; }
    internal int GlobalLabelCount { get; }
    internal int HierarchicalLabelCount { get; }
    internal int NoConnectCount { get; }
    internal int TextCount { get; }
    internal int SheetInstanceCount { get; }
    internal int ObjectIdentityCount { get; }
    internal bool EveryObjectIdentityIsExplicitAndUnique { get; }
    internal bool CanonicalRoundTripExact { get; }
    internal bool SourcePathIsEmpty { get; }
    internal string StableIdentity { get; }
}

/// <summary>
/// Ties a build's read-back to the request and the (placeholder) authority bindings it ran under.
/// The evidence stays unsealed and never promotion-eligible.
/// </summary>
internal sealed record SchematicRetainedBuildAuthorityEvidence
{
    /// <summary>
    /// Versioned prefix; the core's policy identity is written first, so a change of policy changes
    /// this identity even when the request and read-back are unchanged.
    /// </summary>
    private const string IdentityPrefix = "schematic-retained-build-authority-evidence-sha256/v1:";

    internal SchematicRetainedBuildAuthorityEvidence(
        SchematicRetainedBuildRequest request, SchematicRetainedReadBackEvidence readBack)
    {
        // Both arguments are checked before any of their identities are copied.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(readBack);
        RequestIdentity = request.StableIdentity;
        InputBindingIdentity = request.InputBindingIdentity;
        AuthorityBindingsIdentity = request.Binding.AuthorityBindings.StableIdentity;
        ReadBackIdentity = readBack.StableIdentity;
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            writer.Add(SchematicRetainedBuildCore.PolicyIdentity);
            writer.Add(RequestIdentity);
            writer.Add(InputBindingIdentity);
            writer.Add(AuthorityBindingsIdentity);
            writer.Add(ReadBackIdentity);
            // Seal state and eligibility are fixed expression-bodied values, so they can be read
            // here before or after the stored fields; hashing them means changing either value
            // changes every authority identity.
            writer.Add(SealState.ToString());
            writer.Add(PromotionEligibility.ToString());
        });
    }

    internal string RequestIdentity { get; }
    internal string InputBindingIdentity { get; }
    internal string AuthorityBindingsIdentity { get; }
    internal string ReadBackIdentity { get; }
    internal SchematicRetainedBuildSealState SealState => SchematicRetainedBuildSealState.Unsealed;
    internal SchematicRetainedBuildPromotionEligibility PromotionEligibility =>
        SchematicRetainedBuildPromotionEligibility.BlockedUnsealed;
    internal string StableIdentity { get; }
}

/// <summary>The exact serialized bytes of one retained build with their read-back and authority evidence.</summary>
internal sealed record SchematicRetainedBuildArtifact
{
    /// <summary>
    /// Versioned prefix of the artifact identity, which hashes the byte digest rather than the
    /// bytes themselves.
    /// </summary>
    private const string IdentityPrefix = "schematic-retained-build-artifact-sha256/v1:";

    /// <summary>
    /// Private, so Create, with its null and digest checks, is the only way to build an artifact.
    /// </summary>
    private SchematicRetainedBuildArtifact(
        ImmutableArray<byte> exactBytes, string exactSha256, SchematicRetainedReadBackEvidence readBack,
        SchematicRetainedBuildAuthorityEvidence authority, ImmutableArray<string> warnings)
    {
        ExactBytes = exactBytes;
        ExactSha256 = exactSha256;
        ReadBack = readBack;
        Authority = authority;
        Warnings = warnings;
        // The warnings are hashed in the order given, not sorted, so the same warnings in another
        // order give another identity.
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            writer.Add(ExactSha256);
            writer.Add(ReadBack.StableIdentity);
            writer.Add(Authority.StableIdentity);
            // Writing the count first marks where the warning list ends, so warning text cannot be
            // mistaken for a following value.
            writer.Add(Warnings.Length);
            foreach (var warning in Warnings)
                writer.Add(warning);
        });
    }

    internal ImmutableArray<byte> ExactBytes { get; }
    internal string ExactSha256 { get; }
    internal SchematicRetainedReadBackEvidence ReadBack { get; }
    internal SchematicRetainedBuildAuthorityEvidence Authority { get; }
    internal ImmutableArray<string> Warnings { get; }
    internal string StableIdentity { get; }

    /// <summary>The bytes are copied, so the caller's buffer cannot change the artifact afterwards.</summary>
    internal static SchematicRetainedBuildArtifact Create(
        byte[] exactBytes, string exactSha256, SchematicRetainedReadBackEvidence readBack,
        SchematicRetainedBuildAuthorityEvidence authority, ImmutableArray<string> warnings)
    {
        ArgumentNullException.ThrowIfNull(exactBytes);
        ArgumentNullException.ThrowIfNull(readBack);
        ArgumentNullException.ThrowIfNull(authority);
        // Create does not hash the bytes; it only checks that the supplied digest matches the one
        // the read-back recorded, by ordinal comparison, so "ab12" and "AB12" count as different.
        if (!readBack.ExactSha256.Equals(exactSha256, StringComparison.Ordinal))
            throw new ArgumentException("The read-back evidence describes other bytes.", nameof(readBack));
        return new(ImmutableArray.Create(exactBytes), exactSha256, readBack, authority, warnings);
    }
}

/// <summary>The outcome of one retained build: the artifact, or the disposition and reason it was refused.</summary>
internal sealed record SchematicRetainedBuildResult
{
    /// <summary>
    /// Private; Built always pairs BuiltUnsealed with an artifact and no detail, and Rejected
    /// always pairs another disposition with no artifact.
    /// </summary>
    private SchematicRetainedBuildResult(
        SchematicRetainedBuildDisposition disposition, SchematicRetainedBuildArtifact? artifact, string? detail)
    {
        Disposition = disposition;
        Artifact = artifact;
        Detail = detail;
    }

    internal SchematicRetainedBuildDisposition Disposition { get; }
    internal SchematicRetainedBuildArtifact? Artifact { get; }
    internal string? Detail { get; }

    internal static SchematicRetainedBuildResult Built(SchematicRetainedBuildArtifact artifact)
        => new(SchematicRetainedBuildDisposition.BuiltUnsealed,
            artifact ?? throw new ArgumentNullException(nameof(artifact)), null);

    internal static SchematicRetainedBuildResult Rejected(
        SchematicRetainedBuildDisposition disposition, string detail)
    {
        // This guard keeps BuiltUnsealed for results that hold an artifact, so callers can tell
        // success by the disposition alone.
        if (disposition == SchematicRetainedBuildDisposition.BuiltUnsealed)
            throw new ArgumentOutOfRangeException(nameof(disposition), "A rejection cannot carry the built disposition.");
        return new(disposition, null, detail);
    }
}
