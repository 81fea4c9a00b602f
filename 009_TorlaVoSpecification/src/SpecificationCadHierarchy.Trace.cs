/*
 * Traces one pin's net through the sheet hierarchy that the chosen root expands into. Each
 * retained source is parsed once and linked to its child sheets. A net graph is built over the
 * sheet occurrences, and the occurrence list is rebuilt in the graph's numbering to find the
 * focused instance. Symbol pins are matched to observation keys by source name and symbol GUID.
 * The focused pin's net members become sorted endpoints, and the walk's Problems are carried over
 * as limitations.
 */
using System.Text;
using TorlaVo.Core.Erc;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Specification;

public sealed partial class SpecificationCadHierarchy
{
    /// <summary>
    /// Caps both returned lists; the context still reports the full endpoint and limitation counts.
    /// </summary>
    private const int MaximumTraceItems = 16;

    /// <summary>
    /// Traces the focused pin's net through every sheet occurrence under the chosen schematic root,
    /// as KiCad joins wires, labels, power symbols and sheet pins, and lists the pins on it: the
    /// focused pin first, then by instance, reference and pin number.
    /// </summary>
    public SpecificationCadTraceContext RecomputeTraceContext(SpecificationCadTraceFocus focus, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(focus);
        // The root must be set through RootSource and be a schematic; a board root cannot be
        // traced.
        if (_rootSource is null || !IsSchematic(_rootSource)) throw new InvalidDataException("Choose a schematic root to trace a pin.");
        // Each available source is parsed once; every sheet that names it shares that schematic, so
        // repeated sheets become separate occurrences of one sheet as in KiCad.
        var loaded = new Dictionary<string, Schematic>(StringComparer.Ordinal);
        var names = new Dictionary<Schematic, string>(ReferenceEqualityComparer.Instance);
        Schematic? Load(string name)
        {
            if (loaded.TryGetValue(name, out var existing)) return existing;
            var source = _document.Sources.FirstOrDefault(value => value.Name == name);
            if (source is null || !_files.TryGetValue(source.Artifact.RelativePath, out var bytes)) return null;
            // The strict decoder throws on malformed UTF-8 instead of substituting characters.
            var schematic = KicadSchParser.Parse(new UTF8Encoding(false, true).GetString(bytes));
            // The schematic is registered before its child sheets are resolved. A sheet that
            // refers back to a loading source therefore gets the existing schematic instead of
            // recursing without end.
            loaded[name] = schematic;
            names[schematic] = name;
            foreach (var sheet in schematic.Sheets)
                sheet.SubSchematic = ResolveSourceReference(name, sheet.SheetFile, _rootSource!) is { } child ? Load(child) : null;
            return schematic;
        }
        var root = Load(_rootSource) ?? throw new InvalidDataException("The trace root is not retained.");
        token.ThrowIfCancellationRequested();
        var graph = SchematicNetGraph.BuildOccurrences(root, _rootSource);
        token.ThrowIfCancellationRequested();

        // The occurrences in the order the net graph numbers them, each with its KiCad instance path.
        var occurrences = new List<(Schematic Sheet, string Source, string Path, int Parent)>
            { (root, _rootSource, root.HasExplicitUuid ? "/" + root.Uuid : "", -1) };
        // The list grows while it is iterated, so children are appended breadth-first, each with
        // its parent's index.
        for (var index = 0; index < occurrences.Count; index++)
            foreach (var box in occurrences[index].Sheet.Sheets)
            {
                if (box.SubSchematic is not { } child) continue;
                var ancestor = false;
                // Follows the Parent chain up to the root; a child that already appears among its
                // own ancestors adds no occurrence, which stops cyclic sheet references.
                for (var at = index; at >= 0 && !ancestor; at = occurrences[at].Parent) ancestor = ReferenceEquals(occurrences[at].Sheet, child);
                if (ancestor) continue;
                // A path exists only if the parent has one and the sheet has an explicit UUID,
                // e.g. parent "/r" and box id "s" give "/r/s"; otherwise it is "".
                var path = occurrences[index].Path.Length == 0 || !box.HasExplicitUuid ? "" : occurrences[index].Path + "/" + box.Id;
                occurrences.Add((child, names[child], path, index));
            }
        // The focus identifies an instance as source name, "|" and path, compared
        // case-insensitively, e.g. "top.kicad_sch|/r".
        var focused = occurrences.FindIndex(item => string.Equals(item.Source + "|" + item.Path, focus.InstanceId, StringComparison.OrdinalIgnoreCase));
        if (focused < 0) throw new InvalidDataException("The selected sheet instance is not in the traced hierarchy.");

        // The text after the last ':' of a symbol observation key is read as the symbol's GUID;
        // keys without a parseable GUID are dropped.
        var keys = _observations.SelectMany(group => group).Where(item => item.Kind == "symbol")
            .Select(item => (item, Id: Guid.TryParse(item.Key[(item.Key.LastIndexOf(':') + 1)..], out var id) ? id : Guid.Empty))
            .Where(pair => pair.Id != Guid.Empty)
            .ToDictionary(pair => (pair.item.SourceName, pair.Id), pair => pair.item.Key);
        // A pin whose symbol has no matching observation gets an empty key.
        string Key(SchNetPin pin) => keys.GetValueOrDefault((occurrences[pin.SheetIndex].Source, pin.Symbol.Id)) ?? "";
        // Unconnected pins are paired with a null net so that an isolated pin can still be
        // focused.
        var pins = graph.Nets.Values.SelectMany(net => net.Pins.Select(pin => (Net: (SchNet?)net, Pin: pin)))
            .Concat(graph.UnconnectedPins.Select(pin => (Net: (SchNet?)null, Pin: pin))).ToArray();
        var (focusNet, focusPin) = pins.FirstOrDefault(item => item.Pin.SheetIndex == focused && item.Pin.PinNumber == focus.PinNumber &&
            Key(item.Pin) == focus.ObservationKey);
        if (focusPin is null) throw new InvalidDataException("The selected pin is not in the traced hierarchy.");
        token.ThrowIfCancellationRequested();

        SpecificationCadTraceEndpoint Endpoint(SchNetPin pin)
        {
            var (_, source, path, _) = occurrences[pin.SheetIndex];
            return new(path, Key(pin), source, _document.Sources.First(value => value.Name == source).Artifact.ContentHash.ToString(),
                pin.Symbol.DisplayFieldValue(SchSymbol.ReferenceField, path), pin.Symbol.DisplayFieldValue(SchSymbol.ValueField, path),
                pin.PinNumber, pin.LibPin.Name, pin.LibPin.ElectricalType.ToString());
        }
        // With no net, the only endpoint is the focused pin itself.
        var endpoints = (focusNet?.Pins ?? [focusPin])
            .Select(Endpoint)
            .OrderBy(endpoint => endpoint.InstancePath == occurrences[focused].Path && endpoint.ObservationKey == focus.ObservationKey && endpoint.PinNumber == focus.PinNumber ? 0 : 1)
            .ThenBy(endpoint => endpoint.InstancePath, StringComparer.Ordinal)
            .ThenBy(endpoint => endpoint.Reference, StringComparer.Ordinal)
            .ThenBy(endpoint => endpoint.PinNumber, StringComparer.Ordinal)
            .ToArray();
        // Starts from the hierarchy walk's problems; the isolation note goes first.
        var limitations = Problems.ToList();
        if (focusNet is null) limitations.Insert(0, "The pin touches no wire, label, sheet pin or other pin.");
        if (endpoints.Any(endpoint => endpoint.ObservationKey.Length == 0))
            limitations.Add("Some pins belong to symbols without a written identity; their observation keys are empty.");
        return new SpecificationCadTraceContext(SpecificationCadTraceConversation.ProjectionVersion, focus, focusNet?.Name,
            [.. endpoints.Take(MaximumTraceItems)], endpoints.Length, [.. limitations.Take(MaximumTraceItems)], limitations.Count);
    }
}
