using System.Globalization;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir;

internal static partial class SchematicCompiler
{
    /// <summary>
    /// Captures everything a compile of <paramref name="design"/> into
    /// <paramref name="schematicFileName"/> under <paramref name="projectDir"/> rests on, before
    /// any layout: the frozen design, the runtime's intent and text policy, and a seed sheet that
    /// embeds every requested symbol the library resolves (a missing one leaves a warning and an
    /// unresolved asset). It writes nothing.
    /// </summary>
    internal static async Task<SchematicCompilerPreparation> PrepareAsync(
        BoardDesign design,
        string projectDir,
        string schematicFileName,
        LibraryService library,
        SchematicCompilerBuildRuntime runtime)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(schematicFileName);
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(runtime);
        runtime.ThrowIfCancellationRequested();
        var snapshot = new BoardDesignPostprocessSnapshot(design);
        var warnings = new List<string>();
        var seed = new Schematic
        {
            Uuid = runtime.CreateUuidSession("document").Next("root"),
            Title = snapshot.EffectiveTitle,
            Date = runtime.CapturedLocalNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        };
        seed.MarkUuidForSerialization();
        await runtime.LoadSymbolsAsync(snapshot.CreateCanonicalDesign(), library, seed, warnings).ConfigureAwait(false);
        var payload = runtime.Serialize(seed);
        var projectName = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectDir)));
        return SchematicCompilerPreparation.CreateExplicit(
            snapshot,
            runtime.CapturedIntent,
            runtime.TextProfile,
            projectName,
            Path.Combine(projectDir, schematicFileName),
            payload,
            warnings,
            runtime);
    }
}
