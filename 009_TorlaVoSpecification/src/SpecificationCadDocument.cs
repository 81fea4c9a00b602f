using System.Text;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.IO;

namespace TorlaVo.Specification;

/// <summary>
/// The imported external KiCad sources of a revision, each retained with its exact bytes. Placed
/// symbols, sheets and footprints are observed from those bytes on demand, each by the exact byte
/// span it was written in.
/// </summary>
public sealed record SpecificationCadDocument(string Schema, IReadOnlyList<SpecificationCadSource> Sources)
{
    internal const string DomainId = "specification-cad-observations", CurrentSchema = "torlavo.specification.cad-observations.v1";
    private const string SourcePrefix = "observations/cad/sources/";
    private const int MaximumBytes = 8_388_608;

    /// <summary>The imported sources of a snapshot, or null when nothing was imported.</summary>
    public static SpecificationCadDocument? Read(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return Read(snapshot.Root, snapshot.ExportFiles());
    }

    /// <summary>The imported sources a revision root cites, read from the given files.</summary>
    public static SpecificationCadDocument? Read(DesignRevisionRoot root, IReadOnlyDictionary<string, byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(files);
        var reference = root.DesignContract.DomainArtifacts.SingleOrDefault(value => value.DomainId == DomainId);
        if (reference is null) return null;
        if (!files.TryGetValue(reference.Artifact.RelativePath, out var bytes) || ArtifactHash.Compute(bytes) != reference.Artifact.ContentHash)
            throw new InvalidDataException("The saved CAD observations are missing or altered.");
        var document = CanonicalDesignJson.Deserialize<SpecificationCadDocument>(new UTF8Encoding(false, true).GetString(bytes));
        if (document.Schema != CurrentSchema || document.Sources is null || document.Sources.Any(source => source?.Artifact is null))
            throw new InvalidDataException("Unsupported CAD observations.");
        foreach (var source in document.Sources)
            if (!files.TryGetValue(source.Artifact.RelativePath, out var content) || ArtifactHash.Compute(content) != source.Artifact.ContentHash)
                throw new InvalidDataException("A retained CAD source is missing or altered.");
        return document;
    }

