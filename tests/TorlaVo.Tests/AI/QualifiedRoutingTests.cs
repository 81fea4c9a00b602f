/*
 * Drives one two-pad net through the qualified routing pipeline: candidate generation, hard
 * verification, post-gate ranking, plan finalization, and reading the sealed plan back. Compiled
 * builds a full design revision around the Board text and lets the problem compiler derive the
 * routing problem. Problem builds an equivalent problem by hand, so a test can set a net length
 * maximum, which Compiled has no parameter for. Each stage takes the problem plus the batches of
 * the stages before it, so the calls must run in that order. The source PCB bytes are compared
 * before and after the pipeline to show the run left them unchanged.
 */
using System.Text;
using TorlaVo.AI.Ir.Materialization;
using TorlaVo.AI.Ir.Routing;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Constraints;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Physical;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Design.Traceability;
using Xunit;

namespace TorlaVo.Tests.AI;

/// <summary>
/// The qualified routing job for one two-pad net: candidates generated from the exact source PCB,
/// hard-verified on a private copy, ranked, finalized into a sealed plan and read back.
/// </summary>
public class QualifiedRoutingTests
{
    /// <summary>
    /// The source PCB: two one-pad SMD test points on net 1 "SIG" on F.Cu, inside an Edge.Cuts
    /// rectangle from (90,40) to (120,70) mm. Compiled and Problem both hash these exact UTF-8
    /// bytes, so any edit, even to whitespace, changes the source artifact hash. The footprint and
    /// pad UUIDs here must equal the ones the manifest and endpoint bindings name.
    /// </summary>
    private const string Board = """
        (kicad_pcb
        	(version 20240108)
        	(generator "pcbnew")
        	(general (thickness 1.6))
        	(paper "A4")
        	(layers
        		(0 "F.Cu" signal)
        		(25 "Edge.Cuts" user)
        	)
        	(setup (pad_to_mask_clearance 0))
        	(net 0 "")
        	(net 1 "SIG")
        	(footprint "TestPoint:Pad_1mm"
        		(layer "F.Cu")
        		(uuid "7b000000-0000-4000-8000-000000000001")
        		(at 100 50)
        		(property "Reference" "TP1" (at 0 -1.5) (layer "F.SilkS") (uuid "7b000000-0000-4000-8000-000000000002") (effects (font (size 1 1) (thickness 0.15))))
        		(attr smd)
        		(pad "1" smd circle (at 0 0) (size 1 1) (layers "F.Cu" "F.Mask") (net 1 "SIG") (uuid "7b000000-0000-4000-8000-000000000003"))
        	)
        	(footprint "TestPoint:Pad_1mm"
        		(layer "F.Cu")
        		(uuid "7b000000-0000-4000-8000-000000000004")
        		(at 110 55)
        		(property "Reference" "TP2" (at 0 -1.5) (layer "F.SilkS") (uuid "7b000000-0000-4000-8000-000000000005") (effects (font (size 1 1) (thickness 0.15))))
        		(attr smd)
        		(pad "1" smd circle (at 0 0) (size 1 1) (layers "F.Cu" "F.Mask") (net 1 "SIG") (uuid "7b000000-0000-4000-8000-000000000006"))
        	)
        	(gr_rect (start 90 40) (end 120 70) (stroke (width 0.1) (type default)) (fill none) (layer "Edge.Cuts") (uuid "7b000000-0000-4000-8000-000000000007"))
        )

        """;

    private static readonly PackageId Package = new(Guid.Parse("5a000000-0000-4000-8000-000000000001"));
    private static readonly DesignNetId Net = new(StableDesignId.Parse("net:sig"));
    private static readonly DesignConstraintId NetClass = new(StableDesignId.Parse("constraint:sig-class"));
    /// <summary>
    /// Routes only Net, only on F.Cu, under the NetClass constraint. The compiler is asked for this
    /// intent by its Id, Problem hashes this same instance, and the read-back in the first test is
    /// given it too.
    /// </summary>
    private static readonly RoutingIntent Intent = new(
        new DesignRoutingIntentId(StableDesignId.Parse("routing-intent:sig")), [Net], "auto",
        ["F.Cu"], [], [NetClass], 0);
    /// <summary>
    /// The Default class gives a 0.25 mm track width, which reappears as the 250_000 nm width of
    /// the selected track. Compiled trims this literal before hashing, so surrounding whitespace
    /// never reaches the artifact.
    /// </summary>
    private const string Project = """
        {"board":{"design_settings":{"net_settings":{"classes":[{"clearance":0.2,"name":"Default","track_width":0.25,"via_diameter":0.6,"via_drill":0.3}],"netclass_assignments":{"SIG":["Default"]},"netclass_patterns":[]},"rules":{"min_clearance":0.2,"min_copper_edge_clearance":0.5,"min_track_width":0.2,"min_via_diameter":0.5,"min_via_drill":0.3}}}}
        """;

