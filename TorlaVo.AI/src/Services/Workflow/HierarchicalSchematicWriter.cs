using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Writes a generated hierarchy to disk: the root sheet as <c>schematicFileName</c> in the project
/// folder and every child sheet to its sheet box's file, beside the root. A child used by several
/// sheet boxes is written once; two different sheets claiming one file are refused.
/// </summary>
public static class HierarchicalSchematicWriter
{
    /// <summary>Writes the hierarchy and returns the root sheet's path.</summary>
    public static string Write(Schematic root, string projectDir, string schematicFileName)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(schematicFileName);
        Directory.CreateDirectory(projectDir);
        string rootPath = Path.Combine(projectDir, schematicFileName);
        var written = new Dictionary<string, Schematic>(StringComparer.Ordinal) { [Path.GetFullPath(rootPath)] = root };
        var pending = new Stack<Schematic>([root]);
        while (pending.Count > 0)
        {
            foreach (var sheet in pending.Pop().Sheets)
            {
                if (sheet.SubSchematic is null)
                    continue;
                if (string.IsNullOrWhiteSpace(sheet.SheetFile) || Path.IsPathRooted(sheet.SheetFile))
                    throw new InvalidOperationException($"Sheet '{sheet.SheetName}' has no file name relative to the project.");
                string childPath = Path.GetFullPath(Path.Combine(projectDir, sheet.SheetFile));
                if (written.TryGetValue(childPath, out var existing))
                {
                    if (!ReferenceEquals(existing, sheet.SubSchematic))
                        throw new InvalidOperationException($"Two different sheets are both written to '{sheet.SheetFile}'.");
                    continue;
                }
                written[childPath] = sheet.SubSchematic;
                pending.Push(sheet.SubSchematic);
            }
        }

        foreach (var (path, schematic) in written)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            KicadSchSerializer.SerializeToFile(schematic, path);
            schematic.SourceFilePath = path;
        }
        return rootPath;
    }
}