    /// <summary>
    /// Checks a project-relative KiCad source name: forward slashes, no empty, dot or rooted parts,
    /// at most 240 characters, ending in .kicad_sch or .kicad_pcb.
    /// </summary>
    public static void ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 240 || name.StartsWith('/') || name.Contains('\\') || name.Contains(':') ||
            name.Any(char.IsControl) || name.Split('/').Any(part => part.Length == 0 || part is "." or ".." || part.Trim() != part) ||
            !name.EndsWith(".kicad_sch", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".kicad_pcb", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"'{name}' is not a supported project-relative KiCad schematic or board name.");
    }

    /// <summary>
    /// The document for a set of imported files: 1 to 32 distinct names, at most 8 MiB together,
    /// each a KiCad schematic or board that parses. Each source keeps its exact bytes.
    /// </summary>
    public static SpecificationCadDocument Capture(IReadOnlyList<SpecificationCadFile> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        if (files.Count is < 1 or > 32 || files.Any(file => file?.Content is null))
            throw new InvalidDataException("Choose 1 to 32 KiCad schematic or board files.");
        if (files.Sum(file => (long)file.Content.Length) > MaximumBytes)
            throw new InvalidDataException("CAD content exceeds 8 MiB.");
        if (files.Select(file => file.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Count)
            throw new InvalidDataException("Each CAD source needs its own name.");
        foreach (var file in files)
        {
            ValidateName(file.Name);
            var expected = file.Name.EndsWith(".kicad_pcb", StringComparison.OrdinalIgnoreCase) ? "kicad_pcb" : "kicad_sch";
            if (SExprParser.Parse(new UTF8Encoding(false, true).GetString(file.Content)).Keyword != expected)
                throw new InvalidDataException($"'{file.Name}' is not a KiCad {(expected == "kicad_pcb" ? "board" : "schematic")}.");
        }
        return new(CurrentSchema, [.. files.OrderBy(file => file.Name, StringComparer.Ordinal)
            .Select(file => new SpecificationCadSource(file.Name, SpecificationSnapshot.Artifact(SourcePrefix + file.Name, file.Content)))]);
    }

    /// <summary>Every observation of every source, in source and file order.</summary>
    public IReadOnlyList<SpecificationCadObservation> Inspect(IReadOnlyDictionary<string, byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        return [.. Sources.SelectMany(source => Observe(source, files.TryGetValue(source.Artifact.RelativePath, out var bytes)
            ? bytes : throw new InvalidDataException("A retained CAD source is missing.")))];
    }

    /// <summary>
    /// The placed symbols and sheets of a schematic, or the footprints of a board, each keyed by
    /// source name, kind and written uuid (or its position among its kind when it has none).
    /// </summary>
    internal static IReadOnlyList<SpecificationCadObservation> Observe(SpecificationCadSource source, byte[] bytes)
    {
        if (ArtifactHash.Compute(bytes) != source.Artifact.ContentHash)
            throw new InvalidDataException("A retained CAD source changed.");
        var text = new UTF8Encoding(false, true).GetString(bytes);
        var root = SExprParser.Parse(text);
        string[] kinds = root.Keyword == "kicad_pcb" ? ["footprint"] : ["symbol", "sheet"];
        var result = new List<SpecificationCadObservation>();
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var node in root.Children.Where(child => child.IsList && kinds.Contains(child.Keyword)))
        {
            var kind = node.Keyword!;
            var ordinal = counts[kind] = counts.GetValueOrDefault(kind) + 1;
            var identity = (node.FindChild("uuid") ?? node.FindChild("tstamp"))?.GetChildValue(1) ?? "#" + ordinal;
            var fields = node.FindChildren("property").Select(property => (Name: property.GetChildValue(1) ?? "", Value: property.GetChildValue(2) ?? ""))
                .Concat(node.FindChildren("fp_text").Where(value => value.GetChildValue(1) is "reference" or "value")
                    .Select(value => (Name: value.GetChildValue(1)!, Value: value.GetChildValue(2) ?? "")))
                .ToArray();
            string? Field(string name) => fields.FirstOrDefault(field => string.Equals(field.Name, name, StringComparison.OrdinalIgnoreCase)).Value;
            var library = kind == "footprint" ? node.GetChildValue(1) : node.FindChild("lib_id")?.GetChildValue(1);
            var title = kind == "sheet" ? Field("Sheetname") ?? Field("Sheet name") : Field("Reference");
            var label = kind + " " + (string.IsNullOrEmpty(title) ? identity : title) + (Field("Value") is { Length: > 0 } value ? " · " + value : "");
            var offset = Encoding.UTF8.GetByteCount(text.AsSpan(0, node.StartOffset));
            var length = Encoding.UTF8.GetByteCount(text.AsSpan(node.StartOffset, node.EndOffset - node.StartOffset));
            var description = string.Join("; ", (library is null ? [] : new[] { "Library: " + library })
                .Concat(fields.Select(field => field.Name + ": " + field.Value)));
            result.Add(new(source.Name + "#" + kind + ":" + identity, source.Name, kind, label, $"{source.Name}:{node.Line}", node.Line,
                offset, length, ArtifactHash.Compute(bytes.AsSpan(offset, length).ToArray()), description));
        }
        return result;
    }
}

/// <summary>
/// One placed symbol, sheet or footprint as written in an imported source: where it is (line and
/// exact byte span), the hash of that span, and its written fields.
/// </summary>
public sealed record SpecificationCadObservation(
    string Key,
    string SourceName,
    string Kind,
    string Label,
    string Locator,
    int Line,
    int ByteOffset,
    int ByteLength,
    ArtifactHash SpanHash,
    string Description);
