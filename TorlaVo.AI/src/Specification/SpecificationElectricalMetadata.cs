using TorlaVo.AI.Ir;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Editing;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>
/// Writes the identity of each accepted part of a frozen specification onto what generation makes
/// of it, under the field names the specification's artifact evaluation reads back:
/// <c>TorlaVoPartId</c>, <c>MPN</c>, <c>TorlaVoBindingPolicy</c> and <c>TorlaVoGenericPolicy</c>
/// (an absent part number or generic policy is written as an empty value). Parts are matched by
/// their accepted reference. A workflow with no specification run binding is left unchanged.
/// </summary>
internal static class SpecificationElectricalMetadata
{
    internal const string PartIdField = "TorlaVoPartId";
    internal const string MpnField = "MPN";
    internal const string BindingPolicyField = "TorlaVoBindingPolicy";
    internal const string GenericPolicyField = "TorlaVoGenericPolicy";

    /// <summary>Puts the fields on the assembled design's parts as hidden symbol fields.</summary>
    public static void ApplyDesign(DesignWorkflow workflow, BoardDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        var fields = Read(workflow);
        foreach (var part in design.Parts)
            if (fields.TryGetValue(part.RefDes, out var values))
                foreach (var (name, value) in values)
                    part.HiddenFields[name] = value;
    }

    /// <summary>
    /// Puts the fields on the compiled schematic's symbols, in the root file and every sheet file
    /// it reaches, and rewrites each file whose symbols changed.
    /// </summary>
    public static void ApplySchematic(DesignWorkflow workflow, string schematicPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(schematicPath);
        var fields = Read(workflow);
        if (fields.Count == 0) return;
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var pending = new Queue<string>([Path.GetFullPath(schematicPath)]);
        while (pending.TryDequeue(out var path))
        {
            if (!visited.Add(path) || !File.Exists(path)) continue;
            var schematic = KicadSchParser.ParseFile(path);
            var changed = false;
            foreach (var symbol in schematic.Symbols)
                if (fields.TryGetValue(symbol.Reference, out var values))
                    foreach (var (name, value) in values)
                        changed |= SetField(symbol, name, value);
            if (changed) KicadSchSerializer.SerializeToFile(schematic, path);
            var directory = Path.GetDirectoryName(path)!;
            foreach (var sheet in schematic.Sheets.Where(sheet => !string.IsNullOrEmpty(sheet.SheetFile)))
                pending.Enqueue(Path.GetFullPath(Path.Combine(directory, sheet.SheetFile)));
        }
    }

    /// <summary>
    /// Puts the fields on the board's footprints as one undoable step of <paramref name="history"/>
    /// and writes the board back to <paramref name="boardPath"/> when a footprint changed.
    /// </summary>
    public static void ApplyBoard(DesignWorkflow workflow, Board board, string boardPath, EditHistory history)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentException.ThrowIfNullOrWhiteSpace(boardPath);
        ArgumentNullException.ThrowIfNull(history);
        var fields = Read(workflow);
        var edits = new List<(Footprint Footprint, string Name, string Value)>();
        foreach (var footprint in board.Footprints)
            if (fields.TryGetValue(footprint.Reference, out var values))
                foreach (var (name, value) in values)
                    if (footprint.Fields.GetValueOrDefault(name) != value)
                        edits.Add((footprint, name, value));
        if (edits.Count == 0) return;
        history.Execute(new SetFootprintFieldsCommand(edits));
        KicadPcbSerializer.SerializeToFile(board, boardPath);
    }

    /// <summary>The fields of each accepted part, by its accepted reference; empty when the workflow is no bound run.</summary>
    private static Dictionary<string, IReadOnlyList<(string Name, string Value)>> Read(DesignWorkflow workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        var fields = new Dictionary<string, IReadOnlyList<(string Name, string Value)>>(StringComparer.Ordinal);
        var baseline = SpecificationRunBinding.Read(workflow);
        if (baseline is null) return fields;
        var parts = baseline.Snapshot.Root.LogicalDesignGraph.Parts.ToDictionary(part => part.Id);
        foreach (var identity in SpecificationElectricalReader.Read(baseline.Snapshot).SelectMany(receipt => receipt.Parts))
        {
            if (!parts.TryGetValue(identity.PartId, out LogicalPartBinding? part))
                throw new InvalidDataException("The accepted circuit names a part the frozen design does not hold: " + identity.Reference);
            fields.Add(identity.Reference,
            [
                (PartIdField, part.Id.ToString()),
                (MpnField, part.ManufacturerPartNumber ?? ""),
                (BindingPolicyField, part.BindingPolicy),
                (GenericPolicyField, part.GenericPolicy ?? ""),
            ]);
        }
        return fields;
    }

    private static bool SetField(SchSymbol symbol, string name, string value)
    {
        var field = symbol.Fields.Find(field => field.Name == name);
        if (field is null)
        {
            symbol.Fields.Add(new SchField { Name = name, Value = value, Position = symbol.Position, IsHidden = true });
            return true;
        }
        if (field.Value == value) return false;
        field.Value = value;
        return true;
    }

    /// <summary>Sets footprint fields; undo restores each field's earlier value or removes the field it added.</summary>
    private sealed class SetFootprintFieldsCommand(IReadOnlyList<(Footprint Footprint, string Name, string Value)> edits) : IEditCommand
    {
        private readonly List<(Footprint Footprint, string Name, string? Old)> _previous = [];

        public string Description => "Apply specification part metadata";

        public void Execute()
        {
            _previous.Clear();
            foreach (var (footprint, name, value) in edits)
            {
                _previous.Add((footprint, name, footprint.Fields.TryGetValue(name, out var old) ? old : null));
                footprint.Fields[name] = value;
            }
        }

        public void Undo()
        {
            for (var index = _previous.Count - 1; index >= 0; index--)
            {
                var (footprint, name, old) = _previous[index];
                if (old is null) footprint.Fields.Remove(name);
                else footprint.Fields[name] = old;
            }
        }
    }
}
