using System.Collections.Immutable;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.DesignQuality.Readability;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir;

/// <summary>One schematic file of a bundle: its portable relative path and exact bytes.</summary>
internal sealed class SchematicArtifactFile
{
    private const string IdentityPrefix = "schematic-artifact-file-sha256/v1:";

    internal SchematicArtifactFile(string relativePath, IEnumerable<byte> exactBytes)
    {
        RelativePath = ArtifactRef.ValidatePortableRelativePath(relativePath);
        ExactBytes = [.. exactBytes ?? throw new ArgumentNullException(nameof(exactBytes))];
        ContentHash = ArtifactHash.Compute(ExactBytes.AsSpan());
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            writer.Add(RelativePath);
            writer.Add(ContentHash.ToString());
        });
    }

    internal string RelativePath { get; }
    internal ImmutableArray<byte> ExactBytes { get; }
    internal ArtifactHash ContentHash { get; }
    internal string StableIdentity { get; }
}

/// <summary>The files of one schematic hierarchy, with the path of its root sheet; paths are unique and the root is among them.</summary>
internal sealed class SchematicArtifactBundle
{
    internal SchematicArtifactBundle(string rootRelativePath, IEnumerable<SchematicArtifactFile> files)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootRelativePath);
        ArgumentNullException.ThrowIfNull(files);
        Files = [.. files];
        if (Files.Any(file => file is null))
            throw new ArgumentException("A bundle cannot hold a null file.", nameof(files));
        if (Files.Select(file => file.RelativePath).Distinct(StringComparer.Ordinal).Count() != Files.Length)
            throw new ArgumentException("A bundle cannot hold two files at one path.", nameof(files));
        if (!Files.Any(file => file.RelativePath.Equals(rootRelativePath, StringComparison.Ordinal)))
            throw new ArgumentException("The root file must be part of the bundle.", nameof(rootRelativePath));
        RootRelativePath = rootRelativePath;
    }

    internal string RootRelativePath { get; }
    internal ImmutableArray<SchematicArtifactFile> Files { get; }

    /// <summary>
    /// The hash of the whole byte roster: the root path, then each file's path, length and
    /// content hash in ordinal path order, so one changed, added or renamed byte set changes it.
    /// </summary>
    internal ArtifactHash OutputByteSetHash
    {
        get
        {
            var writer = new StableIdentityWriter();
            writer.Add("torlavo.schematic-artifact-byte-set/v1");
            writer.Add(RootRelativePath);
            writer.Add(Files.Length);
            foreach (var file in Files.OrderBy(file => file.RelativePath, StringComparer.Ordinal))
            {
                writer.Add(file.RelativePath);
                writer.Add(file.ExactBytes.Length);
                writer.Add(file.ContentHash.ToString());
            }
            return ArtifactHash.Compute(System.Text.Encoding.UTF8.GetBytes(writer.ToString()));
        }
    }
}

/// <summary>One reason a bundle could not be read strictly.</summary>
internal sealed record SchematicArtifactBundleReadIssue(
    SchematicArtifactBundleReadIssueCode Code,
    string RelativePath,
    string Diagnostic);

/// <summary>One physical sheet as read: its path, root UUID, file identity, exact-bytes hash and screen identity.</summary>
internal sealed record SchematicArtifactBundleReadScreen(
    string RelativePath,
    Guid RootUuid,
    string StableIdentity,
    ArtifactHash ExactBytesHash,
    string ScreenIdentity);

/// <summary>A sheet occurrence path and the physical screen drawn there.</summary>
internal sealed record SchematicFinalistOccurrenceAlias(string OccurrencePath, string MaterializedScreenIdentity);

/// <summary>The occurrence paths a hierarchy must have, the root's first.</summary>
internal sealed class SchematicFinalistOccurrenceExpectation
{
    internal SchematicFinalistOccurrenceExpectation(string rootOccurrencePath, IEnumerable<string> occurrencePaths)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootOccurrencePath);
        OccurrencePaths = [.. occurrencePaths];
        if (OccurrencePaths.IsEmpty || OccurrencePaths[0] != rootOccurrencePath
            || OccurrencePaths.Distinct(StringComparer.Ordinal).Count() != OccurrencePaths.Length)
            throw new ArgumentException("Occurrence paths must be unique and start at the root.", nameof(occurrencePaths));
        RootOccurrencePath = rootOccurrencePath;
    }

    internal string RootOccurrencePath { get; }
    internal ImmutableArray<string> OccurrencePaths { get; }
}

/// <summary>Which screen each occurrence shows.</summary>
internal sealed class SchematicFinalistOccurrenceMaterialization(IEnumerable<SchematicFinalistOccurrenceAlias> aliases)
{
    internal ImmutableArray<SchematicFinalistOccurrenceAlias> Aliases { get; } = [.. aliases];
}

/// <summary>A physical screen by identity and the SHA-256 (lowercase hex) of its exact bytes.</summary>
internal sealed record SchematicFinalistMaterializedScreen(string ScreenIdentity, string ExactBytesSha256);

