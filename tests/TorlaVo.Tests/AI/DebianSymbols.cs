/*
 * Builds fixtures for tests that resolve parts against the system-installed KiCad symbol
 * libraries. Part returns a DesignPart in block instance DIV with its pin-to-net map. LibraryAsync
 * returns a LibraryService that is configured on a project and has already scanned it.
 */
using TorlaVo.AI.Ir;
using TorlaVo.Core.Library;

namespace TorlaVo.Tests.AI;

/// <summary>Test helper: a project whose symbol table points at Debian's kicad-symbols, and the divider parts placed from it.</summary>
internal static class DebianSymbols
{
    internal static DesignPart Part(string refDes, string value, string symbol, params (string Pin, string Net)[] pins)
    {
        var part = new DesignPart
        {
            RefDes = refDes, Value = value, SymbolLibId = symbol, FootprintLibId = "", BlockInstance = "DIV",
        };
        foreach (var (pin, net) in pins)
            part.PinNets[pin] = net;
        return part;
    }

    internal static async Task<LibraryService> LibraryAsync(string project, params string[] nicknames)
    {
        // Writes one lib entry per nickname, each pointing at that nickname's .kicad_sym file. The
        // table is written before Configure and the scan, so the scan can find it.
        File.WriteAllText(Path.Combine(project, "sym-lib-table"), "(sym_lib_table"
            + string.Concat(nicknames.Select(nick =>
                $" (lib (name \"{nick}\")(type \"KiCad\")(uri \"/usr/share/kicad/symbols/{nick}.kicad_sym\")(options \"\")(descr \"\"))"))
            + ")");
        var library = new LibraryService();
        library.Configure(project, project);
        await library.ScanLibrariesAsync();
        return library;
    }
}
