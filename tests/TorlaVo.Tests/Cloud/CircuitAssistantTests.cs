/*
 * SetupAsync writes a one-symbol library into the test root and builds a run plan whose frozen
 * specification has the LDO33 datasheet appended as evidence. Both tests put the same question to
 * SpecificationCircuitAssistant.ExploreAsync. The first test uses the real model client against an
 * HTTPS server. It checks that the bound evidence's quote, page hash, offset and candidate hash
 * all match the facts the lookups produced, and that they survive export and restore. The second
 * test uses a scripted model whose first research cites a page never read. It checks that the
 * update is refused, the refusal reaches the model's next request, and the research stays empty.
 */
using System.Text;
using TorlaVo.AI.Configuration;
using TorlaVo.AI.Specification;
using TorlaVo.Core.Design;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Library;
using TorlaVo.Specification;
using Xunit;

namespace TorlaVo.Tests.Cloud;

/// <summary>
/// A circuit question answered by the specification circuit assistant through the program's model
/// client against the cloud stand-in's model route: the page of a captured datasheet is read on the
/// model's request, the reply's research is bound to the exact Passage it cites, and the answer view
/// answers from that retained evidence.
/// </summary>
public sealed class CircuitAssistantTests
{
    /// <summary>
    /// The datasheet indents this sentence, so the evidence start must locate it exactly within the
    /// page text.
    /// </summary>
    private const string Passage = "The output is fixed at 3.3 V with 800 mA maximum current.";