    /// <summary>
    /// The routing problem as the compiler builds it from a genesis revision: logical graph, the
    /// net-class constraint, the board setup with its outline, stackup and rule files, the routing
    /// intent, and the board-materialization manifest of the exact source PCB.
    /// </summary>
    private static (QualifiedRoutingCompilationResult Result, QualifiedRoutingInputContent Source) Compiled(bool secondPinHasPad = true)
    {
        // Pairs a path and media type with the content hash of exactly the bytes given. Each
        // binding below therefore refers to precisely the content later passed in contents.
        ArtifactRef Artifact(string path, byte[] bytes, string media) => new(path, ArtifactHash.Compute(bytes), media);
        var pcb = Encoding.UTF8.GetBytes(Board);
        var project = Encoding.UTF8.GetBytes(Project.Trim());
        // Restates the Edge.Cuts rectangle in nanometres: 90 mm is 90_000_000 nm, and likewise for
        // the other three bounds.
        var outline = CanonicalDesignJson.SerializeToUtf8Bytes(new QualifiedRoutingOutlineDefinition(
            QualifiedRoutingPhysicalV1.OutlineSchemaId, "v1", QualifiedRoutingPhysicalV1.AxisAlignedRectangle, 90_000_000, 40_000_000, 120_000_000, 70_000_000));
        var stackup = CanonicalDesignJson.SerializeToUtf8Bytes(new QualifiedRoutingStackupDefinition(
            QualifiedRoutingPhysicalV1.StackupSchemaId, "v1", [new QualifiedRoutingStackupLayer("F.Cu", "signal")]));
        // Keeps each artifact ref next to its bytes, so bindings and contents stay in step by Id.
        // The design rules file is empty, and its hash is taken over zero bytes.
        var files = new (string Id, string Role, ArtifactRef Artifact, byte[] Bytes)[]
        {
            ("source", QualifiedRoutingV1.InputSourcePcb, Artifact("demo.kicad_pcb", pcb, "application/x-kicad-pcb"), pcb),
            ("project", QualifiedRoutingV1.InputProject, Artifact("demo.kicad_pro", project, "application/json"), project),
            ("rules", QualifiedRoutingV1.InputDesignRules, Artifact("demo.kicad_dru", [], "text/plain"), []),
            ("outline", QualifiedRoutingV1.InputOutline, Artifact("board/outline.json", outline, "application/json"), outline),
            ("stackup", QualifiedRoutingV1.InputStackup, Artifact("board/stackup.json", stackup, "application/json"), stackup),
        };
        var module = new DesignModuleId(StableDesignId.Parse("module:main"));
        var footprint = new ArtifactRef("footprints/tp.kicad_mod", ArtifactHash.Compute("footprint"u8), "application/x-kicad-footprint", "test");
        DesignPartId Part(string name) => new(StableDesignId.Parse("part:" + name));
        DesignPinId Pin(string name) => new(StableDesignId.Parse("pin:" + name + "-1"));
        // One module, parts tp1 and tp2 sharing one footprint ref, pin "1" on each, and net SIG
        // joining pin:tp1-1 and pin:tp2-1.
        var graph = new LogicalDesignGraph(LogicalDesignGraph.V1SchemaId, LogicalDesignGraph.V1SchemaVersion,
            modules: [new LogicalModule(module, "main", "root")],
            parts: [.. new[] { "tp1", "tp2" }.Select(name => new LogicalPartBinding(Part(name), module, "test-point", "exact",
                new ArtifactRef("symbols/tp.kicad_sym", ArtifactHash.Compute("symbol"u8), "application/x-kicad-symbol", "test"), footprint, "TP-1MM"))],
            pins: [.. new[] { "tp1", "tp2" }.Select(name => new LogicalPin(Pin(name), Part(name), "1", "1",
                new LogicalEndpointDescriptor("passive", "analog", "main")))],
            nets: [new LogicalNet(Net, "SIG", [Pin("tp1").Value, Pin("tp2").Value], "signal", "main")]);
        // A hard net-class constraint on Net that requires class Default and takes the project
        // file (files[1]) as its definition artifact.
        var constraints = new ConstraintSet(ConstraintSet.V1SchemaId, ConstraintSet.V1SchemaVersion,
            [new DesignConstraint(NetClass, "net-class", [Net.Value], "mandatory", "hard",
                new DesignConstraintPayload(requiredValues: ["Default"], definitionArtifact: files[1].Artifact))]);
        var boardPlan = new DesignBoardPlanId(StableDesignId.Parse("board-plan:main"));
        // The board setup takes the outline and stackup refs (files[3], files[4]), with the
        // project and rules refs as its rule files.
        var physical = new PhysicalDesignPlan(PhysicalDesignPlan.V1SchemaId, PhysicalDesignPlan.V1SchemaVersion,
            new BoardSetupIntent(boardPlan, files[3].Artifact, files[4].Artifact, [new PhysicalLayer("F.Cu", "signal")],
                [files[1].Artifact, files[2].Artifact], [NetClass]),
            routingIntents: [Intent]);
        // Every file becomes an authoritative input: the PCB as "imported-design", the rest as
        // "physical-definition".
        var root = new DesignRevisionRoot(DesignRevisionRoot.V1SchemaId, "v1", Package, 1, null, null,
            new DesignContract(DesignContract.V1SchemaId, "v1", "product", "Product", "A", "Two test points on one net."),
            new IdentityRegistry("torlavo.design.identity-registry", "v1", Package),
            graph, constraints, physical, new TraceGraph(TraceGraph.V1SchemaId, "v1"),
            [.. files.Select(file => new AuthoritativeDesignInput(
                new DesignAuthoritativeInputId(StableDesignId.Parse("authoritative-input:" + file.Id)),
                file.Role == QualifiedRoutingV1.InputSourcePcb ? "imported-design" : "physical-definition", "source", file.Artifact))]);
        // Computed once from the root and passed to both the manifest and the compiler input, so
        // the two name the same revision.
        var revision = DesignRevisionHasher.Compute(root);
        // Rebuilds the UUIDs written in Board: 1 and 4 are the footprints, 3 and 6 their pads.
        Guid Uuid(int n) => Guid.Parse($"7b000000-0000-4000-8000-00000000000{n}");
        // The manifest maps each logical part and pin to Board's footprint and pad UUIDs, and maps
        // SIG to board net 1. With secondPinHasPad false, pin:tp2-1 names no pad, which the second
        // test expects the compiler to report as an issue.
        var manifest = QualifiedBoardMaterializationArtifactFactory.Create(new QualifiedBoardMaterializationBody(
            QualifiedBoardMaterializationV1.SchemaId, QualifiedBoardMaterializationV1.SchemaVersion, Package, boardPlan, revision,
            CanonicalDesignJson.ComputeHash(graph), files[0].Artifact,
            [new QualifiedBoardMaterializationPart(Part("tp1"), Uuid(1), "TP1", "TestPoint:Pad_1mm", footprint.ContentHash),
             new QualifiedBoardMaterializationPart(Part("tp2"), Uuid(4), "TP2", "TestPoint:Pad_1mm", footprint.ContentHash)],
            [new QualifiedBoardMaterializationPin(Pin("tp1"), Part("tp1"), Net, "1", [Uuid(3)]),
             new QualifiedBoardMaterializationPin(Pin("tp2"), Part("tp2"), Net, "1", secondPinHasPad ? [Uuid(6)] : [])],
            [new QualifiedBoardMaterializationNet(Net, 1, "SIG")]));
        // Bindings and contents list the same Ids in the same order, with the manifest appended
        // last, so contents[0] is the source PCB returned below.
        var bindings = files.Select(file => new QualifiedRoutingInputBinding(file.Id, file.Role, file.Artifact))
            .Append(new QualifiedRoutingInputBinding("manifest", QualifiedRoutingV1.InputMaterializationManifest, manifest.Artifact)).ToArray();
        var contents = files.Select(file => new QualifiedRoutingInputContent(file.Id, file.Bytes))
            .Append(new QualifiedRoutingInputContent("manifest", manifest.ExactBytes)).ToArray();
        var result = QualifiedRoutingProblemCompiler.Compile(new QualifiedRoutingCompilerInput(
            root, revision, [], Intent.Id, bindings, contents, "torlavo.routing.two-layer", "v1", "shortest-first", "v1"));
        return (result, contents[0]);
    }

