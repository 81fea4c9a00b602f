/*
 * Gathers every input a qualified schematic run needs before any candidate is generated, and keeps
 * those inputs fixed for later steps. CaptureAsync checks the active execution and frozen
 * specification, assembles the design, and prepares compiler assets dated at the frozen commit. It
 * then builds the production input with a seed derived from the run input hash, and reads the
 * exact footprint files. It ends by rechecking that the specification revision has not moved. The
 * instance then serves the later steps: WithIntent rebuilds the input around a layout plan without
 * touching any library, Evaluate runs the finalist engine, and Package accepts only a result
 * produced from this same instance's Input.
 */
using System.IO;
using LibGit2Sharp;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Blocks.Declarative;
using TorlaVo.AI.Ir.Hierarchy;
using TorlaVo.AI.Ir.Intent;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.Ir.Repairs;
using TorlaVo.AI.Ir.Synthesis;
using TorlaVo.AI.Ir.Synthesis.Packaging;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Library;
using TorlaVo.Git;
using TorlaVo.Specification;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TorlaVo.AI.Specification;

/// <summary>
/// Frozen design and exact library assets captured before layout planning
/// or finalist evaluation of a qualified schematic.
/// </summary>
internal sealed class SpecificationSchematicInput
{
    /// <summary>
    /// Private, so instances come only from CaptureAsync or from WithIntent deriving a copy of an
    /// existing one.
    /// </summary>
    private SpecificationSchematicInput(
        SpecificationSnapshot source,
        SchematicProductionInputRoot input,
        IPinGeometry? geometry,
        IReadOnlyList<SchematicQualifiedFootprintAsset> footprints,
        BoardDesign circuit)
    {
        Source = source;
        Input = input;
        Geometry = geometry;
        Footprints = footprints;
        Circuit = circuit;
    }

    /// <summary>Frozen specification snapshot.</summary>
    internal SpecificationSnapshot Source { get; }
    /// <summary>Frozen circuit model.</summary>
    internal SchematicProductionInputRoot Input { get; }
    /// <summary>Prepared pin geometry.</summary>
    internal IPinGeometry? Geometry { get; }
    /// <summary>Exact selected footprint assets.</summary>
    internal IReadOnlyList<SchematicQualifiedFootprintAsset> Footprints { get; }
    /// <summary>Assembled circuit design.</summary>
    internal BoardDesign Circuit { get; }

