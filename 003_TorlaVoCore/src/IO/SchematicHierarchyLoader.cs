using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.IO;

/// <summary>
/// Reads a root .kicad_sch and every child sheet file it names (paths relative to the file that
/// names them), setting each sheet box's <see cref="SchSheet.SubSchematic"/>. A file used by several
/// sheet boxes is read once and shared; a sheet that would contain itself is not followed.
/// </summary>
public static class SchematicHierarchyLoader
{
    public static Schematic LoadHierarchy(string rootPath)
    {
        var loaded = new Dictionary<string, Schematic>(StringComparer.Ordinal);
        return Load(Path.GetFullPath(rootPath), loaded, []);
    }

    static Schematic Load(string path, Dictionary<string, Schematic> loaded, HashSet<string> ancestors)
    {
        if (loaded.TryGetValue(path, out var known)) return known;
        var schematic = KicadSchParser.ParseFile(path);
        loaded[path] = schematic;
        ancestors.Add(path);
        foreach (var sheet in schematic.Sheets)
        {
            if (sheet.SheetFile.Length == 0) continue;
            var childPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path) ?? "", sheet.SheetFile));
            if (ancestors.Contains(childPath) || !File.Exists(childPath)) continue;
            sheet.SubSchematic = Load(childPath, loaded, ancestors);
        }
        ancestors.Remove(path);
        return schematic;
    }
}