    /// <summary>
    /// Builds the problem directly, without the compiler, from the given board text.
    /// maximumLengthNm goes into the single net rule profile and stays null unless given.
    /// </summary>
    private static (QualifiedRoutingProblem Problem, QualifiedRoutingInputContent Source, byte[] Bytes) Problem(string board, long? maximumLengthNm = null)
    {
        var bytes = Encoding.UTF8.GetBytes(board);
        var source = new ArtifactRef("inputs/demo.kicad_pcb", ArtifactHash.Compute(bytes), "application/x-kicad-pcb");
        // A hash of fixed bytes rather than of a design root; no test reads a plan back from this
        // problem.
        var revision = new DesignRevisionHash(ArtifactHash.Compute(Encoding.UTF8.GetBytes("revision-1")));
        QualifiedRoutingEndpointBinding Endpoint(string pin, string part, string footprint, string reference, string pad) => new(
            new DesignPinId(StableDesignId.Parse(pin)), new DesignPartId(StableDesignId.Parse(part)), Net, 1,
            Guid.Parse(footprint), reference, "1", [Guid.Parse(pad)]);
        // The envelope repeats the outline bounds, then gives inner bounds 625_000 nm inside each
        // side. For example, 90_000_000 + 625_000 = 90_625_000 and 120_000_000 - 625_000 =
        // 119_375_000. The two Guids are Board's pad UUIDs.
        var closure = new QualifiedRoutingPhysicalClosure(
            QualifiedRoutingPhysicalV1.FrontierId, "outline", "stackup", "project", "F.Cu",
            new QualifiedRoutingBoardEnvelope(90_000_000, 40_000_000, 120_000_000, 70_000_000, 500_000,
                90_625_000, 40_625_000, 119_375_000, 69_375_000),
            [Guid.Parse("7b000000-0000-4000-8000-000000000003"), Guid.Parse("7b000000-0000-4000-8000-000000000006")],
            0, 0, 0);
        // In the net rule profile, 250_000, 200_000, 600_000 and 300_000 are Project's 0.25, 0.2,
        // 0.6 and 0.3 mm values, in nanometres.
        var problem = new QualifiedRoutingProblem(
            QualifiedRoutingV1.ProblemSchemaId, QualifiedRoutingV1.ProblemSchemaVersion, Package,
            new DesignBoardPlanId(StableDesignId.Parse("board-plan:main")), revision,
            Intent.Id, CanonicalDesignJson.ComputeHash(Intent),
            "torlavo.routing.problem-compiler", "v1",
            "torlavo.routing.two-layer", "v1", "shortest-first", "v1", [Net],
            [new QualifiedRoutingInputBinding("source", QualifiedRoutingV1.InputSourcePcb, source)],
            [new QualifiedRoutingMaterializationBinding(Net, 1, "SIG", "Default")],
            [Endpoint("pin:tp1-1", "part:tp1", "7b000000-0000-4000-8000-000000000001", "TP1", "7b000000-0000-4000-8000-000000000003"),
             Endpoint("pin:tp2-1", "part:tp2", "7b000000-0000-4000-8000-000000000004", "TP2", "7b000000-0000-4000-8000-000000000006")],
            closure,
            [new QualifiedRoutingNetRuleProfile(Net, [NetClass], ["F.Cu"], 250_000, 200_000, "through", 600_000, 300_000, 0,
                ["project"], null, maximumLengthNm, null, null)],
            null, null, null, null, null);
        return (problem, new QualifiedRoutingInputContent("source", bytes), bytes);
    }

