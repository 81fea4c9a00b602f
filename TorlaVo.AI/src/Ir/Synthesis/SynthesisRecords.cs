namespace TorlaVo.AI.Ir.Synthesis;

/// <summary>One part a spec declares with a PART directive: reference, value, symbol and footprint.</summary>
public sealed record SynthesisPart(string RefDes, string Value, string SymbolLibId, string FootprintLibId);

/// <summary>One pin named as refdes.pin in a NET directive.</summary>
public sealed record SynthesisPinRef(string RefDes, string Pin);

/// <summary>A net a spec declares with a NET directive, and the pins it joins.</summary>
public sealed record SynthesisNet(string Name, IReadOnlyList<SynthesisPinRef> Pins);

/// <summary>A rail a spec declares with a RAIL directive, by name and kind.</summary>
public sealed record SynthesisRail(string Name, string Kind)
{
    /// <summary>The kinds a RAIL directive may name: a supply rail or a ground.</summary>
    public static IReadOnlySet<string> Kinds { get; } = new HashSet<string>(StringComparer.Ordinal) { "power", "ground" };
}

/// <summary>
/// A functional block a spec requests with a BLOCK directive: its instance name, the role keyword
/// it is resolved from, an optional '@' anchor the directive names, and whether the resolved block
/// must carry a part of that role (set for bridged centerpiece requirements).
/// </summary>
public sealed record SynthesisBlockRequest(
    string Instance, string RoleKeyword, string? Anchor = null, bool RequireRoleCarrier = false);

/// <summary>How much of a spec's declared parts and nets a design carries; null coverages when the
/// spec declares no parts, with the missing references and net names.</summary>
public sealed record SpecFidelityReport(
    double? Coverage, double? NetRealization, IReadOnlyList<string> MissingParts, IReadOnlyList<string> MissingNets);
