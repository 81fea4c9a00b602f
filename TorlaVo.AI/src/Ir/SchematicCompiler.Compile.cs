using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.Library;

namespace TorlaVo.AI.Ir;

internal static partial class SchematicCompiler
{
    /// <summary>
    /// Compiles <paramref name="design"/> into one flat sheet <paramref name="schematicFileName"/>
    /// (the project folder's name when omitted) under <paramref name="projectDir"/>: the design
    /// is prepared (its symbols loaded from <paramref name="library"/>, or from the project's own
    /// library tables when none is given), laid out by the connector-anchored planner, realized
    /// through <see cref="SchematicPlanRealizer"/>, written, and read back for its symbol count.
    /// One <paramref name="runtime"/> (captured here when none is given) holds the build's clock,
    /// intent, UUID sessions and cancellation.
    /// </summary>
    internal static async Task<CompileResult> CompileAsync(
        BoardDesign design,
        string projectDir,
        string? schematicFileName = null,
        LibraryService? library = null,
        SchematicCompilerBuildRuntime? runtime = null)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        runtime ??= SchematicCompilerBuildRuntime.CaptureProduction();
        schematicFileName ??= Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectDir))) + ".kicad_sch";
        if (library is null)
        {
            library = new LibraryService();
            library.Configure(projectDir, null);
            await library.ScanLibrariesAsync().ConfigureAwait(false);
        }

        var prepared = await PrepareAsync(design, projectDir, schematicFileName, library, runtime).ConfigureAwait(false);
        var state = prepared.CreateCompatibilityBuildState();
        runtime.ThrowIfCancellationRequested();
        var plan = new ConnectorAnchoredLayoutPlanner(state.Geometry, state.CapturedIntent).Plan(state.Design);
        foreach (var finding in LayoutPlanIntegrity.Check(plan, state.Geometry))
            state.Warnings.Add("PLAN: " + finding);

        var schematic = state.Schematic;
        var outcome = SchematicPlanRealizer.Realize(
            schematic,
            plan,
            state.LoadedSymbols,
            state.Design,
            state.CapturedIntent,
            state.RootPath,
            state.ProjectName,
            runtime.TextProfile,
            runtime.PageSelection,
            prepared.Design.IsSynthesizedFlatPath,
            "1",
            false,
            SchematicPlanRealizationProfile.Default,
            state.Warnings,
            [],
            runtime.CreateUuidSession("artifact"),
            runtime.CancellationToken);

        Directory.CreateDirectory(Path.GetDirectoryName(state.TargetPath)!);
        runtime.SerializeToFile(schematic, state.TargetPath);
        var reparsed = runtime.ParseFile(state.TargetPath);
        var result = new CompileResult
        {
            SchematicPath = state.TargetPath,
            RootSheetUuid = schematic.Uuid,
            SymbolsPlaced = outcome.SymbolsPlaced,
            NetsRealized = outcome.NetsRealized,
            ReparsedSymbolCount = reparsed.Symbols.Count,
            EngineStrategy = "connector-anchored-planner",
        };
        result.Warnings.AddRange(state.Warnings);
        return result;
    }
}
