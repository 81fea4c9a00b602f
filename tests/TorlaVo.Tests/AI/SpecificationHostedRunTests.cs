/*
 * Builds specification drafts through the edit API and runs the hosted pipeline end to end against
 * a temporary bare git repository. Every edit takes the draft's current RevisionHash and returns a
 * change whose After snapshot replaces the draft, so the helpers run in order: Prepare clears
 * preparation gaps, AcceptDivider records a two-resistor circuit against a run plan, and
 * PositionOnBoard records the board and part positions. The hosted test checkpoints and freezes
 * twice, planning first through the schematic and then through production. It then checks the
 * published branch's outputs and that a repeated run returns the same result.
 */
using System.Text;
using System.Text.Json;
using LibGit2Sharp;
using TorlaVo.AI.Configuration;
using TorlaVo.AI.Specification;
using TorlaVo.Core.Design;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.IO;
using TorlaVo.Git.Specification;
using TorlaVo.Specification;
using Xunit;

namespace TorlaVo.Tests.AI;

/// <summary>
/// A hosted specification run from a bare repository holding a project commit and a frozen
/// specification whose accepted circuit is a two-resistor divider (Debian's Device:R and
/// Resistor_SMD footprints) on a recorded board with a cited physical stack and reviewed positions:
/// the run works in its own tree through production and publishes its task branch.
/// </summary>
public class SpecificationHostedRunTests
{
    /// <summary>
    /// One workflow name is passed to OpenBare, each run plan, the connection record and both
    /// ExecuteAsync calls, so all of them refer to the same workflow.
    /// </summary>
    private const string Workflow = "divider";

    /// <summary>
    /// A minimal symbol library with one symbol R whose two pins are numbered 1 and 2, matching the
    /// pin lists each part is given in AcceptDivider; its UTF-8 bytes are hashed and stored as a
    /// circuit asset.
    /// </summary>
    private const string SymbolLibrary = """
        (kicad_symbol_lib (version 20211014) (generator test)
          (symbol "R" (in_bom yes) (on_board yes)
            (property "Reference" "R" (id 0) (at 0 0 0))
            (property "Value" "R" (id 1) (at 0 0 0))
            (symbol "R_1_1"
              (pin passive line (at 0 3.81 270) (length 1.27) (name "~" (effects (font (size 1.27 1.27)))) (number "1" (effects (font (size 1.27 1.27)))))
              (pin passive line (at 0 -3.81 90) (length 1.27) (name "~" (effects (font (size 1.27 1.27)))) (number "2" (effects (font (size 1.27 1.27))))))))
        """;

