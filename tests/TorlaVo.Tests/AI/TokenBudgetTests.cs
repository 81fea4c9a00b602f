using Microsoft.SemanticKernel.ChatCompletion;
using TorlaVo.AI;
using Xunit;

namespace TorlaVo.Tests.AI;

public class TokenBudgetTests
{
    [Fact]
    public void TrimHistory_drops_oldest_exchanges_but_keeps_setup_and_latest_request()
    {
        var history = new ChatHistory();
        history.AddSystemMessage("setup");
        for (var i = 0; i < 6; i++) history.AddUserMessage(new string('x', 4_000));
        history.AddUserMessage("latest");

        var removed = TokenBudget.TrimHistory(history, maxTokens: 2_500);

        Assert.True(removed > 0);
        Assert.Equal("setup", history[0].Content);
        Assert.Equal("latest", history[^1].Content);
        Assert.True(TokenBudget.EstimateTokens(history) <= 2_500);
    }
}
