using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.AI.Ir.Blocks.Declarative;

/// <summary>Reads and writes a <see cref="BlockSpec"/> as a <c>.block.json</c> file (camelCase JSON).</summary>
public static class BlockSpecSerializer
{
    private static readonly JsonSerializerOptions s_options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>Parses a spec from JSON text.</summary>
    public static BlockSpec Deserialize(string json) =>
        JsonSerializer.Deserialize<BlockSpec>(json, s_options)
        ?? throw new InvalidDataException("The block spec JSON is null.");

    /// <summary>Writes <paramref name="spec"/> to <paramref name="path"/>, creating its folder.</summary>
    public static async Task WriteAsync(BlockSpec spec, string path, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(spec);
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(spec, s_options), ct).ConfigureAwait(false);
    }

    /// <summary>Reads the spec at <paramref name="path"/>, or null when no file is there.</summary>
    public static async Task<BlockSpec?> TryReadAsync(string path, CancellationToken ct = default)
    {
        if (!File.Exists(path))
            return null;
        return Deserialize(await File.ReadAllTextAsync(path, ct).ConfigureAwait(false));
    }
}