    /// <summary>Resolve, bind, capture and prepare all external inputs before any candidate generation.</summary>
    internal static async Task<SpecificationSchematicInput> CaptureAsync(
        DesignWorkflow workflow,
        LibraryService library,
        CancellationToken token = default)
    {
        // Checked first, so nothing is resolved or read when no task branch execution is active.
        AiTaskBranchManager.RequireActiveExecution(workflow.ProjectPath);
        // The baseline is kept so that its revision hash can be compared once capture finishes.
        var baseline = SpecificationRunBinding.RequireExecution(
            workflow,
            WorkflowStage.SchematicGeneration) ??
            throw new InvalidOperationException("Select a frozen specification before generating a qualified schematic.");
        // Electrical generation may be null; when it exists, its library requirement is checked
        // here and again after the footprint files are read.
        var electrical = SpecificationElectricalGeneration.Create(baseline.Snapshot);
        electrical?.RequireLibrary(library, workflow.ProjectPath);

        // The specification must give at least one part and one net and no blocks; otherwise
        // capture stops before the catalog is loaded.
        var extraction = SpecPartExtractor.Extract(workflow.Spec);
        if (extraction.Parts.Count == 0 ||
            extraction.Nets.Count == 0 ||
            extraction.Blocks.Count != 0)
            throw new InvalidOperationException(
                "Review explicit parts and connections before capturing schematic inputs.");
        var catalog = await BlockCatalog.LoadAsync(
            workflow.ProjectPath,
            token).ConfigureAwait(false);
        var hook = new BlockAuthoringHook { Catalog = catalog };
        var resolver = new StockCatalogPartResolver(
            library,
            SpecPackageConstraint.From(workflow.Spec),
            workflow.ProjectPath,
            new KicadModFootprintGeometryReader(library));
        // Assembly resolves stock parts under the specification's package constraint and reads
        // footprint geometry through the library.
        var design = await DesignDeltaApplier.AssembleWithDeltasAsync(
                workflow,
                hook,
                token,
                synthesis: new SynthesisContext(hook, resolver))
            .ConfigureAwait(false);
        // Repeats the binding requirement after the awaited assembly; its return value is not
        // used.
        SpecificationRunBinding.RequireExecution(
            workflow,
            WorkflowStage.SchematicGeneration);

        SpecificationElectricalMetadata.ApplyDesign(
            workflow,
            design);
        // The repository is opened only to find the frozen commit and is disposed when the method
        // returns.
        using var repository = new Repository(workflow.ProjectPath);
        Commit generationCommit = repository.Lookup<Commit>(baseline.Identity.ContentCommit) ??
                                  throw new InvalidDataException(
                                      "The frozen source commit is missing from the execution repository.");
        // Using the frozen commit's committer time instead of the clock gives every capture of the
        // same commit the same generation instant.
        DateTimeOffset generationInstant = generationCommit.Committer.When.ToUniversalTime();
        // The UUID seed is the leading 128 bits of the SHA-256 of the run input hash.
        var generationKeyHash = SHA256.HashData(
            Encoding.UTF8.GetBytes(workflow.SpecificationRunInputHash));
        // The same run input hash always yields the same seed, so generated UUIDs repeat across
        // captures of the same run.
        var seed = new Guid(generationKeyHash.AsSpan(0, 16));
        var prepared = await SchematicCompiler.PrepareAsync(
                design,
                workflow.ProjectPath,
                "root.kicad_sch",
                library,
                SchematicCompilerBuildRuntime
                    .CaptureProductionAssets(generationInstant, token))
            .ConfigureAwait(false);
        prepared.ThrowIfInputsChanged();
        var state = prepared.CreateCompatibilityBuildState();
        // Only undeclared power flags can be removed. If any are removed, the design has changed,
        // so it is prepared again with the same instant so that the assets and build state match
        // the trimmed design.
        if (SpecificationSchematicPowerFlags.RemoveRedundantGeneratedFlags(
                design, state.LoadedSymbols, extraction.Parts
                    .Select(part => part.RefDes)
                    .ToHashSet(StringComparer.Ordinal)))
        {
            prepared = await SchematicCompiler.PrepareAsync(
                    design,
                    workflow.ProjectPath,
                    "root.kicad_sch",
                    library,
                    SchematicCompilerBuildRuntime.CaptureProductionAssets(
                        generationInstant,
                        token))
                .ConfigureAwait(false);
            prepared.ThrowIfInputsChanged();
            state = prepared.CreateCompatibilityBuildState();
        }
        // The document date is the generation instant formatted as yyyy-MM-dd with the invariant
        // culture. The layout intent slot is null here and is filled later only by WithIntent.
        var snapshot = new BoardDesignPostprocessSnapshot(design);
        var assets = new SchematicCompilerAssetSnapshot(
            SchematicEffectiveGeometryProfileDigest.Create(design, state.Geometry),
            prepared.PreparedAssets.Select(asset => asset.Evidence));
        var context = new SchematicPostprocessContextSnapshot(
            SchematicPostprocessContextFactory
                .CreateDesignRevisionIdentity(snapshot),
            new SchematicDocumentSnapshot(
                "specification-circuit",
                snapshot.EffectiveTitle,
                generationInstant.ToString(
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture),
                20241209,
                "TorlaVo.AI",
                "A3",
                "1",
                "TorlaVo",
                false,
                "1",
                25400,
                12700,
                "schematic-uuid-finalist-noise/v1"),
            snapshot,
            new SchematicTextPostprocessSnapshot(
                false,
                false,
                false,
                false,
                false,
                false),
            assets,
            new SchematicPostprocessPolicySnapshot(
                "flat-schematic-postprocess/v1",
                "flat-schematic-power-flags/v1",
                "text-deconfliction/v1",
                "annotation-realization/v1",
                "flat-schematic-page-fit/v1",
                "kicad-sch-serializer/v1"),
            null,
            SchematicPostprocessContextBinding.ExplicitlyBound,
            null);
        // Only prepared assets that carry a definition payload are passed on to production input
        // preparation.
        var payloads = prepared.PreparedAssets
            .Where(asset => asset.DefinitionPayload != null)
            .Select(asset => new SchematicProductionAssetPayload(
                asset.FullLibId,
                asset.DefinitionPayload!))
            .ToArray();
        var input = SchematicProductionInputPreparation.Prepare(
                design,
                context,
                payloads,
                generationInstant,
                seed)
            .RequireInput();
        // Blank footprint ids are dropped and the rest are made distinct and sorted ordinally, so
        // the footprint list has a stable order.
        var footprintIds = input.Design.Parts
            .Select(part => part.FootprintLibId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal);
        var footprints = new List<SchematicQualifiedFootprintAsset>();
        foreach (var id in footprintIds)
        {
            // The id must be exactly "library:name", with both parts non-blank and free of
            // slashes, backslashes, "." and "..". For example, "Lib:Part" reads Part.kicad_mod
            // from the Lib folder, while "a:b:c" or "Lib:../x" is rejected.
            var parts = id.Split(':');
            if (parts.Length != 2 ||
                parts.Any(string.IsNullOrWhiteSpace) ||
                parts.Any(part => part.Contains('/') ||
                                  part.Contains('\\') ||
                                  part is "." or ".."))
                throw new InvalidDataException(
                    "A selected footprint has an invalid library identity: " + id);
            // Matches enabled footprint libraries by name, ignoring case; a name that matches none
            // or several libraries is rejected.
            var matches = library.Libraries
                .Where(entry => entry.Type == LibraryType.Footprint &&
                                entry.Name.Equals(parts[0], StringComparison.OrdinalIgnoreCase) &&
                                !entry.IsDisabled)
                .ToArray();
            if (matches.Length != 1)
                throw new InvalidDataException(
                    "Resolve the exact selected footprint library: " + id);
            // The file bytes are kept unparsed as the exact asset handed to packaging.
            var bytes = await File.ReadAllBytesAsync(
                    Path.Combine(matches[0].ResolvedPath, parts[1] + ".kicad_mod"),
                    token)
                .ConfigureAwait(false);
            footprints.Add(new SchematicQualifiedFootprintAsset(id, bytes));
        }
        // Rechecked because the library could have changed while the files were read.
        electrical?.RequireLibrary(library, workflow.ProjectPath);
        // A moved specification revision or a stale production input means the captured pieces may
        // disagree, so nothing is returned.
        if (!Equals(
                SpecificationRunBinding.RequireExecution(
                    workflow,
                    WorkflowStage.SchematicGeneration)
                    .Snapshot.RevisionHash,
                baseline.Snapshot.RevisionHash) ||
            !input.IsSourceCurrent)
            throw new InvalidOperationException(
                "The frozen circuit changed while its schematic inputs were captured.");
        return new SpecificationSchematicInput(
            baseline.Snapshot,
            input,
            state.Geometry,
            footprints.AsReadOnly(),
            design);
    }