/// <summary>The screens of a bundle and which one is the root.</summary>
internal sealed class SchematicFinalistScreenInventory(string rootScreenIdentity, IEnumerable<SchematicFinalistMaterializedScreen> screens)
{
    internal string RootScreenIdentity { get; } = rootScreenIdentity;
    internal ImmutableArray<SchematicFinalistMaterializedScreen> Screens { get; } = [.. screens];
}

/// <summary>A bundle that read back completely: its screens, occurrence census and screen inventory.</summary>
internal sealed class SchematicArtifactBundleReadModel(
    SchematicArtifactBundle bundle,
    IEnumerable<SchematicArtifactBundleReadScreen> screens,
    SchematicFinalistOccurrenceExpectation occurrenceExpectation,
    SchematicFinalistOccurrenceMaterialization occurrenceMaterialization,
    SchematicFinalistScreenInventory screenInventory)
{
    internal SchematicArtifactBundle Bundle { get; } = bundle;
    internal ImmutableArray<SchematicArtifactBundleReadScreen> Screens { get; } = [.. screens];
    internal SchematicFinalistOccurrenceExpectation OccurrenceExpectation { get; } = occurrenceExpectation;
    internal SchematicFinalistOccurrenceMaterialization OccurrenceMaterialization { get; } = occurrenceMaterialization;
    internal SchematicFinalistScreenInventory ScreenInventory { get; } = screenInventory;

    /// <summary>Parses the exact bytes of one bundle file again, so callers never share a parsed model.</summary>
    internal Schematic ParseFresh(string relativePath)
    {
        var file = Bundle.Files.Single(candidate => candidate.RelativePath.Equals(relativePath, StringComparison.Ordinal));
        return KicadSchParser.Parse(SchematicArtifactBundleReader.DecodeExact(file.ExactBytes));
    }

    /// <summary>
    /// One readability sheet input per occurrence, in the expectation's order (root first): the
    /// occurrence path and a fresh parse of the screen materialized there.
    /// </summary>
    internal IReadOnlyList<SchematicReadabilitySheetInput> CreateOccurrenceInputs()
    {
        var screens = Screens.ToDictionary(screen => screen.ScreenIdentity, screen => screen.RelativePath, StringComparer.Ordinal);
        var aliases = OccurrenceMaterialization.Aliases.ToDictionary(
            alias => alias.OccurrencePath, alias => alias.MaterializedScreenIdentity, StringComparer.Ordinal);
        return [.. OccurrenceExpectation.OccurrencePaths.Select(path =>
            aliases.TryGetValue(path, out var screen) && screens.TryGetValue(screen, out var relativePath)
                ? new SchematicReadabilitySheetInput(path, ParseFresh(relativePath))
                : throw new InvalidDataException($"Occurrence '{path}' has no materialized screen in the bundle."))];
    }

    /// <summary>
    /// Parses every file of the bundle afresh once and links each sheet box to the parsed child
    /// it names, so the root carries the whole hierarchy (a sheet used twice is one object).
    /// </summary>
    internal Schematic CreateResolvedHierarchy()
    {
        var parsed = Bundle.Files.ToDictionary(
            file => file.RelativePath,
            file => ParseFresh(file.RelativePath),
            StringComparer.Ordinal);
        foreach (var (path, sheet) in parsed)
            foreach (var box in sheet.Sheets)
                box.SubSchematic = parsed.TryGetValue(
                    SchematicArtifactBundleReader.ResolveChildPath(path, box.SheetFile), out var child)
                    ? child
                    : throw new InvalidDataException($"Sheet '{box.SheetName}' of '{path}' names a file absent from the bundle.");
        return parsed[Bundle.RootRelativePath];
    }
}

/// <summary>Holds either a complete read model or every issue found, never both.</summary>
internal sealed class SchematicArtifactBundleReadResult
{
    private SchematicArtifactBundleReadResult(SchematicArtifactBundleReadModel? model, IEnumerable<SchematicArtifactBundleReadIssue> issues)
    {
        Issues = [.. issues];
        if ((model is null) == Issues.IsEmpty)
            throw new ArgumentException("A bundle read holds exactly one model or issues.");
        Model = model;
    }

    internal SchematicArtifactBundleReadModel? Model { get; }
    internal ImmutableArray<SchematicArtifactBundleReadIssue> Issues { get; }
    internal bool IsComplete => Model is not null;

    internal SchematicArtifactBundleReadModel RequireModel() =>
        Model ?? throw new InvalidOperationException(
            "The bundle did not read back: " + string.Join("; ", Issues.Select(issue => $"{issue.Code}: {issue.Diagnostic}")));

    internal static SchematicArtifactBundleReadResult Complete(SchematicArtifactBundleReadModel model) =>
        new(model ?? throw new ArgumentNullException(nameof(model)), []);

    internal static SchematicArtifactBundleReadResult Indeterminate(IEnumerable<SchematicArtifactBundleReadIssue> issues) =>
        new(null, issues);
}
