using Microsoft.SemanticKernel;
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

    [Fact]
    public void TrimHistory_leaves_no_tool_result_without_its_call()
    {
        var history = new ChatHistory();
        history.AddSystemMessage("setup");
        var call = new ChatMessageContent(AuthorRole.Assistant, new string('x', 4_000));
        call.Items.Add(new FunctionCallContent("read", "kb", "call-1"));
        history.Add(call);
        history.Add(new FunctionResultContent("read", "kb", "call-1", "result").ToChatMessage());
        history.AddUserMessage("next");
        history.AddUserMessage("latest");

        TokenBudget.TrimHistory(history, maxTokens: 100);

        Assert.DoesNotContain(history, message => message.Items.Any(item => item is FunctionResultContent));
        Assert.Equal("latest", history[^1].Content);
    }
}
