/*
 * Builds a draft PowerRequirements from a schematic. PrefillFromDesign builds the net hierarchy,
 * runs PowerTreeBuilder with a current lookup chain, and reads any component selections saved in
 * the workflow directory, then passes everything to Prefill. Prefill maps the source first, then
 * indexes converters by output net so AddRails can tell which rails a converter produces, then
 * maps loads. Each mapped item adds entries to one shared provenance list, which is returned with
 * the requirements, in the order source, converters, rails, loads.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Power;
using TorlaVo.Core.Power.Requirements;

namespace TorlaVo.AI.Power;

/// <summary>
/// Turns the resolved schematic design into a pre-filled <see cref="PowerRequirements"/>
/// draft, straight from the netlist and its annotations.
///
/// It confirms nothing and invents nothing. A load gets a <see cref="CurrentProfile"/>
/// only when there is a real current value. Otherwise it is left with
/// <c>Current == null</c>, so the user is asked for it.
/// </summary>
public static class PowerRequirementsPrefill
{
    /// <summary>File holding the persisted component selections, read when prefilling.</summary>
    public const string ComponentSelectionFileName = "component-selection.json";

    /// <summary>
    /// Selection JSON is matched to properties regardless of case, and enums are read from their
    /// string names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions s_readOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Prefill from a resolved schematic. Currents come from the default lookup chain,
    /// or from a chain backed by <paramref name="datasheetTier"/> when one is given.
    /// The component selections persisted in <paramref name="workflowDirectory"/> are
    /// attached to their loads.
    /// </summary>
    public static PowerRequirementsPrefillResult PrefillFromDesign(
        Schematic schematic,
        string? workflowDirectory = null,
        DatasheetCurrentTier? datasheetTier = null)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        // When a datasheet tier is given, the chain is FamilyCurrentHeuristics.Default, then a
        // null middle tier, then the datasheet tier. Otherwise the default chain is used
        // unchanged.
        var lookup = datasheetTier == null
            ? ChainedCurrentLookup.CreateDefault()
            : new ChainedCurrentLookup(FamilyCurrentHeuristics.Default, null, datasheetTier);
        // Nets are flattened out of the hierarchy dictionary into a plain list, which is the form
        // PowerTreeBuilder takes.
        var nets = SchematicNetGraph.BuildHierarchy(schematic).Nets.Values.ToList();
        var tree = PowerTreeBuilder.Build(nets, lookup);
        // A missing or unreadable selection file gives null here, and Prefill then simply attaches
        // no selections.
        return Prefill(tree, TryReadComponentSelection(workflowDirectory));
    }

    /// <summary>Prefill directly from an already-resolved <see cref="PowerTree"/>.</summary>
    public static PowerRequirementsPrefillResult Prefill(
        PowerTree tree,
        ComponentSelectionResult? componentSelection = null)
    {
        ArgumentNullException.ThrowIfNull(tree);
        var provenance = new List<PrefillProvenanceEntry>();
        var requirements = new PowerRequirements { Priorities = PriorityOrdering.Default };
        // The source net is kept so AddRails can leave the source rail out of the downstream
        // rails.
        var sourceNet = tree.Source.Net;

        requirements.Source = BuildSource(tree.Source, provenance);

        // The lookup ignores case so rails match their converter even when the net names differ in
        // case. If two converters share an output net, the later one replaces the earlier.
        var convByOut = new Dictionary<string, ConverterNode>(StringComparer.OrdinalIgnoreCase);
        foreach (var conv in tree.Converters)
        {
            // The provenance key uses the converter reference, or its output net when the
            // reference is empty.
            convByOut[conv.OutNet] = conv;
            provenance.Add(new PrefillProvenanceEntry(
                "converter:" + Identify(conv.Reference, conv.OutNet),
                PrefillSource.PowerTreeTrace,
                FormattableString.Invariant($"{conv.Kind} {conv.InNet}->{conv.OutNet}")));
        }

        AddRails(tree, sourceNet, convByOut, requirements, provenance);
        AddLoads(tree, componentSelection, requirements, provenance);

        return new PowerRequirementsPrefillResult(requirements, provenance);
    }

    /// <summary>Best-effort read of the persisted selections; null when absent/unreadable.</summary>
    public static ComponentSelectionResult? TryReadComponentSelection(string? workflowDirectory)
    {
        // Null or blank directories return null without touching the file system.
        if (string.IsNullOrWhiteSpace(workflowDirectory))
        {
            return null;
        }
        var path = Path.Combine(workflowDirectory, ComponentSelectionFileName);
        if (!File.Exists(path))
        {
            return null;
        }
        try
        {
            // JSON whose content is the literal null also yields null, which callers treat like an
            // absent file.
            return JsonSerializer.Deserialize<ComponentSelectionResult>(File.ReadAllText(path), s_readOptions);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // ── mapping ──────────────────────────────────────────────────────────

    private static PowerSource BuildSource(SourceNode source, List<PrefillProvenanceEntry> provenance)
    {
        var kind = ClassifySource(source.Net);
        var budget = source.VoltageV;
        // Batteries get only a nominal voltage, with min and max left null. Every other kind gets
        // min, nominal and max all equal to the tree's voltage, so a 5V USB source becomes 5/5/5.
        double? vminV = kind == PowerSourceKind.Battery ? null : budget;
        double? vmaxV = kind == PowerSourceKind.Battery ? null : budget;
        provenance.Add(new PrefillProvenanceEntry(
            "source",
            PrefillSource.NetName,
            source.VoltageV is { } v ? FormattableString.Invariant($"input net '{source.Net}' = {v}V ({kind})") : FormattableString.Invariant($"input net '{source.Net}' ({kind})")));
        return new PowerSource(kind, vminV, source.VoltageV, vmaxV);
    }

    private static void AddRails(
        PowerTree tree,
        string sourceNet,
        Dictionary<string, ConverterNode> convByOut,
        PowerRequirements requirements,
        List<PrefillProvenanceEntry> provenance)
    {
        foreach (var rail in tree.Rails)
        {
            // The source rail is the draw base, not a downstream rail to account.
            if (!string.IsNullOrEmpty(sourceNet) && rail.Net.Equals(sourceNet, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            requirements.Rails.Add(new RailRequirement { Net = rail.Net, VoltageV = rail.VoltageV });
            // A rail that some converter outputs is recorded as traced from the power tree. Any
            // other rail is recorded as taken from its net name, with its voltage or "voltage
            // unknown".
            if (convByOut.TryGetValue(rail.Net, out var conv))
            {
                provenance.Add(new PrefillProvenanceEntry(
                    "rail:" + rail.Net,
                    PrefillSource.PowerTreeTrace,
                    FormattableString.Invariant($"produced by {Identify(conv.Reference, rail.Net)} ({conv.Kind})")));
            }
            else
            {
                provenance.Add(new PrefillProvenanceEntry(
                    "rail:" + rail.Net,
                    PrefillSource.NetName,
                    rail.VoltageV is { } v ? FormattableString.Invariant($"net '{rail.Net}' -> {v}V") : FormattableString.Invariant($"net '{rail.Net}' (voltage unknown)")));
            }
        }
    }

    private static void AddLoads(
        PowerTree tree,
        ComponentSelectionResult? componentSelection,
        PowerRequirements requirements,
        List<PrefillProvenanceEntry> provenance)
    {
        var selectionByRef = BuildSelectionIndex(componentSelection);
        foreach (var load in tree.Loads)
        {
            var id = "load:" + load.Reference;
            if (load.CurrentA is { } amps)
            {
                // CurrentProfile is in mA; the single reported figure fills both values.
                var milliamps = amps * 1000.0;
                // A load with no Source gets the enum's default value, which is then mapped and
                // described like any other value.
                var source = load.Source.GetValueOrDefault();
                requirements.Loads.Add(new LoadRequirement
                {
                    Reference = load.Reference,
                    RailNet = load.RailNet,
                    Current = new CurrentProfile(milliamps, milliamps, source, load.CurrentNote)
                });
                provenance.Add(new PrefillProvenanceEntry(id, MapPrefillSource(source), BuildLoadDetail(source, milliamps, load.CurrentNote)));
            }
            else
            {
                // Never invent a current — the user is asked for it.
                requirements.Loads.Add(new LoadRequirement { Reference = load.Reference, RailNet = load.RailNet, Current = null });
                provenance.Add(new PrefillProvenanceEntry(id, PrefillSource.Unresolved, "current unknown — ask the user"));
            }

            // A matching selection only adds a second provenance entry under the same load id; the
            // requirement itself is unchanged. The entry uses the description, or the symbol
            // library when the description is empty.
            if (selectionByRef.TryGetValue(load.Reference, out var chosen))
            {
                provenance.Add(new PrefillProvenanceEntry(
                    id,
                    PrefillSource.ComponentSelection,
                    string.IsNullOrEmpty(chosen.Description) ? chosen.SymbolLib : chosen.Description));
            }
        }
    }

    private static Dictionary<string, SelectedComponent> BuildSelectionIndex(ComponentSelectionResult? componentSelection)
    {
        var map = new Dictionary<string, SelectedComponent>(StringComparer.OrdinalIgnoreCase);
        // A null selection yields an empty index, and components with no reference are skipped.
        foreach (var component in (componentSelection?.Components ?? new List<SelectedComponent>()).Where(c => !string.IsNullOrEmpty(c.Reference)))
        {
            // TryAdd keeps the first component when references repeat, ignoring case.
            map.TryAdd(component.Reference, component);
        }
        return map;
    }

    /// <summary>
    /// The checks run in order, so a net containing both USB and BAT, such as "USB_BAT", is classed
    /// as Usb. Empty and unmatched names fall back to Mains.
    /// </summary>
    private static PowerSourceKind ClassifySource(string net)
    {
        if (string.IsNullOrEmpty(net))
        {
            return PowerSourceKind.Mains;
        }
        if (net.Contains("VBUS", StringComparison.OrdinalIgnoreCase) || net.Contains("USB", StringComparison.OrdinalIgnoreCase))
        {
            return PowerSourceKind.Usb;
        }
        if (net.Contains("BAT", StringComparison.OrdinalIgnoreCase))
        {
            return PowerSourceKind.Battery;
        }
        return PowerSourceKind.Mains;
    }

    /// <summary>
    /// Any CurrentSource other than Estimated or Datasheet is reported as coming from a component
    /// annotation.
    /// </summary>
    private static PrefillSource MapPrefillSource(CurrentSource source)
        => source switch
        {
            CurrentSource.Estimated => PrefillSource.ConsumptionEstimate,
            CurrentSource.Datasheet => PrefillSource.DatasheetLookup,
            _ => PrefillSource.ComponentAnnotation,
        };

    /// <summary>
    /// The note is shown only for estimated and datasheet currents. All other sources produce a
    /// fixed annotation text that leaves the note out.
    /// </summary>
    private static string BuildLoadDetail(CurrentSource source, double milliamps, string? note)
        => source switch
        {
            CurrentSource.Estimated => !string.IsNullOrEmpty(note)
                ? FormattableString.Invariant($"estimated {milliamps}mA — {note}")
                : FormattableString.Invariant($"estimated {milliamps}mA"),
            CurrentSource.Datasheet => !string.IsNullOrEmpty(note)
                ? FormattableString.Invariant($"{milliamps}mA from datasheet — {note}")
                : FormattableString.Invariant($"{milliamps}mA from datasheet"),
            _ => FormattableString.Invariant($"{milliamps}mA from Current annotation"),
        };

    /// <summary>
    /// Returns the reference when it is non-empty, otherwise the fallback, so provenance keys and
    /// details are never blank because of a missing reference.
    /// </summary>
    private static string Identify(string? reference, string fallback)
        => !string.IsNullOrEmpty(reference) ? reference! : fallback;
}
