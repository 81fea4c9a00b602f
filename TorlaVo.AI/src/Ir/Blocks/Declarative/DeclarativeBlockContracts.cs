/*
 * Shared vocabulary for declarative circuit blocks: readability and verdict states, an
 * asynchronous resolver from a symbol query to a library symbol, and string constants naming port
 * kinds.
 */
using System.Text.Json.Serialization;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Blocks.Declarative;

/// <summary>
/// The converter writes and reads member names rather than integers, so renaming a member changes
/// its JSON form.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<BlockProtectedReadabilityState>))]
public enum BlockProtectedReadabilityState
{
    Unknown,
    Clean,
    Failed,
}

public enum BlockSpecVerdict
{
    Valid,
    Rejected,
}

public interface IBlockSymbolLookup
{
    Task<LibSymbol> ResolveAsync(string symbolQuery, string fallbackSymbolLibId, CancellationToken ct);
}

public static class PortKind
{
    public const string Gpio = "gpio";
    public const string Power = "power";
    public const string Bus = "bus";
    public const string Rail = "rail";
}
