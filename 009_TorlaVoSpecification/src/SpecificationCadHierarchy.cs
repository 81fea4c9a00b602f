using System.Text;
using TorlaVo.Core.IO;

namespace TorlaVo.Specification;

/// <summary>
/// The sheet hierarchy of an imported CAD source set, walked from one chosen root: a board is one
/// instance of its footprints; a schematic root is expanded sheet by sheet into instances, each with
/// the KiCad instance path its symbols are annotated under. Missing or unsafe sheets are problems.
/// </summary>
public sealed partial class SpecificationCadHierarchy
{
    private const int MaximumInstances = 256, MaximumDepth = 16;
    private readonly SpecificationCadDocument _document;
    private readonly IReadOnlyDictionary<string, byte[]> _files;
    private readonly ILookup<string, SpecificationCadObservation> _observations;
    private readonly Dictionary<string, SExprNode> _parsed = new(StringComparer.Ordinal);
    private string? _rootSource;

    public SpecificationCadHierarchy(SpecificationCadDocument document, IReadOnlyDictionary<string, byte[]> files,
        IReadOnlyList<SpecificationCadObservation> observations)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _files = files ?? throw new ArgumentNullException(nameof(files));
        _observations = (observations ?? throw new ArgumentNullException(nameof(observations))).ToLookup(item => item.SourceName, StringComparer.Ordinal);
        var referenced = new HashSet<string>(StringComparer.Ordinal);
        foreach (var source in document.Sources.Where(source => IsSchematic(source.Name)))
            foreach (var (file, _, _) in Sheets(source.Name))
                if (ResolveSourceReference(source.Name, file, source.Name) is { } child) referenced.Add(child);
        // Every board is a root; a schematic is a root when no other retained schematic uses it as a sheet.
        RootSources = [.. document.Sources.Select(source => source.Name)
            .Where(name => !IsSchematic(name) || !referenced.Contains(name)).Order(StringComparer.Ordinal)];
    }

    public IReadOnlyList<string> RootSources { get; }

    /// <summary>The chosen root; setting it walks the hierarchy again from there.</summary>
    public string? RootSource
    {
        get => _rootSource;
        set
        {
            if (value is not null && !RootSources.Contains(value, StringComparer.Ordinal))
                throw new ArgumentException("Choose a captured schematic root or board.");
            _rootSource = value;
            Walk();
        }
    }

    public IReadOnlyList<SpecificationCadInstance> Instances { get; private set; } = [];

    /// <summary>What makes the walked hierarchy incomplete.</summary>
    public IReadOnlyList<string> Problems { get; private set; } = [];

    /// <summary>
    /// The source-set name a sheet reference names, resolved as KiCad does against the directory of
    /// the sheet that references it; null when the reference is absolute, leaves the root's
    /// directory, or is not a supported schematic name.
    /// </summary>
    public static string? ResolveSourceReference(string parentName, string? sheetFile, string rootSource)
    {
        ArgumentNullException.ThrowIfNull(parentName);
        ArgumentNullException.ThrowIfNull(rootSource);
        if (string.IsNullOrWhiteSpace(sheetFile)) return null;
        var reference = sheetFile.Replace('\\', '/');
        if (reference.StartsWith('/') || reference.StartsWith('~') || reference.Contains(':')) return null;
        var parts = new List<string>(Directory(parentName).Split('/', StringSplitOptions.RemoveEmptyEntries));
        foreach (var part in reference.Split('/'))
        {
            if (part is "" or ".") continue;
            if (part == "..")
            {
                if (parts.Count == 0) return null;
                parts.RemoveAt(parts.Count - 1);
            }
            else parts.Add(part);
        }
        var name = string.Join('/', parts);
        var rootDirectory = Directory(rootSource);
        if (rootDirectory.Length > 0 && !name.StartsWith(rootDirectory + "/", StringComparison.Ordinal)) return null;
        try { SpecificationCadDocument.ValidateName(name); }
        catch (InvalidDataException) { return null; }
        return IsSchematic(name) ? name : null;
    }

    private void Walk()
    {
        var instances = new List<SpecificationCadInstance>();
        var problems = new List<string>();
        if (_rootSource is null) { Instances = instances; Problems = problems; return; }
        if (!IsSchematic(_rootSource))
        {
            instances.Add(new(_rootSource, "", _rootSource, 0, true, Components(_rootSource, "footprint")));
        }
        else
        {
            var rootUuid = Parse(_rootSource)?.FindChild("uuid")?.GetChildValue(1);
            if (rootUuid is null) problems.Add(_rootSource + " has no root sheet identity; sheet-instance annotations cannot be matched.");
            Visit(_rootSource, rootUuid is null ? "" : "/" + rootUuid, _rootSource, 0, []);
        }
        Instances = instances;
        Problems = problems;

        void Visit(string name, string path, string title, int depth, HashSet<string> active)
        {
            if (instances.Count >= MaximumInstances || depth > MaximumDepth)
            {
                problems.Add("The sheet hierarchy exceeds 256 instances or 16 levels; it was not walked completely.");
                return;
            }
            var available = _document.Sources.Any(source => source.Name == name);
            instances.Add(new(name, path, title, depth, available, available ? Components(name, "symbol") : []));
            if (!available)
            {
                problems.Add($"Sheet {title} uses {name}, which is not in the captured source set; the comparison is incomplete.");
                return;
            }
            active.Add(name);
            foreach (var (file, sheetName, uuid) in Sheets(name))
            {
                var child = ResolveSourceReference(name, file, _rootSource!);
                if (child is null) problems.Add($"Sheet {sheetName} in {name} names '{file}', which cannot be resolved inside the captured source set.");
                else if (active.Contains(child)) problems.Add($"Sheet {sheetName} in {name} refers back to {child}.");
                else Visit(child, path.Length == 0 || uuid is null ? "" : path + "/" + uuid, sheetName, depth + 1, active);
            }
            active.Remove(name);
        }
    }

    private IReadOnlyList<SpecificationCadComponent> Components(string sourceName, string kind) =>
        [.. _observations[sourceName].Where(item => item.Kind == kind).Select(item => new SpecificationCadComponent(item))];

    /// <summary>The sheets a schematic places: file reference, sheet name and sheet identity.</summary>
    private IEnumerable<(string? File, string Name, string? Uuid)> Sheets(string sourceName)
    {
        var root = Parse(sourceName);
        if (root is null) yield break;
        foreach (var sheet in root.FindChildren("sheet"))
        {
            string? Property(params string[] names) => sheet.FindChildren("property")
                .FirstOrDefault(property => names.Contains(property.GetChildValue(1), StringComparer.OrdinalIgnoreCase))?.GetChildValue(2);
            yield return (Property("Sheetfile", "Sheet file"), Property("Sheetname", "Sheet name") ?? "unnamed sheet",
                sheet.FindChild("uuid")?.GetChildValue(1));
        }
    }

    private SExprNode? Parse(string sourceName)
    {
        if (_parsed.TryGetValue(sourceName, out var node)) return node;
        var source = _document.Sources.FirstOrDefault(value => value.Name == sourceName);
        if (source is null || !_files.TryGetValue(source.Artifact.RelativePath, out var bytes)) return null;
        return _parsed[sourceName] = SExprParser.Parse(new UTF8Encoding(false, true).GetString(bytes));
    }

    private static bool IsSchematic(string name) => name.EndsWith(".kicad_sch", StringComparison.OrdinalIgnoreCase);

    private static string Directory(string name) => name.LastIndexOf('/') is var slash and >= 0 ? name[..slash] : "";
}

/// <summary>
/// One placement of a source in the walked hierarchy: the source, the KiCad instance path its
/// symbols are annotated under (empty for a board or when it cannot be known), and its components.
/// </summary>
public sealed record SpecificationCadInstance(
    string SourceName,
    string InstancePath,
    string Title,
    int Depth,
    bool IsAvailable,
    IReadOnlyList<SpecificationCadComponent> Components);

/// <summary>A placed symbol or footprint of an instance, by its observation.</summary>
public sealed record SpecificationCadComponent(SpecificationCadObservation Observation);
