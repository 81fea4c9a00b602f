using System.Globalization;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>
/// The detailed physical stack, front to back, with the process facts generation needs and the
/// sources cited for the whole stack. Unknown values stay null until they are decided.
/// </summary>
public sealed record SpecificationPhysicalStackup(
    string Schema,
    IReadOnlyList<SpecificationPhysicalLayer> Layers,
    string? CopperFinish,
    bool? DielectricConstraints,
    string? EdgeConnectorConstraint,
    bool? EdgePlating,
    IReadOnlyList<ArtifactRef> Sources)
{
    /// <summary>The layer kinds a row may take; Undecided keeps the row open.</summary>
    public static IReadOnlyList<string> Kinds { get; } =
        ["Undecided", "Copper", "DielectricCore", "DielectricPrepreg", "SolderMask", "SolderPaste", "SilkScreen"];

    /// <summary>The roles a copper row may take.</summary>
    public static IReadOnlyList<string> CopperRoles { get; } = ["Signal", "Ground", "Power"];

    /// <summary>The edge-connector treatments a stack may name.</summary>
    public static IReadOnlyList<string> EdgeConnectorConstraints { get; } = ["None", "InUse", "Bevelled"];

    /// <summary>Every cited source of the stack and of its rows.</summary>
    [JsonIgnore]
    public IEnumerable<ArtifactRef> AllSources => Sources.Concat(Layers.SelectMany(layer => layer.Sources));

    /// <summary>Checks the rows and wording; open values are allowed. Throws ArgumentException on the first fault.</summary>
    public void Validate()
    {
        if (Schema != "torlavo.specification.physical-stackup.v1") throw new ArgumentException("Unsupported physical stack schema.");
        if (Layers is null || Layers.Count > 128 || Layers.Any(layer => layer is null))
            throw new ArgumentException("A physical stack supports up to 128 rows.");
        if (Sources is null || Sources.Any(source => source is null)) throw new ArgumentException("Cite physical stack sources by their retained files.");
        if (Layers.Select(layer => layer.Id).Distinct(StringComparer.Ordinal).Count() != Layers.Count)
            throw new ArgumentException("Each physical stack row needs its own identity.");
        if (CopperFinish?.Length > 200) throw new ArgumentException("The copper finish must contain at most 200 characters.");
        if (EdgeConnectorConstraint is not null && !EdgeConnectorConstraints.Contains(EdgeConnectorConstraint))
            throw new ArgumentException("Choose None, InUse or Bevelled for the edge connector treatment.");
        foreach (var layer in Layers) layer.Validate();
    }

    /// <summary>
    /// The choices still open before generation can use the stack, worded for the author; empty
    /// when the stack is complete for the given copper count and finished thickness.
    /// </summary>
    public IReadOnlyList<string> ReviewItems(int? copperCount, decimal? thickness)
    {
        var items = new List<string>();
        if (copperCount is null) items.Add("Decide the copper-layer count.");
        if (thickness is null) items.Add("Decide the finished board thickness.");
        if (Layers.Count == 0) items.Add("Add the physical layers from the front of the board to the back.");
        for (var index = 0; index < Layers.Count; index++)
        {
            var layer = Layers[index];
            var label = $"Layer {(index + 1).ToString(CultureInfo.InvariantCulture)}";
            if (layer.Kind == "Undecided") items.Add(label + ": choose what this layer is.");
            if (layer.ThicknessMm is null) items.Add(label + ": enter its finished thickness.");
            if (layer.Kind == "Copper" && layer.CopperRole is null) items.Add(label + ": choose its copper role.");
            if (layer.Kind == "Copper" && layer.BoardLayer is null) items.Add(label + ": name its board copper layer.");
        }
        var copper = Layers.Where(layer => layer.Kind == "Copper").Select(layer => layer.BoardLayer).ToArray();
        if (copperCount is { } count && count is >= 1 and <= 32 && (count == 1 || count % 2 == 0) &&
            !copper.SequenceEqual(SpecificationBoardSetup.LayerKeys(count)))
            items.Add($"The copper rows must be {string.Join(", ", SpecificationBoardSetup.LayerKeys(count))} from front to back.");
        if (thickness is { } total && Layers.Count > 0 && Layers.All(layer => layer.ThicknessMm is not null) &&
            Layers.Sum(layer => layer.ThicknessMm!.Value) is var sum && sum != total)
            items.Add($"The rows add up to {sum.ToString("G29", CultureInfo.InvariantCulture)} mm, not the {total.ToString("G29", CultureInfo.InvariantCulture)} mm board thickness.");
        if (CopperFinish is null) items.Add("Decide the copper finish.");
        if (DielectricConstraints is null) items.Add("Decide whether the dielectric values are constraints.");
        if (EdgeConnectorConstraint is null) items.Add("Decide the edge connector treatment.");
        if (EdgePlating is null) items.Add("Decide whether the board edge is plated.");
        if (!AllSources.Any()) items.Add("Cite the source of the physical stack.");
        return items;
    }

    /// <summary>Requires every cited source to be retained in the revision with its exact bytes.</summary>
    public void RequireRetainedSources(IReadOnlyDictionary<string, byte[]> files, DesignRevisionRoot root)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(root);
        foreach (var source in AllSources)
            if (!files.TryGetValue(source.RelativePath, out var bytes) || ArtifactHash.Compute(bytes) != source.ContentHash)
                throw new InvalidDataException("A cited physical stack source is missing from this revision or changed.");
    }
}

/// <summary>
/// One physical stack row: its kind, the board copper layer it is (for copper), the copper role and
/// plane net, and its finished thickness and material values, each null while undecided.
/// </summary>
public sealed record SpecificationPhysicalLayer(
    string Id,
    string Kind,
    string? BoardLayer,
    string? CopperRole,
    string? PlaneNetName,
    decimal? ThicknessMm,
    bool ThicknessLocked,
    string? Material,
    decimal? EpsilonR,
    decimal? LossTangent,
    string? Color,
    IReadOnlyList<ArtifactRef> Sources)
{
    /// <summary>Checks the kind, role and numeric ranges of the row.</summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Id) || Id.Length > 100) throw new ArgumentException("Each physical stack row needs an identity.");
        if (!SpecificationPhysicalStackup.Kinds.Contains(Kind)) throw new ArgumentException("Choose a listed physical layer type.");
        if (CopperRole is not null && (Kind != "Copper" || !SpecificationPhysicalStackup.CopperRoles.Contains(CopperRole)))
            throw new ArgumentException("Only copper rows take a Signal, Ground or Power role.");
        if (PlaneNetName is not null && (Kind != "Copper" || PlaneNetName.Length > 200))
            throw new ArgumentException("Only copper rows name a plane net, in at most 200 characters.");
        if (BoardLayer?.Length > 40 || Material?.Length > 200 || Color?.Length > 100)
            throw new ArgumentException("Shorten the physical layer wording.");
        if (ThicknessMm is < 0 or > 10m) throw new ArgumentException("A physical layer's thickness must lie between 0 and 10 mm.");
        if (EpsilonR is { } epsilon && (epsilon < 1 || epsilon > 100)) throw new ArgumentException("Relative permittivity must lie between 1 and 100.");
        if (LossTangent is < 0 or > 1) throw new ArgumentException("A loss tangent must lie between 0 and 1.");
        if (Sources is null || Sources.Any(source => source is null)) throw new ArgumentException("Cite row sources by their retained files.");
    }
}
