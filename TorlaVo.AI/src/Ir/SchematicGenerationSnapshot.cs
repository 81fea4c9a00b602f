/*
 * Captures, in one object per generation attempt, the inputs a schematic compile depends on, so
 * that later steps read saved values rather than process-wide state. SchematicCompilerBuildRuntime
 * collects several items through a private constructor: the runtime authority, fixed identity
 * strings, one observed local instant, an optional intent snapshot, a text-postprocess profile, a
 * page-selection ladder, a symbol-loader delegate and a cancellation token. It then folds them
 * into a StableIdentity string. SchematicPageSelectionProfile validates and freezes two ordered
 * page-candidate ladders and contributes its own identity to that hash. SchematicUuidSession
 * issues IDs from a counter: random GUIDs in production, or IDs hashed from seed, scope, ordinal
 * and leaf when a deterministic seed is present, with rewind support for replaying a branch.
 * SchematicCompilerCompatibilityState holds the design, intent, geometry and paths of one attempt.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using TorlaVo.Core.IO;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.AI.Ir.Intent;
using TorlaVo.AI.Ir.Layout;

namespace TorlaVo.AI.Ir;

/// <summary>One ordered entry on the Schematic-owned page-selection ladder.</summary>
internal sealed class SchematicPageSelectionProfile
{
    /// <summary>
    /// Prefix handed to StableIdentityHash; changing it changes the identity of every profile even
    /// when the ladders are unchanged.
    /// </summary>
    private const string IdentityPrefix =
        "schematic-page-selection-profile-sha256/v1:";

    /// <summary>
    /// Each ladder is validated on its own, so an error names the offending parameter. The identity
    /// is computed only after both ladders are frozen, so it describes the validated arrays.
    /// </summary>
    internal SchematicPageSelectionProfile(
        IEnumerable<SchematicPageCandidate> legacyCandidates,
        IEnumerable<SchematicPageCandidate> synthesizedCandidates)
    {
        // ToArray in Freeze enumerates the input exactly once, which matters for the lazy Select
        // sequences passed by DefaultPageSelection.
        LegacyCandidates = Freeze(legacyCandidates, nameof(legacyCandidates));
        SynthesizedCandidates =
            Freeze(synthesizedCandidates, nameof(synthesizedCandidates));
        // Legacy is written before synthesized, each with its length first. As a result, legacy
        // [A, B] with synthesized [C] hashes differently from legacy [A] with synthesized [B, C],
        // although the flattened papers match.
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            Add(writer, LegacyCandidates);
            Add(writer, SynthesizedCandidates);
        });
    }

    internal ImmutableArray<SchematicPageCandidate> LegacyCandidates { get; }
    internal ImmutableArray<SchematicPageCandidate> SynthesizedCandidates { get; }
    internal string StableIdentity { get; }

    /// <summary>
    /// Null input throws ArgumentNullException. Empty input, a blank or whitespace Paper, or a
    /// repeated candidate throws ArgumentException naming the parameter. Order is kept, because it
    /// is the ladder order.
    /// </summary>
    private static ImmutableArray<SchematicPageCandidate> Freeze(
        IEnumerable<SchematicPageCandidate> candidates, string parameterName)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        var frozen = candidates.ToArray();
        if (frozen.Length == 0)
            throw new ArgumentException(
                "A page-selection ladder cannot be empty.",
                parameterName);
        if (frozen.Any(candidate => string.IsNullOrWhiteSpace(candidate.Paper)))
            throw new ArgumentException(
                "A page candidate requires a non-empty paper name.",
                parameterName);
        // Duplicates are judged by the candidate type's default equality. Two identical (A4,
        // false) entries give one distinct value against a length of two, so the ladder is
        // rejected.
        if (frozen.Distinct().Count() != frozen.Length)
            throw new ArgumentException(
                "A page-selection ladder cannot contain duplicates.",
                parameterName);
        return ImmutableArray.Create(frozen);
    }

    /// <summary>
    /// Writes the count, then Paper and Portrait for each candidate in ladder order. Reordering
    /// candidates therefore changes the identity.
    /// </summary>
    private static void Add(
        StableIdentityWriter writer, ImmutableArray<SchematicPageCandidate> candidates)
    {
        writer.Add(candidates.Length);
        foreach (var candidate in candidates)
        {
            writer.Add(candidate.Paper);
            writer.Add(candidate.Portrait);
        }
    }
}

/// <summary>
/// Source authority for generated KiCad IDs. Its counter is mutable through
/// the current runtime; callers may capture its ordinal before a repair branch
/// and restore that ordinal only to re-materialize a saved equivalent carrier.
/// </summary>
internal sealed class SchematicUuidSession
{
    /// <summary>
    /// Null selects random GUIDs; a value selects the SHA-256 derivation in Next.
    /// </summary>
    private readonly Guid? _deterministicSeed;
    private readonly string _scope;
    /// <summary>
    /// Number of Next calls since construction or since the last RestoreOrdinal. It advances in
    /// random mode too, so capture and restore behave the same in both modes.
    /// </summary>
    private long _ordinal;

    /// <summary>
    /// A null seed is allowed, but Guid.Empty is rejected. Scope must be non-blank because it is
    /// part of every derived ID. The counter starts at 0.
    /// </summary>
    internal SchematicUuidSession(Guid? deterministicSeed, string scope)
    {
        if (deterministicSeed == Guid.Empty)
            throw new ArgumentException(
                "A deterministic UUID seed cannot be empty.", nameof(deterministicSeed));
        ArgumentException.ThrowIfNullOrWhiteSpace(scope);
        _deterministicSeed = deterministicSeed;
        _scope = scope;
    }

    /// <summary>
    /// Each call consumes the current ordinal and then increments it, so the first call uses 0. The
    /// checked context throws OverflowException rather than wrapping once the counter reaches
    /// long.MaxValue.
    /// </summary>
    internal Guid Next(string leaf)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(leaf);
        var ordinal = checked(_ordinal++);
        if (_deterministicSeed is null)
            return Guid.NewGuid();

        // Invariant culture keeps the ordinal's text independent of locale. The same seed, scope,
        // ordinal and leaf always produce the same GUID, while a different leaf at the same
        // ordinal produces a different one.
        var material = string.Create(
            CultureInfo.InvariantCulture,
            $"schematic-uuid/v1\n{_deterministicSeed.Value:D}\n{_scope}\n{ordinal}\n{leaf}");
        // Keeps only the first 16 bytes of the 32-byte digest; the span writes go into that digest
        // array.
        var hash = SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(material)).AsSpan(0, 16);

        // Set the UUID version and RFC variant bits.
        hash[7] = (byte)((hash[7] & 0x0F) | 0x50);
        // Byte 7 gets high nibble 5, marking a name-based SHA-1-style version 5 UUID. Guid's span
        // constructor reads the third group little-endian, so byte 7 is that group's high byte and
        // the 5 appears as the group's first hex digit. Byte 8 keeps its low six bits and gets the
        // 10 variant prefix.
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        var value = new Guid(hash);
        if (value == Guid.Empty)
            throw new InvalidOperationException(
                "The deterministic UUID source produced an empty UUID.");
        return value;
    }

    /// <summary>
    /// Returns the ordinal the next Next call will use, which also equals the number of IDs issued
    /// since the last restore.
    /// </summary>
    internal long CaptureOrdinal() => _ordinal;

    /// <summary>
    /// Only rewinding is allowed, to any value from 0 to the current counter. For example, capture
    /// 5, issue three IDs so the counter is 8, then restore 5: the next call reuses ordinal 5, and
    /// in deterministic mode the same leaves reproduce the same GUIDs. Restoring 9 throws.
    /// </summary>
    internal void RestoreOrdinal(long ordinal)
    {
        if (ordinal < 0 || ordinal > _ordinal)
            throw new ArgumentOutOfRangeException(nameof(ordinal));
        _ordinal = ordinal;
    }
}

/// <summary>
/// The complete compiler environment consulted by one generation attempt.
/// Production capture may observe the CLR's current clock, locale and
/// external assets once before routing, but the saved value is then
/// authoritative for adjustment, guard, verifier and compatibility writes.
/// </summary>
internal sealed class SchematicCompilerBuildRuntime
{
    /// <summary>
    /// Prefix for the runtime's StableIdentity hash.
    /// </summary>
    private const string IdentityPrefix =
        "schematic-compiler-build-runtime-sha256/v1:";

    /// <summary>
    /// Stable identity for the production UUID authority. The identity records
    /// policy independently of session counters and UUID values.
    /// </summary>
    internal const string ProductionUuidPolicyIdentity =
        "schematic-uuid-policy/random-v1";
    /// <summary>
    /// These constants are hashed as identity strings. Parser, serializer and cancellation-policy
    /// identities are written into every runtime identity regardless of the factory used.
    /// </summary>
    internal const string DeterministicUuidPolicyIdentity =
        "schematic-uuid-policy/deterministic-sequence/v1";
    internal const string ProductionUuidSourceIdentity =
        "system-guid-source/v1";
    internal const string ParserIdentity =
        "kicad-sch-parser/pcba-core-v1";
    internal const string SerializerIdentity =
        "kicad-sch-serializer/pcba-core-v1";
    internal const string ProductionAssetLoaderIdentity =
        "schematic-project-symbol-loader/v1";
    internal const string ProductionClockIdentity =
        "system-local-time-provider/v1";
    internal const string CancellationPolicyIdentity =
        "caller-cancellation-token/v1";

    /// <summary>
    /// Reachable only through CreateUuidSession, so every session made by this runtime shares the
    /// seed.
    /// </summary>
    private readonly Guid? _deterministicUuidSeed;
    /// <summary>
    /// Delegate used by LoadSymbolsAsync; the identity hash represents it only by
    /// AssetLoaderIdentity.
    /// </summary>
    private readonly SchematicPreparationSymbolLoader _assetLoader;

    /// <summary>
    /// Every factory goes through this constructor. It rejects undefined authority values, blank
    /// identity strings, null profiles or loaders, an empty seed, and any mismatch between
    /// authority and seed.
    /// </summary>
    private SchematicCompilerBuildRuntime(
        SchematicCompilerRuntimeAuthority authority,
        Guid? deterministicUuidSeed,
        string uuidPolicyIdentity,
        string uuidSourceIdentity,
        string assetLoaderIdentity,
        DateTimeOffset capturedLocalNow,
        string clockIdentity,
        ReconciledIntent? intent,
        SchematicTextPostprocessSnapshot textProfile,
        SchematicPageSelectionProfile pageSelection,
        SchematicPreparationSymbolLoader assetLoader,
        CancellationToken cancellationToken)
    {
        if (!Enum.IsDefined(authority))
            throw new ArgumentOutOfRangeException(nameof(authority));
        ArgumentException.ThrowIfNullOrWhiteSpace(uuidPolicyIdentity);
        ArgumentException.ThrowIfNullOrWhiteSpace(uuidSourceIdentity);
        ArgumentException.ThrowIfNullOrWhiteSpace(assetLoaderIdentity);
        ArgumentException.ThrowIfNullOrWhiteSpace(clockIdentity);
        ArgumentNullException.ThrowIfNull(textProfile);
        ArgumentNullException.ThrowIfNull(pageSelection);
        ArgumentNullException.ThrowIfNull(assetLoader);
        // The check works in both directions: ProductionCompatibility with a seed throws, and
        // DeterministicTest without a seed throws.
        if ((authority == SchematicCompilerRuntimeAuthority.DeterministicTest) !=
            deterministicUuidSeed.HasValue)
            throw new ArgumentException(
                "Only deterministic-test runtime authority may carry a " +
                "deterministic UUID seed.", nameof(deterministicUuidSeed));
        if (deterministicUuidSeed == Guid.Empty)
            throw new ArgumentException(
                "A deterministic UUID seed cannot be empty.",
                nameof(deterministicUuidSeed));

        Authority = authority;
        _deterministicUuidSeed = deterministicUuidSeed;
        UuidPolicyIdentity = uuidPolicyIdentity;
        UuidSourceIdentity = uuidSourceIdentity;
        AssetLoaderIdentity = assetLoaderIdentity;
        CapturedLocalNow = capturedLocalNow;
        ClockIdentity = clockIdentity;
        // A null intent stays null and is written to the hash as a null entry; otherwise the
        // snapshot's StableIdentity is hashed.
        CapturedIntent = intent is null
            ? null
            : new ReconciledIntentSnapshot(intent);
        TextProfile = textProfile;
        PageSelection = pageSelection;
        _assetLoader = assetLoader;
        CancellationToken = cancellationToken;
        // The instant is written in round-trip "O" format, so runtimes that differ only in offset
        // or in sub-second time get different identities. From the token only CanBeCanceled is
        // hashed, so a later cancellation does not change the identity.
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            writer.Add((int)Authority);
            writer.Add(UuidPolicyIdentity);
            writer.Add(UuidSourceIdentity);
            writer.Add(ParserIdentity);
            writer.Add(SerializerIdentity);
            writer.Add(AssetLoaderIdentity);
            writer.Add(CapturedLocalNow.ToString("O", CultureInfo.InvariantCulture));
            writer.Add(ClockIdentity);
            writer.Add(CapturedIntent?.StableIdentity);
            writer.Add(TextProfile.StableIdentity);
            writer.Add(PageSelection.StableIdentity);
            writer.Add(CancellationPolicyIdentity);
            writer.Add(CancellationToken.CanBeCanceled);
        });
    }

    internal SchematicCompilerRuntimeAuthority Authority { get; }
    internal string UuidPolicyIdentity { get; }
    internal string UuidSourceIdentity { get; }
    internal string AssetLoaderIdentity { get; }
    /// <summary>
    /// Aware local instant first observed by this saved runtime. Generation
    /// consumers must compare this value instead of reading the CLR clock again.
    /// </summary>
    internal DateTimeOffset CapturedLocalNow { get; }
    internal string ClockIdentity { get; }
    internal ReconciledIntentSnapshot? CapturedIntent { get; }
    internal SchematicTextPostprocessSnapshot TextProfile { get; }
    internal SchematicPageSelectionProfile PageSelection { get; }
    internal CancellationToken CancellationToken { get; }
    internal string StableIdentity { get; }

    /// <summary>
    /// Captures all compatibility singletons once at the production schematic
    /// boundary. Subsequent compiler restarts must consume the same instance.
    /// </summary>
    internal static SchematicCompilerBuildRuntime CaptureProduction(
        CancellationToken cancellationToken = default)
    {
        // Reads the system local clock and SchematicCompiler's current intent and text policy at
        // the moment of the call; later changes to those sources are not seen by this instance.
        return CreateProduction(
            TimeProvider.System.GetLocalNow(),
            SchematicCompiler.CaptureIntent(),
            SchematicCompiler.CaptureTextPostprocessPolicy(),
            cancellationToken);
    }

    /// <summary>
    /// Captures a caller-owned process environment while preserving its
    /// non-production UUID and compatibility-application identity.
    /// </summary>
    internal static SchematicCompilerBuildRuntime CaptureControlled(
        TimeProvider timeProvider,
        SchematicPreparationSymbolLoader assetLoader,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(assetLoader);
        // Fixed seed, so every controlled runtime yields the same UUID sequence for the same scope
        // and leaf sequence.
        var uuidSeed = new Guid("AC3E9A70-8C54-5B40-9F04-FC6A7A569A51");
        // Uses DeterministicTest authority together with the real caller-supplied clock and
        // loader, which sets it apart from CreateDeterministicTest only by its identity strings
        // and its captured inputs.
        return new SchematicCompilerBuildRuntime(
            SchematicCompilerRuntimeAuthority.DeterministicTest,
            uuidSeed,
            DeterministicUuidPolicyIdentity,
            "controlled-preparation-uuid-source/v1",
            "controlled-preparation-asset-loader/v1",
            timeProvider.GetLocalNow(),
            "controlled-time-provider/v1",
            SchematicCompiler.CaptureIntent(),
            SchematicCompiler.CaptureTextPostprocessPolicy(),
            DefaultPageSelection(),
            assetLoader,
            cancellationToken);
    }

    /// <summary>
    /// Explicit test factory. Serialization state belongs to the routed file
    /// and its separate UUID-equivalence contract, so it is captured outside
    /// this compiler-attempt snapshot.
    /// </summary>
    internal static SchematicCompilerBuildRuntime CreateDeterministicTest(
        Guid uuidSeed,
        DateTimeOffset capturedLocalNow,
        ReconciledIntent? intent,
        SchematicTextPostprocessSnapshot textProfile,
        SchematicPageSelectionProfile pageSelection,
        SchematicPreparationSymbolLoader assetLoader,
        string assetLoaderIdentity,
        CancellationToken cancellationToken = default)
    {
        // The source identity embeds the seed's D-format text, so runtimes with different seeds
        // never share an identity. The loader identity must not match the production identity.
        return new SchematicCompilerBuildRuntime(
            SchematicCompilerRuntimeAuthority.DeterministicTest,
            uuidSeed,
            DeterministicUuidPolicyIdentity,
            "deterministic-sha256-uuid-source/v1:" + uuidSeed.ToString("D"),
            RequiredTestIdentity(assetLoaderIdentity),
            capturedLocalNow,
            "fixed-test-clock/v1",
            intent,
            textProfile,
            pageSelection,
            assetLoader,
            cancellationToken);
    }

    /// <summary>
    /// Every session starts at ordinal 0. In a deterministic runtime, two sessions with the same
    /// scope produce identical ID sequences; in production the null seed gives random GUIDs.
    /// </summary>
    internal SchematicUuidSession CreateUuidSession(string scope)
        => new(_deterministicUuidSeed, scope);

    /// <summary>A fresh value object, never the production captured singleton.</summary>
    internal ReconciledIntent? CreateIntent()
    {
        // Builds a new snapshot from the captured Value and returns that snapshot's Value each
        // call; returns null when no intent was captured.
        return CapturedIntent is { } captured
            ? new ReconciledIntentSnapshot(captured.Value).Value
            : null;
    }

    /// <summary>
    /// The cancellation check throws synchronously before the loader runs, instead of returning a
    /// faulted task. The loader receives this runtime's token, not one chosen by the caller.
    /// </summary>
    internal Task<Dictionary<string, LibSymbol>> LoadSymbolsAsync(
        BoardDesign design,
        LibraryService library,
        Schematic schematic,
        List<string> warnings)
    {
        ThrowIfCancellationRequested();
        return _assetLoader(design, library, schematic, warnings, CancellationToken);
    }

    /// <summary>
    /// Cancellation is consumed at artifact operation boundaries; the current
    /// serializer, parser and file APIs do not offer mid-operation cancellation.
    /// </summary>
    internal string Serialize(Schematic schematic)
    {
        // Checked once before the call; a cancellation raised during serialization is not observed
        // until the next boundary.
        ThrowIfCancellationRequested();
        return KicadSchSerializer.Serialize(schematic);
    }

    internal void SerializeToFile(Schematic schematic, string path)
    {
        // Same single pre-call check as Serialize; the file write itself is not interrupted.
        ThrowIfCancellationRequested();
        KicadSchSerializer.SerializeToFile(schematic, path);
    }

    internal Schematic Parse(string payload)
    {
        // Checked before parsing begins only.
        ThrowIfCancellationRequested();
        return KicadSchParser.Parse(payload);
    }

    internal Schematic ParseFile(string path)
    {
        // Checked before reading and parsing the file only.
        ThrowIfCancellationRequested();
        return KicadSchParser.ParseFile(path);
    }

    /// <summary>Observes the routing request's cancellation at a boundary.</summary>
    internal void ThrowIfCancellationRequested()
    {
        // Throws OperationCanceledException if the saved token has been cancelled.
        CancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>Captures the process asset environment for legacy loader assembler test fixtures.</summary>
    internal static SchematicCompilerBuildRuntime CaptureProductionAssets(
        DateTimeOffset generationInstantUtc,
        CancellationToken cancellationToken = default)
    {
        // No text or intent authority is captured by this narrow asset-only facade.
        return CreateProduction(
            generationInstantUtc,
            intent: null,
            new SchematicTextPostprocessSnapshot(
                LocalizationPolicyConfigurationLoaded: false,
                TransliterationPolicyConfigurationLoaded: false,
                LocalizationPolicyAvailable: false,
                TransliterationPolicyAvailable: false,
                LocalizationPolicyConfigured: false,
                TransliterationPolicyConfigured: false),
            cancellationToken);
    }

    /// <summary>
    /// Production runtimes always have a null seed and therefore random IDs, the default page
    /// ladders, and SchematicCompiler.LoadSymbolsWithCancellationAsync as the loader.
    /// </summary>
    private static SchematicCompilerBuildRuntime CreateProduction(
        DateTimeOffset capturedLocalNow,
        ReconciledIntent? intent,
        SchematicTextPostprocessSnapshot textProfile,
        CancellationToken cancellationToken)
    {
        return new SchematicCompilerBuildRuntime(
            SchematicCompilerRuntimeAuthority.ProductionCompatibility,
            null,
            ProductionUuidPolicyIdentity,
            ProductionUuidSourceIdentity,
            ProductionAssetLoaderIdentity,
            capturedLocalNow,
            ProductionClockIdentity,
            intent,
            textProfile,
            DefaultPageSelection(),
            SchematicCompiler.LoadSymbolsWithCancellationAsync,
            cancellationToken);
    }

    /// <summary>
    /// Copies SchematicCompiler's legacy and synthesized autosize lists into page candidates. The
    /// lazy projections run inside Freeze, so an empty list, a blank paper or a duplicate in either
    /// list throws here.
    /// </summary>
    internal static SchematicPageSelectionProfile DefaultPageSelection()
    {
        return new SchematicPageSelectionProfile(
            SchematicCompiler.LegacyAutosizePages.Select(candidate =>
                new SchematicPageCandidate(candidate.Paper, candidate.Portrait)),
            SchematicCompiler.SynthesizedAutosizePages.Select(candidate =>
                new SchematicPageCandidate(candidate.Paper, candidate.Portrait)));
    }

    /// <summary>
    /// Only an exact ordinal match with the production identity is rejected.
    /// "Schematic-Project-Symbol-Loader/v1", for example, differs in case and is accepted.
    /// </summary>
    private static string RequiredTestIdentity(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        if (value.Equals(ProductionAssetLoaderIdentity, StringComparison.Ordinal))
            throw new ArgumentException(
                "A caller-provided test loader cannot claim the production asset-loader identity.",
                nameof(value));
        return value;
    }
}

/// <summary>
/// Compatibility-owned intent and geometry state for one compiler attempt.
/// The saved intent removes process-global intent assignment races;
/// the geometry snapshot removes the process-global pin restoration race around the IR
/// restart.
/// </summary>
internal sealed class SchematicCompilerCompatibilityState
{
    /// <summary>
    /// Stores every argument as given, with no null checks. LoadedSymbols and Warnings stay as
    /// shared mutable collections, so anyone holding this state can change them.
    /// </summary>
    internal SchematicCompilerCompatibilityState(
        BoardDesign design,
        ReconciledIntent capturedIntent,
        Schematic schematic,
        Dictionary<string, LibSymbol> loadedSymbols,
        LibSymbolPinGeometry geometry,
        IReadOnlyList<string> functionalBlockOrder,
        List<string> warnings,
        string projectName,
        string targetPath,
        string rootPath)
    {
        Design = design;
        CapturedIntent = capturedIntent;
        Schematic = schematic;
        LoadedSymbols = loadedSymbols;
        Geometry = geometry;
        FunctionalBlockOrder = functionalBlockOrder;
        Warnings = warnings;
        ProjectName = projectName;
        TargetPath = targetPath;
        RootPath = rootPath;
    }

    internal BoardDesign Design { get; }

    /// <summary>
    /// Reconciled intent used by pin extents, seeds, validation and verifier.
    /// This value belongs to one attempt and is never read through the
    /// process-global <c>SchematicCompiler.Intent</c> singleton again.
    /// </summary>
    internal ReconciledIntent CapturedIntent { get; }
    internal Schematic Schematic { get; }
    internal Dictionary<string, LibSymbol> LoadedSymbols { get; }
    internal LibSymbolPinGeometry Geometry { get; }
    internal IReadOnlyList<string> FunctionalBlockOrder { get; }
    internal List<string> Warnings { get; }
    internal string ProjectName { get; }
    internal string TargetPath { get; }
    internal string RootPath { get; }
}
