using System.Globalization;
using TorlaVo.Core.Power;
using TorlaVo.Core.Power.Decoupling;
using TorlaVo.Core.Power.Selection;

namespace TorlaVo.AI.Power;

/// <summary>The decoupling one rail still needs.</summary>
public sealed record RailDecouplingPlan(string RailNet, IReadOnlyList<DecouplingItem> Items);

/// <summary>
/// One planned power rail: the converter reference that makes it, its output, input and ground
/// nets, the converter kind and domain, the preferred part, its operating point (volts, amps), the
/// block instance that owns it, the heavy load it feeds and its decoupling. A generic topology part
/// the chosen regulator replaces is named by <see cref="ReplacePartRefDes"/>.
/// </summary>
public sealed record PowerRailPlan(
    string Reference,
    string RailNet,
    string InputNet,
    string GroundNet,
    ConverterKind Kind,
    string DomainKey,
    string? PreferredPartMpn,
    double InputVoltage,
    double OutputVoltage,
    double OutputCurrent,
    string OwningBlockInstanceId,
    string? HeavyLoadRefDes,
    IReadOnlyList<RailDecouplingPlan> Decoupling)
{
    public string? ReplacePartRefDes { get; init; }
}

/// <summary>The planned rails of a design's power domain.</summary>
public sealed class PowerDomainPlan
{
    public List<PowerRailPlan> Rails { get; } = [];
}

/// <summary>Where a selected regulator is materialized: its converter reference, nets, owning block, the part it replaces and its operating point.</summary>
public sealed record ConverterSite(
    string Reference,
    string InNet,
    string OutNet,
    string GndNet,
    string BlockInstance,
    string? ReplacePartRefDes,
    double VinV,
    double VoutV,
    double IoutA);

/// <summary>One regulator to materialize: the selection's solution at its site.</summary>
public sealed record ConverterMaterializationJob(RegulatorSolution Solution, ConverterSite Site);

/// <summary>
/// Hands out reference designators not yet on the design: for a prefix, the lowest number above
/// every one already used with it (so a removed part's designator is never reused).
/// </summary>
public sealed class RefDesAllocator
{
    private readonly Dictionary<string, int> _highest = new(StringComparer.Ordinal);

    public RefDesAllocator(IEnumerable<string> existing)
    {
        ArgumentNullException.ThrowIfNull(existing);
        foreach (string refDes in existing)
        {
            int digits = refDes.Length;
            while (digits > 0 && char.IsAsciiDigit(refDes[digits - 1]))
            {
                digits--;
            }

            if (digits < refDes.Length &&
                int.TryParse(refDes[digits..], NumberStyles.None, CultureInfo.InvariantCulture, out int number))
            {
                string prefix = refDes[..digits];
                _highest[prefix] = Math.Max(_highest.GetValueOrDefault(prefix), number);
            }
        }
    }

    public string Next(string prefix)
    {
        ArgumentNullException.ThrowIfNull(prefix);
        int next = _highest.GetValueOrDefault(prefix) + 1;
        _highest[prefix] = next;
        return prefix + next.ToString(CultureInfo.InvariantCulture);
    }
}
