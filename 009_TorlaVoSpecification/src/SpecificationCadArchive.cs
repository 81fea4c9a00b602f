/*
 * Returns the parsed CAD sources for an uploaded name and stream. A name not ending in .zip is
 * handed straight to the single-file parser and comes back as a one-item list. A ZIP is first
 * copied into memory under an 8 MiB cap, then scanned for .kicad_sch and .kicad_pcb entries. Each
 * of those entries is parsed through the same single-file path, with limits on entry count, file
 * count and total expanded size. The full list goes to SpecificationCadDocument.Capture only after
 * every entry has been read.
 */
using System.IO;
using System.IO.Compression;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Specification;

/// <summary>
/// Reads a single CAD file, or the KiCad board and schematic entries of a source ZIP of at most 8 MiB.
/// CAD entries are read through the same parser used for a single CAD file.
/// </summary>
public static class SpecificationCadArchive
{
    public static async Task<IReadOnlyList<SpecificationCadFile>> ReadAsync(string name, Stream stream, CancellationToken token = default)
    {
        if (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            return [await SpecificationCadFile.ReadAsync(name, stream, token).ConfigureAwait(false)];
        using MemoryStream content = new();
        // The size is checked before each write, so the buffered copy never grows past 8,388,608
        // bytes, and an oversized upload fails while it is still being read.
        byte[] buffer = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            if (content.Length + read > 8_388_608)
                throw new InvalidDataException("Choose a source ZIP of at most 8 MiB.");
            await content.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
        }
        // The copy leaves the position at the end, so it is rewound before ZipArchive reads the
        // central directory.
        content.Position = 0;
        using ZipArchive archive = new(content, ZipArchiveMode.Read);
        if (archive.Entries.Count > 2048)
            throw new InvalidDataException("The source ZIP contains too many entries.");
        List<SpecificationCadFile> result = [];
        long total = 0;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            token.ThrowIfCancellationRequested();
            // Backslash separators are turned into forward slashes first, so the suffix test and
            // ValidateName both see one path form.
            string path = entry.FullName.Replace('\\', '/');
            if (!path.EndsWith(".kicad_sch", StringComparison.OrdinalIgnoreCase) &&
                !path.EndsWith(".kicad_pcb", StringComparison.OrdinalIgnoreCase))
                continue;
            SpecificationCadDocument.ValidateName(path);
            // The entry's declared uncompressed length is tested against the remaining budget
            // before it is opened. The count test makes the 33rd matching entry throw.
            if (result.Count >= 32 || entry.Length > 8_388_608 - total)
                throw new InvalidDataException("Choose at most 32 CAD sources, with at most 8 MiB of expanded CAD content.");
            await using Stream input = await entry.OpenAsync(token).ConfigureAwait(false);
            SpecificationCadFile file = await SpecificationCadFile.ReadAsync(path, input, token).ConfigureAwait(false);
            // The budget is charged again from the parsed content length, which the cumulative
            // test below holds to 8 MiB.
            total += file.Content.Length;
            if (total > 8_388_608)
                throw new InvalidDataException("Expanded CAD content exceeds 8 MiB.");
            result.Add(file);
        }
        if (result.Count == 0)
            throw new InvalidDataException("The source ZIP contains no KiCad board or schematic files.");
        SpecificationCadDocument.Capture(result);
        return result.AsReadOnly();
    }
}
