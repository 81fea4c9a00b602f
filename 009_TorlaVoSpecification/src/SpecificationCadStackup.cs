/*
 * Reads the physical stack a KiCad board writes in its setup section into stack rows and
 * board-level facts, and turns an accepted reading into an editable physical stack. Read decodes
 * the bytes as strict UTF-8 s-expressions and maps each stack row's type to a layer kind. Along
 * the way it collects issues that block use and notes that only ask for review, and takes copper
 * roles from the board's layers list. ToIntent needs a reading that CanUse accepts and can merge
 * it with a saved stack. A saved row matching on kind and board layer passes on its id and plane
 * net, and a Ground role where the board says Power; other rows get ids derived from the board's
 * hash.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.IO;

namespace TorlaVo.Specification;

/// <summary>
/// The physical stack written in a retained KiCad board's setup: each stack row as a physical layer,
/// the board-level process facts, and what prevents it from being used as a starting point.
/// </summary>
public sealed class SpecificationCadStackup
{
    /// <summary>
    /// The constructor is private, so instances come only from Read.
    /// </summary>
    private SpecificationCadStackup() { }

    public IReadOnlyList<SpecificationCadStackLayer> Layers { get; private init; } = [];
    /// <summary>Ambiguous or unsupported written fields; any one of them blocks use.</summary>
    public IReadOnlyList<string> Issues { get; private init; } = [];
    /// <summary>Written facts the physical stack does not carry, shown for review.</summary>
    public IReadOnlyList<string> Notes { get; private init; } = [];
    public int? CopperCount { get; private init; }
    public decimal? ThicknessMm { get; private init; }
    public string? CopperFinish { get; private init; }
    public bool? DielectricConstraints { get; private init; }
    public string? EdgeConnectorConstraint { get; private init; }
    public bool? EdgePlating { get; private init; }
    /// <summary>
    /// A reading is usable only with at least one row and no issues; notes never block use.
    /// </summary>
    public bool CanUse => Issues.Count == 0 && Layers.Count > 0;

    /// <summary>Reads the stack of a .kicad_pcb file from its exact bytes.</summary>
    public static SpecificationCadStackup Read(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // The decoder throws on invalid UTF-8 instead of substituting characters, so a damaged
        // file fails rather than yielding altered layer names.
        var root = SExprParser.Parse(new UTF8Encoding(false, true).GetString(bytes));
        if (root.Keyword != "kicad_pcb") throw new InvalidDataException("Choose a KiCad board to read its physical stack.");
        var issues = new List<string>();
        var notes = new List<string>();
        // Only layers whose name ends in ".Cu" are kept, each mapped to its declared type such as
        // "signal". ToDictionary throws if a copper name repeats, and the dictionary's size
        // becomes CopperCount.
        var copperTypes = (root.FindChild("layers")?.Children ?? []).Where(layer => layer.IsList && layer.GetChildValue(1)?.EndsWith(".Cu", StringComparison.Ordinal) == true)
            .ToDictionary(layer => layer.GetChildValue(1)!, layer => layer.GetChildValue(2), StringComparer.Ordinal);
        var stackup = root.FindChild("setup")?.FindChild("stackup");
        // Without a stackup node the loop below yields no rows, and this issue keeps CanUse false.
        if (stackup is null) issues.Add("The board has no written physical stack.");
        var rows = new List<SpecificationCadStackLayer>();
        foreach (var layer in stackup?.FindChildren("layer") ?? [])
        {
            var name = layer.GetChildValue(1) ?? "";
            var type = Text(layer, "type") ?? "";
            // Mask, paste and silk types are matched by suffix, so a sided type such as "Top
            // Solder Mask" maps to SolderMask.
            string? kind = type switch
            {
                "copper" => "Copper",
                "core" => "DielectricCore",
                "prepreg" => "DielectricPrepreg",
                _ when type.EndsWith("Solder Mask", StringComparison.Ordinal) => "SolderMask",
                _ when type.EndsWith("Solder Paste", StringComparison.Ordinal) => "SolderPaste",
                _ when type.EndsWith("Silk Screen", StringComparison.Ordinal) => "SilkScreen",
                _ => null
            };
            // The unsupported row is skipped, but its issue blocks use of the whole reading.
            if (kind is null) { issues.Add($"Stack row {name} has the unsupported type '{type}'."); continue; }
            if (layer.FindChildren("addsublayer").Any()) issues.Add($"Stack row {name} has dielectric sublayers; review them as separate rows.");
            var thicknessNode = layer.FindChild("thickness");
            // Paste and silk rows with no readable thickness count as 0; other kinds stay null. A
            // non-numeric value still records an issue through Number.
            var thickness = Number(layer, "thickness", issues) ?? (kind is "SolderPaste" or "SilkScreen" ? 0m : null);
            string? role = null;
            if (kind == "Copper")
            {
                // Only "signal" and "power" give a role. Any other or missing declaration leaves
                // the role null and adds a note rather than an issue.
                role = copperTypes.GetValueOrDefault(name) switch { "signal" => "Signal", "power" => "Power", _ => null };
                if (role is null) notes.Add($"Copper layer {name} is declared '{copperTypes.GetValueOrDefault(name) ?? "undeclared"}'; choose its role.");
            }
            // Dielectric rows carry no board layer name. The locked flag comes from any value
            // after the number, as in (thickness 0.1 locked).
            var value = new SpecificationPhysicalLayer("", kind, kind is "DielectricCore" or "DielectricPrepreg" ? null : name, role, null, thickness,
                thicknessNode?.Children.Skip(2).Any(child => child.Value == "locked") == true, Text(layer, "material"),
                Number(layer, "epsilon_r", issues), Number(layer, "loss_tangent", issues), Text(layer, "color"), []);
            // Index counts accepted rows only, so a skipped row does not advance it.
            rows.Add(new SpecificationCadStackLayer(rows.Count, name, type, value));
        }
        string? edge = null;
        // With a stackup, a missing edge_connector means "None" and an unrecognised value gives
        // null; without a stackup the constraint stays null.
        if (stackup?.FindChild("edge_connector") is { } connector)
            edge = connector.GetChildValue(1) switch { "yes" => "InUse", "bevelled" => "Bevelled", _ => null };
        else if (stackup is not null) edge = "None";
        if (stackup?.FindChild("castellated_pads") is { } castellated && castellated.GetChildValue(1) == "yes")
            notes.Add("Castellated pads are declared.");
        var general = root.FindChild("general");
        return new SpecificationCadStackup
        {
            Layers = rows,
            Issues = issues.Distinct(StringComparer.Ordinal).ToArray(),
            Notes = notes,
            CopperCount = copperTypes.Count == 0 ? null : copperTypes.Count,
            ThicknessMm = general is null ? null : Number(general, "thickness", issues),
            CopperFinish = stackup is null ? null : Text(stackup, "copper_finish"),
            DielectricConstraints = stackup is null ? null : Flag(stackup, "dielectric_constraints"),
            EdgeConnectorConstraint = edge,
            EdgePlating = stackup is null ? null : Flag(stackup, "edge_plating")
        };
    }

    /// <summary>
    /// The written stack as an editable physical stack citing its board. Rows keep the identity of
    /// the saved row with the same layer and kind, and a saved ground role or plane net stays where
    /// the board only declares a power layer.
    /// </summary>
    public SpecificationPhysicalStackup ToIntent(ArtifactRef source, SpecificationPhysicalStackup? saved)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (!CanUse) throw new InvalidOperationException("Review the written stack before using it.");
        var used = new HashSet<string>(StringComparer.Ordinal);
        var layers = Layers.Select(row =>
        {
            // Each saved row is claimed once, so two dielectric rows of the same kind, both with a
            // null board layer, pair with saved rows in order.
            var prior = saved?.Layers.FirstOrDefault(layer => layer.Kind == row.Value.Kind && layer.BoardLayer == row.Value.BoardLayer && !used.Contains(layer.Id));
            // A new id is the first 32 lowercase hex characters of SHA-256 over
            // "contentHash/index/name", so rereading the same board gives the same ids.
            var id = prior?.Id ?? Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
                source.ContentHash + "/" + row.Index.ToString(CultureInfo.InvariantCulture) + "/" + row.Name)))[..32];
            used.Add(id);
            // A saved Ground survives only where the board declares Power; otherwise the board's
            // role wins.
            var role = prior?.CopperRole == "Ground" && row.Value.CopperRole == "Power" ? "Ground" : row.Value.CopperRole;
            return row.Value with { Id = id, CopperRole = role, PlaneNetName = prior?.PlaneNetName, Sources = [source] };
        }).ToArray();
        // Any saved citation of this same source is dropped and the source is appended last, so it
        // appears once.
        var sources = (saved?.Sources ?? []).Where(value => !SpecificationMeasurement.SameSource(value, source)).Append(source).ToArray();
        var result = new SpecificationPhysicalStackup("torlavo.specification.physical-stackup.v1", layers, CopperFinish,
            DielectricConstraints, EdgeConnectorConstraint, EdgePlating, sources);
        result.Validate();
        return result;
    }

    private static string? Text(SExprNode node, string keyword) => node.FindChild(keyword)?.GetChildValue(1);

    private static bool? Flag(SExprNode node, string keyword) => Text(node, keyword) switch { "yes" => true, "no" => false, _ => null };

    private static decimal? Number(SExprNode node, string keyword, List<string> issues)
    {
        if (Text(node, keyword) is not { } text) return null;
        // Invariant culture without thousands or whitespace styles, so "1.6" and "1.6e0" parse
        // while "1,6" becomes an issue.
        if (decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var value))
            return value;
        issues.Add($"The written {keyword} '{text}' is not a number.");
        return null;
    }
}

/// <summary>One written stack row: its position, KiCad name and type, and the physical layer it describes.</summary>
public sealed record SpecificationCadStackLayer(int Index, string Name, string Type, SpecificationPhysicalLayer Value);
