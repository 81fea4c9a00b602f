using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Power.Materialization;

namespace TorlaVo.AI.Power.Materialization;

/// <summary>Whether a regulator symbol may be placed, and why not.</summary>
public sealed record SymbolValidation(IReadOnlyList<string> Problems)
{
    public bool IsValid => Problems.Count == 0;
}

/// <summary>
/// Proves a resolved regulator symbol against the request before it is placed: every requested
/// role has a pin, the supply, output and ground roles sit on distinct pins, and a symbol that
/// was synthesized rather than taken from a library declares its supply and ground as power
/// inputs and its output as a power output (a library symbol's pin types are the library's).
/// </summary>
public static class RegulatorSymbolValidator
{
    public static SymbolValidation Validate(LibSymbol symbol, SymbolRequest request, SymbolOrigin origin)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(request);
        List<string> problems = [];
        IReadOnlyDictionary<RegulatorPinRole, LibSymbolPin> roles = RegulatorPinMapper.Map(symbol);
        if (!RegulatorPinMapper.Pins(symbol).Any())
            problems.Add("the symbol has no pins");

        foreach (RegulatorPinRole role in request.RequiredRoles.Distinct())
        {
            if (!roles.ContainsKey(role))
                problems.Add($"no {role} pin");
        }

        var core = new[] { RegulatorPinRole.Vin, RegulatorPinRole.Vout, RegulatorPinRole.Gnd }
            .Where(roles.ContainsKey)
            .GroupBy(r => roles[r].Number, StringComparer.Ordinal)
            .Where(g => g.Count() > 1);
        foreach (var shared in core)
            problems.Add($"pin {shared.Key} serves {string.Join(" and ", shared)}");

        if (origin == SymbolOrigin.Synthesized)
        {
            Expect(RegulatorPinRole.Vin, PinElectricalType.PowerIn);
            Expect(RegulatorPinRole.Gnd, PinElectricalType.PowerIn);
            Expect(RegulatorPinRole.Vout, PinElectricalType.PowerOut);
        }
        return new SymbolValidation(problems);

        void Expect(RegulatorPinRole role, PinElectricalType type)
        {
            if (roles.TryGetValue(role, out LibSymbolPin? pin) && pin.ElectricalType != type)
                problems.Add($"synthesized {role} pin {pin.Number} is {pin.ElectricalType}, not {type}");
        }
    }
}
