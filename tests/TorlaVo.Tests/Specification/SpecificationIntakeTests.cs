/*
 * Covers the intake side of a specification. It reads decision cards from a new starter, builds a
 * conversation prompt on the idea canvas, and parses a model reply into suggestions that are
 * reviewed before acceptance. Each reply is read against the snapshot and request it answers, and
 * ReadReply throws InvalidDataException for a reply it refuses.
 */
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Specification;
using Xunit;

namespace TorlaVo.Tests.Specification;

public class SpecificationIntakeTests
{
    [Fact]
    public void A_new_specification_lists_every_principal_choice_open_and_its_environment_ranges_unlinked()
    {
        var snapshot = SpecificationStarters.Create(SpecificationStarters.Watch, new PackageId(Guid.Parse("0d8f6b1e-2c4a-4e7b-9f3d-5a6b7c8d9e01")));

        var cards = SpecificationDecisions.Read(snapshot);

        // There are as many cards with a template as there are topics, and on a fresh starter no
        // card is decided.
        Assert.Equal(SpecificationDecisions.Topics.Count, cards.Count(card => card.Template is not null));
        Assert.All(cards, card => Assert.False(card.IsDecided));
        var temperature = cards.Single(card => card.Template?.Key == "temperature");
        Assert.True(temperature.IsEnvironment);
        // Temperature is an environment card with two targets, and each target still carries a
        // non-empty gap.
        Assert.Equal(2, temperature.EnvironmentTargets.Count);
        Assert.All(temperature.EnvironmentTargets, target => Assert.NotEmpty(target.Gap));
    }

    [Fact]
    public void An_idea_spark_joins_the_conversation_brief_once_and_the_canvas_reports_it()
    {
        var canvas = new SpecificationIdeaCanvas();
        var spark = canvas.Sparks[0];
        var changed = new List<string?>();
        canvas.PropertyChanged += (_, args) => changed.Add(args.PropertyName);

        // Adding the same spark twice counts it once, and the change raises notifications for both
        // the brief summary and the inspiration status.
        canvas.AddSpark(spark);
        canvas.AddSpark(spark);

        Assert.Equal(1, canvas.IncludedCount);
        Assert.Contains(nameof(SpecificationIdeaCanvas.BriefSummary), changed);
        Assert.Contains(nameof(SpecificationIdeaCanvas.InspirationStatus), changed);
        var prompt = canvas.BuildPrompt();
        Assert.Contains("Explore: " + spark.Wish, prompt);
        // IndexOf equal to LastIndexOf shows that the wish appears only once in the prompt.
        Assert.Equal(prompt.IndexOf(spark.Wish, StringComparison.Ordinal), prompt.LastIndexOf(spark.Wish, StringComparison.Ordinal));
    }

    [Fact]
    public void A_reply_question_is_read_against_its_snapshot_and_reviewed_for_acceptance()
    {
        var snapshot = SpecificationStarters.Create(SpecificationStarters.Watch, new PackageId(Guid.Parse("7a1e5c3b-9d2f-4b6a-8c0e-1f2a3b4c5d6e")));
        var request = new SpecificationIntakeRequest(snapshot.Root.PackageId, snapshot.RevisionHash, SpecificationIntake.SystemPrompt, "{\"message\":\"Battery?\"}", null);
        var reply = SpecificationIntake.ReadReply(snapshot, request, new SpecificationModelResponse(
            "{\"message\":\"Let us agree the battery.\",\"followUpQuestions\":[],\"suggestions\":[{\"kind\":\"add-question\",\"targetId\":null,\"text\":\"Which battery chemistry is preferred?\",\"rationale\":\"The runtime depends on it.\",\"knowledgeIds\":[]}]}",
            "test", "model"));

        // The reply's single add-question suggestion, which has no target, becomes one review row.
        // Its text is edited and it is included before Build.
        var review = SpecificationSuggestionReview.CreateBatch(snapshot, reply.Response.Suggestions).Single();
        review.Text = "Which battery chemistry and capacity are preferred?";
        review.Include = true;
        var accepted = review.Build();

        Assert.Equal("Explore an open question", review.ActionLabel);
        // Index 0 is the suggestion's position in the reply, and the accepted text is the edited
        // one rather than the model's.
        Assert.Equal(0, accepted.Index);
        Assert.Equal("Which battery chemistry and capacity are preferred?", accepted.Text);
        // This reply names a target id and omits knowledgeIds, and ReadReply refuses it.
        Assert.Throws<InvalidDataException>(() => SpecificationIntake.ReadReply(snapshot, request, new SpecificationModelResponse(
            "{\"message\":\"x\",\"followUpQuestions\":[],\"suggestions\":[{\"kind\":\"add-question\",\"targetId\":\"requirement:none\",\"text\":\"Q?\",\"rationale\":\"R\"}]}",
            "test", "model")));
    }
}
