#nullable enable
namespace TorlaVo.AI.Acceptance.Schematic;

/// <summary>
/// Builds the schematic acceptance subject from the real pipeline: the spec, the synthesized
/// <see cref="TorlaVo.AI.Ir.BoardDesign"/> + the compiled <see cref="TorlaVo.Core.Model.Schematic.Schematic"/>.
/// The subject carries what every gate judges, including the design's flat annotations,
/// re-attached to the compiled schematic by reference designator + pin name, and the
/// simulation expectations derived from the design and the spec.
/// </summary>
public static class SchematicAcceptanceSubjectBuilder
{
    public static SchematicAcceptanceSubject Build(
        TorlaVo.AI.Models.Workflow.DesignSpec spec,
        TorlaVo.AI.Ir.BoardDesign design,
        TorlaVo.Core.Model.Schematic.Schematic schematic,
        string schematicPath,
        TorlaVo.Core.DesignQuality.SchematicQualityAnnotations? annotations = null)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentException.ThrowIfNullOrWhiteSpace(schematicPath);

        // A caller-supplied annotation set replaces derivation entirely; the design is then not
        // consulted for annotations.
        var quality = annotations ?? DeriveFlatAnnotations(design, schematic);

        return new SchematicAcceptanceSubject(spec, design, schematic, schematicPath, quality,
            BuildSimulationExpectation(spec, design));
    }

    /// <summary>
    /// Flat membership is recorded from the design first, then re-attached to the compiled
    /// schematic, so annotations follow the sheet's symbols rather than the design's flat list.
    /// </summary>
    private static TorlaVo.Core.DesignQuality.SchematicQualityAnnotations
        DeriveFlatAnnotations(TorlaVo.AI.Ir.BoardDesign design, TorlaVo.Core.Model.Schematic.Schematic schematic)
        => TorlaVo.AI.Ir.Quality.SchematicAnnotationBuilder.Reattach(
            TorlaVo.AI.Ir.Quality.SchematicAnnotationBuilder.RecordFlatMembership(design),
            schematic);

    /// <summary>
    /// Combines the design-derived and spec-derived simulation expectations; null when neither
    /// source yields any.
    /// </summary>
    private static List<TorlaVo.Simulation.SimulationExpectation>? BuildSimulationExpectation(
        TorlaVo.AI.Models.Workflow.DesignSpec spec,
        TorlaVo.AI.Ir.BoardDesign design)
    {
        var fromDesign = TorlaVo.AI.Ir.Quality.SimulationExpectationBuilder.FromDesign(design);
        var fromSpec = TorlaVo.AI.Ir.Quality.SimulationExpectationBuilder.FromSpec(spec);
        // Returning null rather than an empty list is what makes the simulation gate skip instead
        // of running with nothing to check.
        if (fromDesign.Count == 0 && fromSpec.Count == 0)
            return null;

        // Design-derived expectations come first, then spec-derived ones; duplicates between the
        // two are kept.
        var expectations = new List<TorlaVo.Simulation.SimulationExpectation>(fromDesign.Count + fromSpec.Count);
        expectations.AddRange(fromDesign);
        expectations.AddRange(fromSpec);
        return expectations;
    }

    /// <summary>
    /// Convenience: load the persisted synthesized <see cref="TorlaVo.AI.Ir.BoardDesign"/>
    /// for the workflow (via <see cref="TorlaVo.AI.Services.Workflow.BoardDesignStore"/>)
    /// and the compiled schematic at <paramref name="compiledSchematicPath"/>, then build
    /// the subject. Returns Failure if either artifact is unavailable.
    /// </summary>
    public static async System.Threading.Tasks.Task<SubjectBuildResult> TryLoadAsync(
        TorlaVo.AI.Models.Workflow.DesignWorkflow workflow,
        string compiledSchematicPath,
        System.Threading.CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        ArgumentException.ThrowIfNullOrWhiteSpace(compiledSchematicPath);

        var design = await TorlaVo.AI.Services.Workflow.BoardDesignStore
            .TryLoadAsync(workflow, ct).ConfigureAwait(false);
        if (design is null)
        {
            return SubjectBuildResult.Failure(
                $"No synthesized design persisted for workflow '{workflow.WorkflowId}'; " +
                "run schematic generation first.");
        }

        // Checked before parsing so a missing file is reported as not found rather than as a read
        // error.
        if (!System.IO.File.Exists(compiledSchematicPath))
        {
            return SubjectBuildResult.Failure(
                $"Compiled schematic not found at '{compiledSchematicPath}'.");
        }

        TorlaVo.Core.Model.Schematic.Schematic schematic;
        try
        {
            // Only parse and I/O failures become Failure results; any other exception from loading
            // propagates to the caller.
            schematic = TorlaVo.Core.IO.SchematicHierarchyLoader.LoadHierarchy(compiledSchematicPath);
        }
        catch (TorlaVo.Core.IO.ParseException ex)
        {
            return SubjectBuildResult.Failure(
                $"Failed to parse compiled schematic '{compiledSchematicPath}': {ex.Message}");
        }
        catch (System.IO.IOException ex)
        {
            return SubjectBuildResult.Failure(
                $"Failed to read compiled schematic '{compiledSchematicPath}': {ex.Message}");
        }

        // No annotations are passed, so they are always derived from the loaded design and
        // schematic here.
        var subject = Build(workflow.Spec, design, schematic, compiledSchematicPath);
        return SubjectBuildResult.Ok(subject);
    }
}