    /// <summary>
    /// Runs the finalist engine over this instance's Input and Geometry; pass the result to Package
    /// on the same instance.
    /// </summary>
    internal SchematicProductionFinalistEngineResult Evaluate(
        CancellationToken token = default) =>
        SchematicProductionFinalistEngine.Run(Input, Geometry, token);

    /// <summary>
    /// Rebind the reviewed intent to the already captured circuit and prepare
    /// the production input again. This does not resolve, fetch, import or
    /// write any library; it reuses the exact source and complete asset
    /// snapshots prepared above.
    /// </summary>
    internal SpecificationSchematicInput WithIntent(LayoutIntentPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (!Input.IsSourceCurrent)
            throw new InvalidOperationException(
                "The captured schematic inputs changed before layout planning.");
        // Works from the canonical design of the captured input, not from Circuit, so the plan is
        // reconciled against what production actually uses.
        var snapshot = Input.Design.CreateCanonicalDesign();
        var blocks = SchematicEngineFacade.IntentBlocks(snapshot);
        // Reconciles the plan against the intent blocks and the hierarchy partition derived from
        // the same snapshot.
        var reconciled = LayoutIntentReconciler.Reconcile(
            snapshot,
            blocks,
            HierarchyPartitioner.Partition(snapshot),
            plan);
        var context0 = Input.Context;
        // Copies the captured context and replaces only the layout intent argument with the
        // reconciled plan.
        var context = new SchematicPostprocessContextSnapshot(
            context0.DesignRevisionIdentity,
            context0.Document,
            context0.Design,
            context0.Text,
            context0.Assets,
            context0.Policy,
            reconciled,
            context0.Binding,
            context0.IncompleteReason);
        // Reuses the captured assets, instant, seed and ranking profile, so only the intent
        // differs from the captured input. The block list is passed only when reconciliation
        // produced something.
        var input = SchematicProductionInputPreparation.Prepare(
                snapshot,
                context,
                Input.Assets.Assets,
                Input.Determinism.GenerationInstantUtc,
                Input.Determinism.UuidSeed,
                Input.Planning.RankingProfile.Profile,
                reconciled.IsEmpty
                    ? null
                    : blocks.Select(block => block.Item1).ToArray())
            .RequireInput();
        // Returns a new instance that shares Source, Geometry, Footprints and Circuit; the current
        // instance keeps its old Input.
        return new SpecificationSchematicInput(
            Source,
            input,
            Geometry,
            Footprints,
            Circuit);
    }

    internal SchematicQualifiedArtifactPackageResult Package(
        SchematicProductionFinalistEngineResult result,
        CancellationToken token = default)
    {
        // Reference equality means a result evaluated on another instance, such as the one before
        // WithIntent, is rejected even if its values are equal.
        if (!ReferenceEquals(result.Input, Input))
            throw new InvalidOperationException(
                "The schematic result belongs to different captured inputs.");
        return SchematicQualifiedArtifactPackageFactory.Create(
            result,
            Footprints,
            token);
    }
}
