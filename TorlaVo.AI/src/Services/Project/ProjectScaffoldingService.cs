using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Services.Project;

/// <summary>
/// Creates a new KiCad project folder <c>parentDirectory/projectName</c> holding a project file,
/// an empty root schematic and an empty board, which the later workflow stages fill in.
/// </summary>
public static class ProjectScaffoldingService
{
    /// <summary>Writes the project folder and returns its folder and the three file paths.</summary>
    public static async Task<(string ProjectDir, string ProjectFilePath, string SchematicPath, string BoardPath)> CreateProjectAsync(
        string projectName, string parentDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectName);
        ArgumentException.ThrowIfNullOrWhiteSpace(parentDirectory);
        if (projectName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException($"'{projectName}' is not a valid project name.", nameof(projectName));

        string projectDir = Path.GetFullPath(Path.Combine(parentDirectory, projectName));
        Directory.CreateDirectory(projectDir);
        string proPath = Path.Combine(projectDir, projectName + ".kicad_pro");
        string schPath = Path.Combine(projectDir, projectName + ".kicad_sch");
        string pcbPath = Path.Combine(projectDir, projectName + ".kicad_pcb");

        var schematic = new Schematic();
        schematic.MarkUuidForSerialization();
        KicadSchSerializer.SerializeToFile(schematic, schPath);
        KicadPcbSerializer.SerializeToFile(new Board(), pcbPath);
        string rootUuid = schematic.Uuid.ToString("D");
        await File.WriteAllTextAsync(proPath, $$"""
{
  "meta": {
    "filename": "{{projectName}}.kicad_pro",
    "version": 1
  },
  "sheets": [
    [
      "{{rootUuid}}",
      "Root"
    ]
  ]
}
""").ConfigureAwait(false);
        return (projectDir, proPath, schPath, pcbPath);
    }
}
