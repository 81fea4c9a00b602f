/*
 * Tests carrying captured circuit research from one run plan to another. Evidence that holds a
 * packed circuit record is appended to a draft snapshot, and the resulting snapshot backs two run
 * plans on the same baseline. SpecificationCircuitCarryReview.Create is then asked to move the
 * record between those plans by its evidence hash.
 */
using System.Text;
using TorlaVo.Core.Design;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Specification;
using Xunit;

namespace TorlaVo.Tests.Specification;

public class SpecificationCircuitCarryTests
{
    [Fact]
    public void Captured_circuit_research_carries_into_another_plan_of_its_baseline_but_not_into_its_own_plan()
    {
        var package = new PackageId(Guid.Parse("4f1c2a9e-8d3b-4c5e-9a7f-1b2c3d4e5f62"));
        SpecificationSnapshot draft = SpecificationStarters.Create(SpecificationStarters.SmokeAlarm, package);
        // The record names sourceId as its plan, so the source view built below is the plan the
        // research came from.
        var sourceId = new SpecificationRunPlanIdentity(Guid.NewGuid(), new string('a', 40));
        var record = new SpecificationCircuitRecord("torlavo.specification.circuit-exploration.v13", sourceId, "Done.",
            ["Which supply?"], null, null, [], [], null, null);
        var input = new SpecificationEvidenceInput("Supply research", "circuit conversation", "The supply choice is open.",
            SpecificationEvidence.Outcomes[2], [draft.Root.DesignContract.Requirements[0].Id.Value.ToString()], "circuit-research.json",
            SpecificationCircuitEvidenceArchive.Pack(record.Export()),
            new CanonicalInstant(new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero)));
        // Append is keyed to the draft's revision hash. The snapshot it returns holds the evidence
        // whose record hash is read on the next line.
        SpecificationSnapshot frozen = SpecificationEvidence.Append(draft, draft.RevisionHash, input, "Reviewer", Guid.NewGuid());
        string hash = SpecificationEvidence.Read(frozen).Single().Record.EvidenceRecordHash.ToString()!;
        // Builds a plan view over the given snapshot on one fixed baseline, titled from the first
        // commit character ("Plan a", "Plan b"). Plans made here therefore differ only in identity
        // and snapshot.
        SpecificationRunPlanView Plan(SpecificationRunPlanIdentity id, SpecificationSnapshot snapshot)
        {
            var baseline = new SpecificationBaselineIdentity("baseline-1", new string('d', 40), new string('e', 40), new string('f', 40));
            var baselineRecord = new SpecificationBaselineRecord(SpecificationBaselineRecord.V1SchemaId, SpecificationBaselineRecord.V1SchemaVersion,
                Guid.NewGuid(), "main-flow", "Baseline", "exploration", package, snapshot.Root.Revision, baseline.ContentCommit,
                snapshot.RevisionHash, "design", "v1", ["EU"], []);
            return new(id, new SpecificationRunPlan("torlavo.specification.run-plan.v1", id.RunId, "main-flow", "Plan " + id.CommitId[0],
                "schematic", "", baseline, snapshot.RevisionHash, ArtifactHash.Compute(Encoding.UTF8.GetBytes("baseline"))),
                new SpecificationBaselineView(baseline, baselineRecord, snapshot));
        }
        var source = Plan(sourceId, frozen);
        var target = Plan(new SpecificationRunPlanIdentity(Guid.NewGuid(), new string('b', 40)), frozen);

        // Carrying into another plan of the same baseline yields the record's questions and an
        // origin that points back to sourceId and the evidence hash.
        var review = SpecificationCircuitCarryReview.Create(source, target, hash);

        Assert.Equal(["Which supply?"], review.Questions);
        Assert.Equal(hash, review.Origin.EvidenceHash);
        Assert.Equal(sourceId, review.Origin.Plan);
        // A plan used as both source and target is refused. A plan built on draft, whose snapshot
        // lacks evidence with this hash, is refused by RequireCaptured.
        Assert.Throws<InvalidOperationException>(() => SpecificationCircuitCarryReview.Create(target, target, hash));
        Assert.Throws<InvalidOperationException>(() =>
            SpecificationCircuitCarryReview.RequireCaptured(Plan(target.Identity, draft), hash));
    }
}
