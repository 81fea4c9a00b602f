/*
 * Replays a two-turn recorded session offline through a reviewer specialist whose one tool reads
 * the project summary from a temporary workspace. The first turn's canned tool call runs against
 * the real WorkspacePlugin, so its result must equal the summary written at the start. The second
 * turn makes no call. Token spend is checked against the recorded rounds.
 */
using TorlaVo.AI.Persistence;
using TorlaVo.AI.Plugins;
using TorlaVo.AI.Specialists;
using Xunit;

namespace TorlaVo.Tests.AI;

public class SpecialistReplayTests
{
    [Fact]
    public async Task Recorded_session_replays_offline_through_the_real_tools_and_gives_its_recorded_outcome()
    {
        var dir = Directory.CreateTempSubdirectory("torlavo-specialist-").FullName;
        try
        {
            // The summary is written before the replay so the real plugin has this exact text to
            // return.
            new ProjectWorkspace(dir).WriteSummary("3V3 rail: AP2112K, 180 mA load");
            var definition = new SpecialistDefinition
            {
                Id = "power_integrity", Title = "Power integrity", Kind = SpecialistKind.Reviewer,
                ToolSet = ["WorkspacePlugin.read_project_summary"], BudgetTokens = 10_000,
                SystemPrompt = "Review the power tree.",
            };
            var script = RecordedSessionScript.Parse("""
                {
                  "version": "v1",
                  "turns": [
                    {
                      "user": "what regulates the 3V3 rail?",
                      "expectedTools": ["read_project_summary"],
                      "cannedToolCalls": [ { "tool": "read_project_summary", "arguments": {} } ],
                      "cannedReply": "An AP2112K LDO; the 180 mA load is within its rating."
                    },
                    { "user": "thanks", "cannedReply": "You're welcome." }
                  ]
                }
                """);

            // The plugin factory builds a new workspace over the same directory, which is how it
            // sees the summary written above.
            var replay = await ScriptedSessionReplay.RunAsync(
                definition, () => [new WorkspacePlugin(() => new ProjectWorkspace(dir))], script);

            Assert.True(replay.EndedCleanly);
            Assert.Equal(["An AP2112K LDO; the 180 mA load is within its rating.", "You're welcome."],
                replay.Turns.Select(t => t.Reply));
            // The canned call reached the real plugin: its result is the project's own summary.
            var call = Assert.Single(replay.Turns[0].ToolCalls);
            Assert.Equal(("read_project_summary", "3V3 rail: AP2112K, 180 mA load"), (call.Tool, call.Result));
            Assert.Empty(replay.Turns[1].ToolCalls);
            // Spend is what the recorded rounds report: a tool round (120) and two final replies (80 each).
            Assert.Equal(280, replay.TokensSpent);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
