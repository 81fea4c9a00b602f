using System.Text;
using System.Text.Json;
using TorlaVo.AI.Ir.Blocks.Declarative;

namespace TorlaVo.AI.Ir.Synthesis;

/// <summary>What one authoring call gave: the spec the model wrote (null when it declined or the
/// reply did not hold a usable spec) and why it was refused.</summary>
public sealed record BlockAuthorResult(BlockSpec? Spec, string? Refusal);

/// <summary>
/// Asks the model one question per block role: write a declarative block spec (the
/// <c>.block.json</c> shape) for it. The reply is read as a spec and checked against the symbol
/// library (every part's symbol resolves and every pin it wires is a pin of that symbol); a reply
/// that fails is declined, never repaired. The acceptance gate judges an accepted spec afterwards.
/// </summary>
public sealed class BlockAuthor
{
    private readonly Func<string, CancellationToken, Task<string>> _send;
    private readonly IBlockSymbolLookup _symbols;

    public BlockAuthor(Func<string, CancellationToken, Task<string>> send, IBlockSymbolLookup symbols)
    {
        _send = send ?? throw new ArgumentNullException(nameof(send));
        _symbols = symbols ?? throw new ArgumentNullException(nameof(symbols));
    }

    /// <summary>An author with no model behind it: each prompt is written to
    /// <paramref name="transcript"/> and every role is declined.</summary>
    public static BlockAuthor CreateDryRun(StringBuilder transcript, IBlockSymbolLookup symbols)
    {
        ArgumentNullException.ThrowIfNull(transcript);
        return new BlockAuthor((prompt, _) =>
        {
            transcript.AppendLine(prompt);
            return Task.FromResult(string.Empty);
        }, symbols);
    }

    public async Task<BlockAuthorResult> AuthorAsync(string role, string? hints, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(role);
        string reply = await _send(Prompt(role, hints), ct).ConfigureAwait(false);
        int start = reply.IndexOf('{');
        int end = reply.LastIndexOf('}');
        if (start < 0 || end < start) return new(null, "the reply holds no block spec");

        BlockSpec spec;
        try
        {
            spec = BlockSpecSerializer.Deserialize(reply[start..(end + 1)]);
        }
        catch (Exception error) when (error is JsonException or InvalidDataException)
        {
            return new(null, $"the block spec does not parse: {error.Message}");
        }

        if (spec.Parts.Count == 0) return new(null, $"block '{spec.Id}' has no parts");
        foreach (BlockSpecPart part in spec.Parts)
        {
            var symbol = await _symbols.ResolveAsync(part.SymbolQuery ?? part.FallbackSymbolLibId,
                part.FallbackSymbolLibId, ct).ConfigureAwait(false);
            var pins = symbol.SubSymbols.SelectMany(sub => sub.Pins)
                .SelectMany(pin => new[] { pin.Number, pin.Name })
                .ToHashSet(StringComparer.Ordinal);
            string? unknown = part.PinNets.Keys.FirstOrDefault(pin => !pins.Contains(pin));
            if (unknown is not null)
                return new(null, $"part {part.RefPrefix} ({symbol.Name}) has no pin '{unknown}'");
        }

        return new(spec, null);
    }

    private static string Prompt(string role, string? hints)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Write one declarative circuit block for the role: {role}");
        sb.AppendLine("Answer with ONE JSON object (camelCase) and nothing else:");
        sb.AppendLine("{ \"id\", \"title\", \"description\", \"parameters\": [{ \"name\", \"default\" }],");
        sb.AppendLine("  \"ports\": [{ \"name\", \"kind\": \"gpio\"|\"power\"|\"bus\"|\"rail\", \"direction\", \"voltageV\" }],");
        sb.AppendLine("  \"parts\": [{ \"refPrefix\", \"value\", \"symbolQuery\", \"fallbackSymbolLibId\", \"footprintLibId\",");
        sb.AppendLine("             \"pinNets\": { <pin number>: <net token> } }], \"layoutHint\" }");
        sb.AppendLine("Net tokens: $gnd, $vcc, $rail:NAME, port:NAME, local:NAME, nc. Every pin of every part");
        sb.AppendLine("must be named with the symbol's own pin numbers; values may use the parameters.");
        if (!string.IsNullOrWhiteSpace(hints))
        {
            sb.AppendLine("Library symbols and reference blocks you may draw on:");
            sb.AppendLine(hints);
        }

        return sb.ToString();
    }
}
