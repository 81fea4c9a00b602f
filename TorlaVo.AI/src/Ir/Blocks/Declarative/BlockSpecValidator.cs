using TorlaVo.AI.Ir.Specification;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Blocks.Declarative;

/// <summary>One thing a spec got wrong: which item (<c>spec</c>, <c>port:NAME</c>, <c>part[i]:PREFIX</c>...) and why.</summary>
public sealed record BlockSpecRejection(string ItemKey, string Reason);

/// <summary>The validator's verdict on one spec and every rejection behind it.</summary>
public sealed record BlockSpecValidationReport(string BlockId, BlockSpecVerdict Verdict, IReadOnlyList<BlockSpecRejection> Rejected)
{
    public bool IsValid => Verdict == BlockSpecVerdict.Valid;
}

/// <summary>
/// Checks a declarative block spec before it is instantiated and compiled: an id and at least one
/// part; unique parameter and port names and known port kinds; for every part a reference prefix,
/// a value (an expression must evaluate over the parameter defaults), a fallback id in
/// <c>Library:Symbol</c> form, a symbol the lookup resolves, pins that symbol has, and net
/// tokens the instantiation can bind (<c>$gnd</c>, <c>$vcc</c>, <c>nc</c>, <c>port:</c> a declared
/// port, <c>$rail:</c> a declared rail port with a voltage, <c>local:</c> a name).
/// </summary>
public static class BlockSpecValidator
{
    private static readonly HashSet<string> s_portKinds = new(StringComparer.Ordinal)
    {
        PortKind.Gpio, PortKind.Power, PortKind.Bus, PortKind.Rail,
    };

    public static async Task<BlockSpecValidationReport> ValidateAsync(BlockSpec spec, IBlockSymbolLookup symbols, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(symbols);
        var rejected = new List<BlockSpecRejection>();
        if (string.IsNullOrWhiteSpace(spec.Id)) rejected.Add(new("spec", "the block has no id"));
        if (spec.Parts.Count == 0) rejected.Add(new("spec", "the block has no parts"));

        foreach (var name in spec.Parameters.GroupBy(p => p.Name, StringComparer.Ordinal).Where(g => g.Count() > 1).Select(g => g.Key))
            rejected.Add(new($"parameter:{name}", "declared more than once"));
        foreach (var name in spec.Ports.GroupBy(p => p.Name, StringComparer.Ordinal).Where(g => g.Count() > 1).Select(g => g.Key))
            rejected.Add(new($"port:{name}", "declared more than once"));
        foreach (var port in spec.Ports.Where(p => !s_portKinds.Contains(p.Kind)))
            rejected.Add(new($"port:{port.Name}", $"unknown port kind '{port.Kind}'"));

        var ports = spec.Ports.Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
        var rails = spec.Ports.Where(p => p.Kind == PortKind.Rail && p.VoltageV is not null).Select(p => p.Name).ToHashSet(StringComparer.Ordinal);
        var defaults = spec.Parameters.GroupBy(p => p.Name, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Default, StringComparer.Ordinal);

        for (var i = 0; i < spec.Parts.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var part = spec.Parts[i];
            var key = $"part[{i}]:{part.RefPrefix}";
            if (string.IsNullOrWhiteSpace(part.RefPrefix) || !part.RefPrefix.All(char.IsAsciiLetterUpper))
                rejected.Add(new(key, "the reference prefix must be upper-case letters"));
            if (string.IsNullOrWhiteSpace(part.Value))
                rejected.Add(new(key, "the part has no value"));
            else if (BlockExpr.IsExpression(part.Value) && Evaluates(part.Value, defaults) is { } error)
                rejected.Add(new(key, $"the value expression '{part.Value}' does not evaluate: {error}"));
            if (part.FallbackSymbolLibId.Split(':') is not [{ Length: > 0 }, { Length: > 0 }])
                rejected.Add(new(key, $"the fallback symbol '{part.FallbackSymbolLibId}' is not Library:Symbol"));

            foreach (var (pin, token) in part.PinNets)
            {
                if (TokenProblem(token, ports, rails) is { } problem)
                    rejected.Add(new($"{key}.{pin}", problem));
            }

            LibSymbol symbol;
            try
            {
                symbol = await symbols.ResolveAsync(part.SymbolQuery ?? part.FallbackSymbolLibId, part.FallbackSymbolLibId, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or FormatException)
            {
                rejected.Add(new(key, $"no symbol resolves: {ex.Message}"));
                continue;
            }

            var pins = symbol.SubSymbols.SelectMany(sub => sub.Pins)
                .SelectMany(p => new[] { p.Number, p.Name })
                .ToHashSet(StringComparer.Ordinal);
            foreach (var pin in part.PinNets.Keys.Where(p => !pins.Contains(p)))
                rejected.Add(new($"{key}.{pin}", $"symbol {symbol.Name} has no pin '{pin}'"));
        }

        return new BlockSpecValidationReport(
            spec.Id,
            rejected.Count == 0 ? BlockSpecVerdict.Valid : BlockSpecVerdict.Rejected,
            rejected);
    }

    private static string? Evaluates(string value, IReadOnlyDictionary<string, double> parameters)
    {
        try
        {
            BlockExpr.Evaluate(value, parameters);
            return null;
        }
        catch (Exception ex) when (ex is FormatException or KeyNotFoundException or InvalidOperationException or DivideByZeroException)
        {
            return ex.Message;
        }
    }

    /// <summary>Why a pin's net token cannot be bound, or null when it can.</summary>
    private static string? TokenProblem(string token, HashSet<string> ports, HashSet<string> rails) => token switch
    {
        "$gnd" or "$vcc" or "nc" => null,
        _ when token.StartsWith("port:", StringComparison.Ordinal) =>
            ports.Contains(token["port:".Length..]) ? null : $"'{token}' names no declared port",
        _ when token.StartsWith("$rail:", StringComparison.Ordinal) =>
            rails.Contains(token["$rail:".Length..]) ? null : $"'{token}' names no declared rail port with a voltage",
        _ when token.StartsWith("local:", StringComparison.Ordinal) =>
            token.Length > "local:".Length ? null : "'local:' needs a name",
        _ => $"unknown net token '{token}'",
    };
}
