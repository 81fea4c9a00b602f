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

        Assert.Equal(SpecificationDecisions.Topics.Count, cards.Count(card => card.Template is not null));
        Assert.All(cards, card => Assert.False(card.IsDecided));
        var temperature = cards.Single(card => card.Template?.Key == "temperature");
        Assert.True(temperature.IsEnvironment);
        Assert.Equal(2, temperature.EnvironmentTargets.Count);
        Assert.All(temperature.EnvironmentTargets, target => Assert.NotEmpty(target.Gap));
    }

    [Fact]
    public void An_idea_spark_joins_the_conversation_brief_once()
    {
        var canvas = new SpecificationIdeaCanvas();
        var spark = canvas.Sparks[0];

        canvas.AddSpark(spark);
        canvas.AddSpark(spark);

        Assert.Equal(1, canvas.IncludedCount);
        var prompt = canvas.BuildPrompt();
        Assert.Contains("Explore: " + spark.Wish, prompt);
        Assert.Equal(prompt.IndexOf(spark.Wish, StringComparison.Ordinal), prompt.LastIndexOf(spark.Wish, StringComparison.Ordinal));
    }
}