    [Fact]
    public void Two_pad_net_is_generated_verified_ranked_and_finalized_into_a_plan_that_reads_back()
    {
        var (compiled, source) = Compiled();
        // On failure, reports every compilation issue's code, subject and diagnostic.
        Assert.True(compiled.Problem is not null, string.Join("\n", compiled.Issues.Select(i => i.Code + " " + i.Subject + " " + i.Diagnostic)));
        var problem = compiled.RequireProblem();
        // Copies the source bytes before any stage runs; the last assertion compares this copy
        // with the content afterwards.
        var bytes = source.ExactBytes.ToArray();

        var generation = QualifiedRoutingCandidateGenerator.Generate(problem, source).RequireBatch();
        // Pads at (100,50) and (110,55): no vertical path; a straight one and the two L-shapes.
        Assert.Equal(3, generation.CandidateCount);

        // Every candidate must pass, and each records the same 12 checks.
        var verification = QualifiedRoutingHardVerifier.Verify(problem, source, generation).RequireBatch();
        Assert.Equal(3, verification.PassCount);
        Assert.All(verification.Candidates, value => Assert.Equal(12, value.Checks.Count));

        var ranking = QualifiedRoutingPostGateRanker.Rank(problem, generation, verification).RequireBatch();
        var finalization = QualifiedRoutingPlanFinalizer.Finalize(problem, generation, verification, ranking);
        var plan = finalization.RequireFinalizedPlan();

        // The shortest candidate (the straight segment, 11.18 mm) is selected and becomes the plan.
        var track = Assert.Single(plan.Artifact.Document.Body.SelectedCopper.Tracks);
        // The straight track runs dx 10 mm and dy 5 mm, so it is sqrt(100 + 25) ≈ 11.18 mm long.
        // Each L-shape is 10 + 5 = 15 mm, so ranking picks the straight one. Its 250_000 nm width
        // is the Default class's 0.25 mm.
        Assert.Equal((100_000_000L, 50_000_000L, 110_000_000L, 55_000_000L, 250_000L),
            (track.StartXNm, track.StartYNm, track.EndXNm, track.EndYNm, track.WidthNm));
        Assert.Equal(QualifiedRoutingGenerationV1.DirectDiagonalGenerator,
            generation.Candidates.Single(value => value.CandidateId == finalization.SearchReceipt!.SelectedCandidateId).GeneratorId);

        // Reads the sealed plan bytes back, given the package, revision, source board artifact,
        // board plan and intent the problem was built for.
        var read = QualifiedRoutingArtifactReader.ReadPlan(plan.Artifact.ExactBytes, plan.Artifact.Artifact, Package,
            problem.SourceDesignRevisionHash, problem.SourceBoardArtifact, problem.BoardPlanId, Intent);
        Assert.True(read.IsComplete, read.Issue?.Diagnostic);
        // The PCB content given to every stage still equals the copy taken before the run.
        Assert.Equal(bytes, source.ExactBytes.ToArray());
    }