    /// <summary>Answers, acceptance methods and all twelve principal choices, so the draft has no blocking gap.</summary>
    private static SpecificationSnapshot Prepare(SpecificationSnapshot draft)
    {
        // Read before any edit; its requirement and assumption ids supply the evidence link and
        // the markdown sections below.
        var contract = draft.Root.DesignContract;
        // Appends one evidence item against the current revision, linked to the first requirement
        // by id and carrying a small markdown file; the decisions below cite this item wherever a
        // topic requires a source.
        draft = SpecificationEvidence.Append(draft, draft.RevisionHash, new SpecificationEvidenceInput("Divider notes", "bench notes",
            "A resistor divider halves the input.", SpecificationEvidence.Outcomes[0], [contract.Requirements[0].Id.Value.ToString()],
            "notes.md", Encoding.UTF8.GetBytes("# Divider\n\nTwo equal resistors halve the input.\n"),
            new CanonicalInstant(new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero))), "Reviewer", Guid.NewGuid());
        // One markdown section per requirement giving Inspection as its acceptance method, then
        // one per assumption answered and marked resolved; with two requirements and one
        // assumption the text holds three top-level sections in that order.
        var text = string.Concat(contract.Requirements.Select(item => $"## requirement {item.Id.Value}\n### Acceptance method\nInspection.\n")
            .Concat(contract.Assumptions.Select(item => $"## question {item.Id.Value}\n### Answer\nAgreed.\n### Status (open or resolved)\nresolved\n")));
        // ApplyMarkdown returns a change; only its After snapshot is carried on.
        draft = SpecificationEdit.ApplyMarkdown(draft, text, "answers").After;
        // Single throws unless exactly one evidence item exists, which is the one appended above.
        var source = SpecificationEvidence.Read(draft).Single().Source;
        // Decides every topic in turn, each on the snapshot left by the previous change, so each
        // change passes the latest RevisionHash.
        foreach (var topic in SpecificationDecisions.Topics)
        {
            // Each topic has one card whose Template is that topic; Single throws if the draft
            // yields none or several.
            var card = SpecificationDecisions.Read(draft).Single(item => item.Template == topic);
            // A null market means no market record goes with this topic's change.
            var market = SpecificationMarketReview.MarketForTopic(topic.Key);
            // Marks the card decided with the topic's two options, choosing the first; the
            // evidence is cited only when the topic requires a source, and an environment record
            // covering every key of the topic is added only for environment cards.
            draft = SpecificationEdit.ChangeDecision(draft, draft.RevisionHash, new SpecificationDecisionChange(card.Id, topic.Title, "decided",
                [new DesignDecisionAlternative("first", topic.FirstOption), new DesignDecisionAlternative("second", topic.SecondOption)],
                "first", "Agreed for a bench divider.", topic.RequiresSource ? [source] : [], [],
                market is null ? null : new SpecificationMarketReview(market, "Bench divider", "No standard applies.", "Reviewer", "2026-01-02", []),
                card.IsEnvironment ? new SpecificationEnvironmentReview(topic.Key,
                    [.. SpecificationEnvironmentReview.Keys(topic.Key).Select(key => new SpecificationEnvironmentTarget(key, null, null, "Indoor bench."))]) : null),
                "decide-" + topic.Key).After;
        }
        return draft;
    }

    /// <summary>
    /// Binds a new plan to one frozen baseline by its identity, its snapshot's revision hash and
    /// the canonical JSON hash of its record; through names the last stage the run may reach, such
    /// as "schematic" or "production".
    /// </summary>
    private static SpecificationRunPlanView Plan(SpecificationGitRepository spec, SpecificationBaselineView baseline, string through) =>
        spec.CreateRunPlan(new SpecificationRunPlan("torlavo.specification.run-plan.v1", Guid.NewGuid(), Workflow, "Divider",
            through, "", baseline.Identity, baseline.Snapshot.RevisionHash, CanonicalDesignJson.ComputeHash(baseline.Record)));

    /// <summary>Accepts R1 and R2 joined IN-R1-MID-R2-GND against the first plan, and reviews the circuit's setup as the board's.</summary>
    private static SpecificationSnapshot AcceptDivider(SpecificationSnapshot draft, SpecificationRunPlanView plan, DesignModuleId? block = null)
    {
        // These symbol bytes and the footprint bytes below are each hashed several times below, so
        // the part hashes, the connection record's library hash and the asset dictionary keys
        // agree.
        var symbol = Encoding.UTF8.GetBytes(SymbolLibrary);
        // The footprint is read from the system KiCad footprint library path, so the test needs
        // that file installed.
        var footprint = File.ReadAllBytes("/usr/share/kicad/footprints/Resistor_SMD.pretty/R_0603_1608Metric.kicad_mod");
        // Every part is a 10k Device:R with the 0603 footprint, pins 1 and 2 both passive and
        // named "~", as in the symbol text above.
        SpecificationConnectionPart Part(string reference) => new(reference, "10k", "Device:R", "Resistor_SMD:R_0603_1608Metric",
            ArtifactHash.Compute(symbol), ArtifactHash.Compute(footprint), [new("1", "~", "Passive"), new("2", "~", "Passive")], ["1", "2"]);
        (string Net, string Reference, string Number)[] ends = [("IN", "R1", "1"), ("MID", "R1", "2"), ("MID", "R2", "1"), ("GND", "R2", "2")];
        // The four endpoints join IN to R1 pin 1, R1 pin 2 and R2 pin 1 to MID, and R2 pin 2 to
        // GND, so MID is the only net shared by both resistors; each endpoint passes the pin
        // number twice.
        var review = new SpecificationConnectionReview("torlavo.specification.connection-review.v1", Workflow,
            ArtifactHash.Compute(symbol), null, [Part("R1"), Part("R2")],
            [.. ends.Select(end => new SpecificationConnectionEndpoint(end.Net, end.Reference, end.Number, end.Number, "~"))], [], []);
        // The circuit's own setup as JSON: board family, power source, assembly style and one
        // interface named IN.
        var setup = JsonDocument.Parse("""{"boardFamily":"Divider","powerSource":"Bench supply","assemblyStyle":"Top-only","interfaces":["IN"]}""").RootElement;
        // The circuit record carries the plan's identity, tying the acceptance to the plan passed
        // in.
        var circuit = new SpecificationCircuitRecord("torlavo.specification.circuit-exploration.v13", plan.Identity, "A divider.", [], setup,
            review, [], [], null, null);
        // Parts go into the given module, or the logical graph's first module when none is given.
        var module = block ?? draft.Root.LogicalDesignGraph.Modules[0].Id;
        // Both pins of each resistor are declared as passive analog ends, and the part allows an
        // equivalent.
        SpecificationElectricalPartChoice Choice(string reference) => new(reference, module, "Divider resistor", "generic", null, "allow-equivalent",
            [.. new[] { "1", "2" }.Select(number => new SpecificationElectricalPinChoice(number, "passive", "analog", "analog", "Divider end", null, null, null))]);
        // Net intents for IN, MID and GND, with GND marked as ground.
        var intent = new SpecificationElectricalIntent([Choice("R1"), Choice("R2")],
            [new("IN", "analog", "analog"), new("MID", "analog", "analog"), new("GND", "ground", "analog")]);
        // Assets are keyed by their own hash, so each hash named in the parts resolves to its
        // bytes.
        var assets = new SpecificationCircuitAssets(new Dictionary<ArtifactHash, byte[]>
        {
            [ArtifactHash.Compute(symbol)] = symbol, [ArtifactHash.Compute(footprint)] = footprint,
        });
        draft = SpecificationEdit.AcceptElectricalIntent(draft, plan, circuit, intent, assets, "divider").After;
        // Single throws unless acceptance left exactly one shared setup source.
        var source = SpecificationSharedSetupSource.Read(draft).Single();
        // Adopts that source's artifact and values as the shared setup, with a basis computed from
        // the draft and that one source.
        return SpecificationEdit.ChangeSharedSetup(draft, draft.RevisionHash, new SpecificationSharedSetup("torlavo.specification.shared-setup", "v1",
            SpecificationSharedSetup.ComputeBasis(draft, [source]), source.Artifact, source.Values, "The divider's own setup."), "setup").After;
    }

    /// <summary>Records a 20 x 10 mm two-layer board (its physical stack citing the bench notes) and fixes R1 and R2 on it, each reviewed in 009's editors.</summary>
    private static SpecificationSnapshot PositionOnBoard(SpecificationSnapshot draft)
    {
        // Dimensions are strings as typed into the editor: a 20 by 10 rectangle with two copper
        // layers and a thickness of 1.6.
        var board = new SpecificationBoardSetupEditor(draft) { Shape = "rectangle", Width = "20", Height = "10", CopperLayers = "2", Thickness = "1.6", Material = "FR-4" };
        var physical = board.Physical;
        physical.Enabled = true;
        // Three stack rows, top copper, core and bottom copper, whose thicknesses sum to the
        // board's: 0.035 + 1.53 + 0.035 = 1.6.
        foreach (var (kind, layer, role, thickness, material) in new[] { ("Copper", "F.Cu", "Signal", "0.035", ""), ("DielectricCore", "", "", "1.53", "FR-4"), ("Copper", "B.Cu", "Signal", "0.035", "") })
        {
            physical.AddLayer();
            // AddLayer appends, so [^1] is the row just added; its first listed source is selected
            // as the row's citation.
            var row = physical.Layers[^1];
            (row.Kind, row.BoardLayer, row.CopperRole, row.Thickness, row.Material, row.Sources[0].Selected) = (kind, layer, role, thickness, material, true);
        }
        (physical.CopperFinish, physical.DielectricConstraints, physical.EdgeConnectorConstraint, physical.EdgePlating) = ("ENIG", "No", "None", "No");
        // The stack as a whole also cites its first listed source.
        physical.Sources[0].Selected = true;
        board.Reviewed = true;
        draft = SpecificationEdit.SetBoardSetup(draft, draft.RevisionHash, board.Build(), "board").After;
        // The positions editor is made from the draft that already holds the board setup.
        var positions = new SpecificationComponentPositionEditor(draft) { Rationale = "The divider reads left to right." };
        // Zip pairs the rows with X values 6 and 14 and stops at the shorter list; with Y at 5,
        // the middle of the 10-high board, R1 and R2 sit at (6, 5) and (14, 5), where the hosted
        // test expects them.
        foreach (var (row, x) in positions.Rows.Zip(["6", "14"]))
            (row.X, row.Y, row.IsFixed) = (x, "5", true);
        positions.Reviewed = true;
        return SpecificationEdit.SetComponentPositions(draft, draft.RevisionHash, positions.Build(), "positions").After;
    }

    [Fact]
    public void Mapping_an_interface_port_to_a_signal_and_terminal_records_the_pin_and_net_changes()
    {
        var draft = Prepare(SpecificationStarters.Create(SpecificationStarters.Watch, new PackageId(Guid.NewGuid())));
        // Single requires the Watch starter to have exactly one interface whose name begins with
        // Battery.
        var battery = draft.Root.LogicalDesignGraph.Interfaces.Single(item => item.Name.StartsWith("Battery", StringComparison.Ordinal));
        // A plan view built in memory from a 40-character identity, with null! for two of its
        // members, so no repository or freeze is needed; AcceptDivider itself reads only its
        // identity.
        var plan = new SpecificationRunPlanView(new SpecificationRunPlanIdentity(Guid.NewGuid(), new string('a', 40)), null!, new SpecificationBaselineView(null!, null!, draft));
        // The divider's parts go into the battery interface's module.
        draft = AcceptDivider(draft, plan, battery.ModuleId);
        // A port change with a null id adds a new port named VBAT to the interface.
        draft = SpecificationEdit.ChangeInterface(draft, draft.RevisionHash, new SpecificationInterfaceChange(battery.Id, "Battery input", "power-input", "power", "power",
            [new SpecificationInterfacePortChange(null, "VBAT", "input", "power", "power")]), "port").After;
        var graph = draft.Root.LogicalDesignGraph;
        // Single asserts the interface now has exactly one port.
        var port = graph.Ports.Single(item => item.InterfaceId == battery.Id);
        // R1's part id comes from the accepted electrical record; its pin with symbol key 1 is
        // then looked up in the graph.
        var r1 = SpecificationElectricalReader.Read(draft).SelectMany(receipt => receipt.Parts).Single(part => part.Reference == "R1").PartId;
        var pin = graph.Pins.Single(item => item.PartId == r1 && item.SymbolPinKey == "1");
        var mid = graph.Nets.Single(net => net.Name == "MID").Id;

        // Maps the new port to MID with one terminal on R1 pin 1.
        var edit = SpecificationEdit.MapInterface(draft, draft.RevisionHash, new SpecificationInterfaceMapping(battery.Id,
            [new SpecificationPortMapping(port.Id, mid, [new SpecificationMappedTerminal(pin.Id, "Battery plus")])]), "map");

        var after = edit.After.Root.LogicalDesignGraph;
        // After mapping, the pin carries the port id and is an endpoint of MID.
        Assert.Equal(port.Id, after.Pins.Single(item => item.Id == pin.Id).PortId);
        Assert.Contains(pin.Id.Value, after.Nets.Single(net => net.Id == mid).EndpointIds);
        // Sorting makes the comparison independent of operation order: one AssignPin and two
        // SetEndpointConnection.
        Assert.Equal(["AssignPin", "SetEndpointConnection", "SetEndpointConnection"], edit.ChangeSet.Operations.Select(operation => operation.OperationKind).Order());
    }

    /// <summary>
    /// Runs once with a layout model delegate and once without.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_hosted_run_generates_the_schematic_board_and_production_package_of_the_accepted_circuit_and_publishes_its_task_branch(bool layoutModel)
    {
        var root = Directory.CreateTempSubdirectory("torlavo-hosted-").FullName;
        try
        {
            var bare = Path.Combine(root, "project.git");
            Repository.Init(bare, isBare: true);
            string projectCommit;
            using (var repository = new Repository(bare))
            {
                // The project's library tables name Debian's KiCad libraries the accepted parts come from.
                var tree = new TreeDefinition();
                foreach (var (name, text) in new[]
                {
                    ("sym-lib-table", """(sym_lib_table (lib (name "Device")(type "KiCad")(uri "/usr/share/kicad/symbols/Device.kicad_sym")(options "")(descr "")))"""),
                    ("fp-lib-table", """(fp_lib_table (lib (name "Resistor_SMD")(type "KiCad")(uri "/usr/share/kicad/footprints/Resistor_SMD.pretty")(options "")(descr "")))"""),
                })
                    tree.Add(name, repository.ObjectDatabase.CreateBlob(new MemoryStream(Encoding.UTF8.GetBytes(text))), Mode.NonExecutableFile);
                // A signature at the Unix epoch keeps the commit's content independent of when the
                // test runs.
                var author = new Signature("Tester", "tester@example.com", DateTimeOffset.UnixEpoch);
                // Builds the commit directly in the object database, with no working tree and no
                // parents, then points main at it.
                var commit = repository.ObjectDatabase.CreateCommit(author, author, "Project", repository.ObjectDatabase.CreateTree(tree), [], false);
                repository.Refs.Add("refs/heads/main", commit.Id);
                // This commit id is the project state the hosted request names.
                projectCommit = commit.Sha;
            }
            var spec = SpecificationGitRepository.OpenBare(bare, Workflow, "Tester", "tester@example.com");
            var draft = Prepare(SpecificationStarters.Create(SpecificationStarters.Custom, new PackageId(Guid.NewGuid())));
            // Confirms Prepare left no blocking preparation gaps before anything is checkpointed.
            Assert.Equal("No blocking preparation gaps", SpecificationPreparation.Inspect(draft).BlockingSummary);
            var first = spec.Checkpoint(draft, null, Guid.NewGuid(), "Prepared");
            // Freezes the prepared draft for the EU/EEA and US markets and plans a run through the
            // schematic stage; the divider is accepted against this plan.
            var circuitPlan = Plan(spec, spec.Freeze(first.CommitId, "prepared", ["EU/EEA", "US"], Guid.NewGuid()), "schematic");
            // Second checkpoint, a child of the first, holding the accepted circuit, board and
            // positions.
            var accepted = spec.Checkpoint(PositionOnBoard(AcceptDivider(draft, circuitPlan)), first.CommitId, Guid.NewGuid(), "Accept the divider");
            // A second freeze, of that checkpoint, is planned through production; this is the plan
            // the hosted run executes.
            var plan = Plan(spec, spec.Freeze(accepted.CommitId, "accepted", ["EU/EEA", "US"], Guid.NewGuid()), "production");
            // The layout profile is passed only when a model is used.
            var request = new SpecificationHostedRunRequest(Guid.NewGuid(), plan.Identity, projectCommit, null, layoutModel ? new SpecificationHostedLayoutProfile("test", "layout") : null);

            // A reviewed layout model is asked for the sheet plan; a reply that is no plan leaves the intent-free layout.
            // Without one the run takes the connector-anchored path.
            var prompts = new List<string>();
            var activity = new Activity();
            // Layout intent is enabled in both cases; the model delegate records each prompt and
            // answers with text that is not a plan.
            var result = await SpecificationHostedRun.ExecuteAsync(bare, Workflow, request, new AiProviderSettings { EnableLayoutIntent = true },
                Path.Combine(root, "jobs"), activity, layoutModel ? (prompt, _) => { prompts.Add(prompt); return Task.FromResult("No plan."); } : null);

            // A prompt naming both LayoutIntentPlan and R1 is sent exactly when a model was
            // supplied.
            Assert.Equal(layoutModel, prompts.Any(prompt => prompt.Contains("LayoutIntentPlan", StringComparison.Ordinal) && prompt.Contains("R1", StringComparison.Ordinal)));

            // Every stage through the plan's production ran; the qualified package of the accepted
            // circuit passed the schematic gate and the run's one commit is published.
            Assert.Equal("Complete", result.State);
            Assert.Contains(activity.Reports, report => report.Stage == "SchematicGeneration" && report.Kind == SpecificationRunActivityKind.Recorded);
            using var published = new Repository(bare);
            // The published branch is "ai/" plus the activation id as 32 hex digits without
            // hyphens ("N" format), and its tip must be the result's commit.
            var tip = published.Branches["ai/" + request.ActivationId.ToString("N")].Tip;
            Assert.Equal(result.Identity.CommitId, tip.Sha);
            var package = $".torlavo/design-workflows/{result.Identity.WorkflowId}/schematic-package/";
            Assert.NotNull(tip[package + "qualified-schematic-manifest.json"]);
            var schematic = KicadSchParser.Parse(((Blob)tip[package + "artifacts/root.kicad_sch"].Target).GetContentText());
            // References beginning with '#' are left out, leaving only the two resistors.
            Assert.Equal(["R1", "R2"], schematic.Symbols.Select(symbol => symbol.Reference).Where(name => name[0] != '#').Order());
            // Distinct collapses repeated labels; GND is not among them.
            Assert.Equal(["IN", "MID"], schematic.Labels.Select(label => label.Name).Distinct().Order());

            // The board stage placed R1 and R2 where the reviewed positions fixed them, on their
            // nets, routed every connection and wrote its gate report beside the board.
            var board = KicadPcbParser.Parse(((Blob)tip[result.Identity.WorkflowId + ".kicad_pcb"].Target).GetContentText());
            // Positions are in KiCad's nanometre units, so 6 mm reads 6000000; pads are ordered by
            // number and named by their net, giving R1 on IN and MID and R2 on MID and GND.
            Assert.Equal(["R1 (6000000, 5000000) IN MID", "R2 (14000000, 5000000) MID GND"], board.Footprints.Where(footprint => footprint.Reference[0] == 'R')
                .Select(footprint => $"{footprint.Reference} {footprint.Position} " + string.Join(" ", footprint.Pads.OrderBy(pad => pad.Number).Select(pad => board.Nets.GetByCode(pad.NetCode)?.Name))).Order());
            Assert.NotEmpty(board.Tracks);
            var gate = JsonDocument.Parse(((Blob)tip[result.Identity.WorkflowId + ".gate-report.json"].Target).GetContentText()).RootElement;
            Assert.Equal(0, gate.GetProperty("Connectivity").GetProperty("UnconnectedCount").GetInt32());

            // The production stage retained its package: the placement file puts R1 where it was fixed (KiCad's Y up).
            Assert.NotNull(tip[$".torlavo/design-workflows/{result.Identity.WorkflowId}/production-package-index.json"]);
            // The production folder has a single entry, and that entry's tree holds the output
            // files.
            var production = (Tree)((Tree)tip["production"].Target).Single().Target;
            // X reads 6 as placed and Y reads -5 because the placement file's Y axis runs opposite
            // to the board's; rotation is 0 on the top side.
            Assert.Contains("R1,10k,Resistor_SMD:R_0603_1608Metric,6,-5,0,top", ((Blob)production["pcb-pos.csv"].Target).GetContentText());

            // The same job run again reads its receipt back against the committed execution, generating nothing.
            var asked = prompts.Count;
            Assert.Equal(result, await SpecificationHostedRun.ExecuteAsync(bare, Workflow, request, new AiProviderSettings(), Path.Combine(root, "jobs")));
            Assert.Equal(asked, prompts.Count);
        }
        finally
        {
            // Files under the git repositories can be marked read-only, which would make the
            // recursive delete fail, so their attributes are reset first.
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                File.SetAttributes(file, FileAttributes.Normal);
            Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>
    /// Adds each progress report to its list synchronously, so the reports can be inspected once
    /// the run returns.
    /// </summary>
    private sealed class Activity : IProgress<SpecificationRunActivity>
    {
        public List<SpecificationRunActivity> Reports { get; } = [];

        public void Report(SpecificationRunActivity value) => Reports.Add(value);
    }
}
