using System.Text;
using TorlaVo.Core.IO;

namespace TorlaVo.Specification;

/// <summary>One external CAD file by its project-relative name, with its exact bytes.</summary>
public sealed record SpecificationCadFile(string Name, byte[] Content)
{
    private const int MaximumBytes = 8_388_608;

    /// <summary>
    /// Reads one KiCad schematic or board of at most 8 MiB: the name must be a supported
    /// project-relative name and the bytes strict UTF-8 that parse as that kind of file.
    /// </summary>
    public static async Task<SpecificationCadFile> ReadAsync(string name, Stream stream, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        SpecificationCadDocument.ValidateName(name);
        using MemoryStream content = new();
        var buffer = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            if (content.Length + read > MaximumBytes) throw new InvalidDataException("Choose a CAD file of at most 8 MiB.");
            await content.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
        }
        var bytes = content.ToArray();
        string text;
        try { text = new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { throw new InvalidDataException($"'{name}' is not UTF-8 text."); }
        var expected = name.EndsWith(".kicad_pcb", StringComparison.OrdinalIgnoreCase) ? "kicad_pcb" : "kicad_sch";
        if (SExprParser.Parse(text).Keyword != expected)
            throw new InvalidDataException($"'{name}' is not a KiCad {(expected == "kicad_pcb" ? "board" : "schematic")}.");
        return new(name, bytes);
    }
}
