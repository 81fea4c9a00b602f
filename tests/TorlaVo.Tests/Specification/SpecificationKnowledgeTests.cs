/*
 * Tests the preparation guidance a specification works with. A review plan must carry guidance
 * whose checks cite only its own records and match the report's checks in order, and an edited
 * copy fails ValidateEdit. An intake request built from a message carries the knowledge for that
 * message, and a reply may cite only ids from that knowledge.
 */
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Specification;
using Xunit;

namespace TorlaVo.Tests.Specification;

public class SpecificationKnowledgeTests
{
    [Fact]
    public void A_review_plan_carries_the_verified_preparation_guidance_and_refuses_an_edited_copy()
    {
        var snapshot = SpecificationStarters.Create(SpecificationStarters.Watch, new PackageId(Guid.Parse("3c5e7a9b-1d2f-4a6b-8c0d-2e4f6a8b0c1d")));

        var plan = SpecificationReviewPlan.Create();
        plan.ValidateEdit(snapshot);

        Assert.NotEmpty(plan.Guidance.Records);
        Assert.NotEmpty(plan.Guidance.Checks);
        var ids = plan.Guidance.Records.Select(record => record.Id).ToHashSet(StringComparer.Ordinal);
        // Every knowledge id that a check cites must be one of the plan's record ids, compared
        // ordinally.
        Assert.All(plan.Guidance.Checks, check => Assert.All(check.KnowledgeIds, id => Assert.Contains(id, ids)));
        Assert.Equal(plan.Guidance.Checks.Select(check => check.Id), SpecificationReviewReport.Inspect(snapshot).Select(status => status.Check.Id));
        var first = plan.Guidance.Checks[0];
        // A copy that changes only the first check's question is enough to make ValidateEdit
        // throw.
        var edited = plan with { Guidance = plan.Guidance with { Checks = [first with { Question = "Is the board blue?" }, .. plan.Guidance.Checks.Skip(1)] } };
        Assert.Throws<InvalidDataException>(() => edited.ValidateEdit(snapshot));
    }

    [Fact]
    public void A_grounded_request_supplies_the_guidance_its_reply_may_cite()
    {
        var snapshot = SpecificationStarters.Create(SpecificationStarters.Watch, new PackageId(Guid.Parse("9b8a7c6d-5e4f-4a3b-9c2d-1e0f2a3b4c5d")));
        const string message = "Which operating temperature range and battery voltage should the watch meet?";

        var request = SpecificationIntake.CreateRequest(snapshot, message, []);

        Assert.NotNull(request.Knowledge);
        // Both sides go through canonical serialization, so the request's knowledge must equal
        // ForPreparation of the same message field by field.
        Assert.Equal(CanonicalDesignJson.Serialize(SpecificationKnowledge.ForPreparation(message)), CanonicalDesignJson.Serialize(request.Knowledge));
        Assert.Contains("\"knowledge\"", request.ContextJson);
        var cited = request.Knowledge.Records[0].Id;
        string Reply(string id) => "{\"message\":\"Let us state the range.\",\"followUpQuestions\":[],\"suggestions\":[{\"kind\":\"add-question\",\"targetId\":null," +
            "\"text\":\"What operating temperature range must the watch meet?\",\"rationale\":\"The range sets the parts.\",\"knowledgeIds\":[\"" + id + "\"]}]}";
        // Citing the first supplied record id yields one suggestion. Citing an id the request
        // never supplied makes ReadReply throw.
        Assert.Single(SpecificationIntake.ReadReply(snapshot, request, new SpecificationModelResponse(Reply(cited), "test", "model")).Response.Suggestions);
        Assert.Throws<InvalidDataException>(() => SpecificationIntake.ReadReply(snapshot, request, new SpecificationModelResponse(Reply("SPEC-NOT-SUPPLIED"), "test", "model")));
    }
}