    /// <summary>A symbol library holding LDO33 and a frozen plan whose specification captured the LDO33 datasheet.</summary>
    private static async Task<(LibraryService Library, SpecificationRunPlanView Plan)> SetupAsync(string root)
    {
        // The table names the library Regulators and resolves its path through KIPRJMOD, which is
        // how the question's Regulators:LDO33 finds the symbol below.
        File.WriteAllText(Path.Combine(root, "sym-lib-table"),
            "(sym_lib_table (lib (name \"Regulators\")(type \"KiCad\")(uri \"${KIPRJMOD}/regulators.kicad_sym\")(options \"\")(descr \"\")))");
        File.WriteAllText(Path.Combine(root, "regulators.kicad_sym"), """
            (kicad_symbol_lib (version 20211014) (generator test)
              (symbol "LDO33" (in_bom yes) (on_board yes)
                (property "Reference" "U" (id 0) (at 0 0 0))
                (property "Value" "LDO33" (id 1) (at 0 0 0))
                (symbol "LDO33_1_1"
                  (pin power_in line (at 0 0 0) (length 2.54) (name "VIN" (effects (font (size 1.27 1.27)))) (number "1" (effects (font (size 1.27 1.27)))))
                  (pin power_out line (at 0 2.54 0) (length 2.54) (name "VOUT" (effects (font (size 1.27 1.27)))) (number "2" (effects (font (size 1.27 1.27))))))))
            """);
        var library = new LibraryService();
        library.Configure(root, root);
        // The scan must finish before the assistant can look up the symbol.
        await library.ScanLibrariesAsync();

        var package = new PackageId(Guid.NewGuid());
        var draft = SpecificationStarters.Create(SpecificationStarters.SmokeAlarm, package);
        var datasheet = Encoding.UTF8.GetBytes($"# LDO33 regulator\n\nThe LDO33 accepts inputs from 4.5 V to 12 V.\n  {Passage}\nThermal shutdown protects the die.\n");
        // The datasheet is appended at the draft's current revision hash and linked to the first
        // requirement. The new revision hash is what the plan and baseline record below.
        var frozen = SpecificationEvidence.Append(draft, draft.RevisionHash, new SpecificationEvidenceInput("LDO33 datasheet", "vendor datasheet",
            "The regulator's ratings.", SpecificationEvidence.Outcomes[2], [draft.Root.DesignContract.Requirements[0].Id.Value.ToString()],
            "ldo33.md", datasheet, new CanonicalInstant(new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero))), "Reviewer", Guid.NewGuid());
        var id = new SpecificationRunPlanIdentity(Guid.NewGuid(), new string('a', 40));
        var baseline = new SpecificationBaselineIdentity("baseline-1", new string('d', 40), new string('e', 40), new string('f', 40));
        // The plan and the baseline both carry frozen.RevisionHash, which ties them to the
        // specification that holds the datasheet evidence.
        var plan = new SpecificationRunPlanView(id, new SpecificationRunPlan("torlavo.specification.run-plan.v1", id.RunId, "main-flow", "Plan",
                "schematic", "", baseline, frozen.RevisionHash, ArtifactHash.Compute(Encoding.UTF8.GetBytes("baseline"))),
            new SpecificationBaselineView(baseline, new SpecificationBaselineRecord(SpecificationBaselineRecord.V1SchemaId,
                SpecificationBaselineRecord.V1SchemaVersion, Guid.NewGuid(), "main-flow", "Baseline", "exploration", package,
                frozen.Root.Revision, baseline.ContentCommit, frozen.RevisionHash, "design", "v1", ["EU"], []), frozen));
        return (library, plan);
    }

    [Fact]
    public async Task A_circuit_question_is_answered_with_its_evidence_bound_to_the_cited_datasheet_passage()
    {
        var root = Directory.CreateTempSubdirectory("torlavo-circuit-").FullName;
        var cloud = await HttpsCloud.StartAsync(root);
        try
        {
            var (library, plan) = await SetupAsync(root);
            var model = new SpecificationIntakeModel(() => new AiProviderSettings
            {
                Provider = AiProviderType.TorlaVoWeb, Endpoint = cloud.Url + "/v1", ModelId = "pcb-assist-lite", ApiKey = cloud.Key
            });
            const string question = "What output current can Regulators:LDO33 deliver?";

            // The empty list means the question starts with no prior conversation.
            var answer = await SpecificationCircuitAssistant.ExploreAsync(model, plan, library, question, []);

            // The named symbol was inspected, the model asked for the datasheet page and cited it; the
            // research was reviewed against its sources and the answer view wrote the answer.
            Assert.Equal(["document-search", "symbol", "document-page"], answer.Facts.Select(fact => fact.Lookup.Kind));
            // Four exchanges with the model; the third carries the source-coverage response format
            // used to review the research.
            Assert.Equal(4, answer.Exchanges.Count);
            Assert.StartsWith("torlavo_source_coverage_", answer.Exchanges[2].Request.ResponseFormat!.Name);
            Assert.Contains(question, answer.Message);
            Assert.Contains(Passage, answer.Message);
            // The nested Single calls require exactly one role, one function in it and one piece
            // of evidence.
            var evidence = Assert.Single(Assert.Single(Assert.Single(answer.Research!.Roles).Functions!).Evidence);
            var page = new SpecificationDocumentExploration(answer.Facts).Pages.Single();
            Assert.Equal(Passage, evidence.Quote);
            Assert.Equal(page.FactHash, evidence.PageHash);
            // Start is an offset into the page's text, and the quote must appear there verbatim.
            Assert.Equal(Passage, page.Page.Text.Substring(evidence.Start, Passage.Length));
            Assert.Equal(new SpecificationLibraryExploration(answer.Facts).Items.Single(item => item.Kind == "symbol").RecordHash, evidence.CandidateHash);
            Assert.Equal(question, answer.Research.Roles[0].RequestQuote);

            // The saved record keeps the bound research and reads back for the same plan.
            var record = SpecificationCircuitRecord.Read(answer.ExportEvidence([new("user", question), new("assistant", answer.Message)]));
            var restored = SpecificationCircuitRestore.ReadRecorded(record, plan).Research!.Roles[0].Functions![0].Evidence[0];
            Assert.Equal((evidence.PageHash, evidence.Start, evidence.Quote, evidence.CandidateHash),
                (restored.PageHash, restored.Start, restored.Quote, restored.CandidateHash));
        }
        finally
        {
            await cloud.DisposeAsync();
            Directory.Delete(root, true);
        }
    }

    /// <summary>A model reply that cites a page it never had read, then one without a citation.</summary>
    private sealed class UnreadCitationModel : ISpecificationIntakeModel
    {
        /// <summary>
        /// Every request is kept so the test can read the context sent with the second one.
        /// </summary>
        public List<SpecificationIntakeRequest> Requests { get; } = [];

        public Task<SpecificationModelResponse> CompleteAsync(SpecificationIntakeRequest request, CancellationToken cancellationToken = default)
        {
            Requests.Add(request);
            // The hash of text the assistant never received, so it matches no page that was read.
            var unread = ArtifactHash.Compute(Encoding.UTF8.GetBytes("a page never read")).ToString();
            // Only the first reply has research, with function evidence citing the unread page.
            // Every later reply has an empty roles list.
            var research = Requests.Count == 1
                ? $$"""{"roles":[{"id":"supply","need":"Output current","requestIndex":0,"candidates":[0],"openIssues":["Current unread"],"nextSearches":[],"evidence":[],"functions":[{"id":"current","need":"Output current","openIssues":["Current unread"],"evidence":[{"candidate":0,"pageRef":"{{unread}}","excerptIndex":0,"relationship":"supports-role","interpretation":"States the current.","conditions":["As cited"]}],"nextReads":[]}]}]}"""
                : """{"roles":[]}""";
            return Task.FromResult(new SpecificationModelResponse(
                $$"""{"message":"Reply {{Requests.Count}}","questions":[],"lookups":[],"setup":null,"research":{{research}}}""", "test", "test"));
        }
    }

    [Fact]
    public async Task A_citation_of_an_unread_page_is_refused_and_returned_to_the_model_with_the_research_unchanged()
    {
        var root = Directory.CreateTempSubdirectory("torlavo-circuit-").FullName;
        try
        {
            var (library, plan) = await SetupAsync(root);
            var model = new UnreadCitationModel();

            var answer = await SpecificationCircuitAssistant.ExploreAsync(model, plan, library, "What output current can Regulators:LDO33 deliver?", []);

            // The refused update causes exactly one more round with the model.
            Assert.Equal(2, model.Requests.Count);
            Assert.Contains("The research update was not applied", model.Requests[1].ContextJson);
            Assert.Equal("Reply 2", answer.Message);
            // The research is empty: the refused first update was never applied, and the second
            // reply had no roles.
            Assert.Empty(answer.Research!.Roles);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