    [Fact]
    public void An_endpoint_that_names_no_pad_is_a_compilation_issue_not_a_problem()
    {
        var (compiled, _) = Compiled(secondPinHasPad: false);

        Assert.Null(compiled.Problem);
        // No problem is produced, and the outcome is Indeterminate rather than a routing failure;
        // the issue names the pin whose pad list is empty.
        Assert.Equal(QualifiedRoutingCompilationOutcome.Indeterminate, compiled.Outcome);
        Assert.Contains(compiled.Issues, value => value.Code == QualifiedRoutingCompilationIssueCode.MaterializedPadSetMismatch &&
            value.Subject == "pin:tp2-1");
    }

    [Fact]
    public void Routes_longer_than_the_net_maximum_fail_the_hard_gate_and_leave_no_plan()
    {
        // The shortest path between the pads is 11.18 mm; a 10 mm net maximum fails every candidate.
        var (problem, source, _) = Problem(Board, maximumLengthNm: 10_000_000);

        // The L-shapes, at 15 mm, also exceed the 10_000_000 nm limit, so no candidate survives
        // verification.
        var generation = QualifiedRoutingCandidateGenerator.Generate(problem, source).RequireBatch();
        var verification = QualifiedRoutingHardVerifier.Verify(problem, source, generation).RequireBatch();
        // Each candidate fails specifically on the route-length check with RouteLengthExceeded,
        // not on some other check.
        Assert.Equal((0, 3), (verification.PassCount, verification.FailCount));
        Assert.All(verification.Candidates, value => Assert.Contains(value.Checks, check =>
            check.CheckId == QualifiedRoutingHardVerificationV1.RouteLengthLimitCheck &&
            check.Issues.Any(issue => issue.Code == QualifiedRoutingHardIssueCode.RouteLengthExceeded)));

        var ranking = QualifiedRoutingPostGateRanker.Rank(problem, generation, verification).RequireBatch();
        var finalization = QualifiedRoutingPlanFinalizer.Finalize(problem, generation, verification, ranking);
        // Ranking still returns a batch, but finalization reports NoHardPass and produces no plan.
        Assert.Equal(QualifiedRoutingPlanFinalizationOutcome.NoHardPass, finalization.Outcome);
        Assert.Null(finalization.FinalizedPlan);
    }
}
