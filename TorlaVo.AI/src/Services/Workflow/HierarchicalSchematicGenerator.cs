using System.Globalization;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Hierarchy;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Power.Decoupling;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>A generated hierarchy: its root sheet (children hung under its sheet boxes) and the build's warnings.</summary>
public sealed record HierarchyGenerationResult(Schematic Root, IReadOnlyList<string> Warnings)
{
    /// <summary>What the hierarchy text finalization did to the generated sheets.</summary>
    internal SchematicHierarchyTextFinalizationResult? TextFinalization { get; init; }
}

/// <summary>
/// Builds a hub-scale design as a hierarchy in memory: one child sheet per sheet of the partition
/// (<see cref="SheetBuilder"/>, sharing one decoupling-capacitor numbering), the root sheet with a
/// sheet box per child and the cross-sheet interconnect (<see cref="RootSheetBuilder"/>), then the
/// hierarchy's text finalization. Nothing is written.
/// </summary>
internal static class HierarchicalSchematicGenerator
{
    public static async Task<HierarchyGenerationResult> GenerateAsync(
        BoardDesign design,
        DecouplingPlan decoupling,
        string projectDir,
        LibraryService library,
        SheetPartition? partition,
        SchematicCompilerBuildRuntime? runtime = null)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(decoupling);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentNullException.ThrowIfNull(library);
        runtime ??= SchematicCompilerBuildRuntime.CaptureProduction();
        partition ??= HubScaleHierarchy.TryPlanSheets(design) ?? SingleSheet(design);
        var warnings = new List<string>();

        // The symbols every sheet places, loaded once (derived symbols with their parent's units).
        var libs = await runtime.LoadSymbolsAsync(design, library, new Schematic(), warnings).ConfigureAwait(false);
        var scopes = NetScopeClassifier.Classify(design, partition);
        string projectName = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectDir)));
        var uuids = runtime.CreateUuidSession("hierarchy");
        var caps = new CapRefAllocator(NextCapacitorNumber(design));

        var children = new List<(string SheetName, Schematic Schematic)>();
        foreach (string sheetName in partition.SheetNames)
        {
            runtime.ThrowIfCancellationRequested();
            // The root builder rewrites every child instance path under its sheet box, so the
            // children are built under the bare root path.
            children.Add((sheetName, SheetBuilder.Build(
                sheetName, design, partition, scopes, libs, decoupling, projectName, "/", caps, warnings,
                uuids, runtime.CapturedLocalNow, runtime.CancellationToken)));
        }

        var root = RootSheetBuilder.Build(children, scopes, projectName, uuids, runtime.CapturedLocalNow, runtime.CancellationToken);
        var finalization = SchematicHierarchyTextFinalizationPass.Apply(root, warnings, runtime);
        return new HierarchyGenerationResult(root, warnings) { TextFinalization = finalization };
    }

    private static SheetPartition SingleSheet(BoardDesign design)
    {
        var partition = new SheetPartition();
        partition.SheetNames.Add("main");
        foreach (var part in design.Parts)
            partition.Assign(part.RefDes, "main");
        return partition;
    }

    private static int NextCapacitorNumber(BoardDesign design) => design.Parts
        .Select(p => p.RefDes)
        .Where(r => r.Length > 1 && r[0] == 'C')
        .Select(r => int.TryParse(r.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : 0)
        .DefaultIfEmpty(0)
        .Max() + 1;
}
