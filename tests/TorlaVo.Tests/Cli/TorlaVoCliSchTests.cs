/*
 * Calls the CLI entry point Program.Main with sch subcommands and checks its exit codes and the
 * files it writes. The first test runs the built-in power_management specialist evaluation. The
 * second replays a two-turn scripted session offline and reads back its session report. The third
 * checks that loop-eval without a route fails before it writes any output. The first two tests use
 * GUID-named temp folders and delete them in finally.
 */
using System.Text.Json;
using Xunit;

namespace TorlaVo.Tests.Cli;

public class TorlaVoCliSchTests
{
    [Fact]
    public async Task Sch_specialist_eval_sweeps_the_built_in_scenarios_and_writes_its_report()
    {
        // The GUID suffix keeps the folder unique per run. Main creates the folder, so finally
        // deletes it only if it exists.
        var output = Path.Combine(Path.GetTempPath(), "torlavo-cli-eval-" + Guid.NewGuid().ToString("N"));
        try
        {
            Assert.Equal(0, await TorlaVo.Cli.Program.Main(["sch", "specialist-eval", "-o", output]));

            using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "specialist-eval-report.json")));
            var aggregate = report.RootElement.GetProperty("aggregate");
            Assert.Equal("power_management", report.RootElement.GetProperty("specialistId").GetString());
            Assert.True(aggregate.GetProperty("scenarios").GetInt32() > 0);
            // No scenario may contain a numeric claim without a citation.
            Assert.Equal(0, aggregate.GetProperty("uncitedNumericClaims").GetInt32());
        }
        finally
        {
            if (Directory.Exists(output)) Directory.Delete(output, recursive: true);
        }
    }

    [Fact]
    public async Task Sch_specialist_replays_a_recorded_power_session_offline_through_the_real_tools()
    {
        var project = Path.Combine(Path.GetTempPath(), "torlavo-cli-specialist-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(project);
        try
        {
            var script = Path.Combine(project, "session.json");
            // The first turn's canned call passes real values to calc_ldo_dissipation: (5 − 3.3) ×
            // 0.2 = 0.34 W, which matches the canned reply. The second turn has only a reply.
            File.WriteAllText(script, """
                {
                  "version": "v1",
                  "turns": [
                    {
                      "user": "What does an LDO dissipate from 5 V to 3.3 V at 0.2 A?",
                      "expectedTools": ["calc_ldo_dissipation"],
                      "cannedToolCalls": [ { "tool": "calc_ldo_dissipation", "arguments": { "vinV": 5, "voutV": 3.3, "currentA": 0.2 } } ],
                      "cannedReply": "0.34 W."
                    },
                    {
                      "user": "and the rail blocks?",
                      "expectedTools": ["list_rail_blocks"],
                      "cannedReply": "ldo_rail fits."
                    }
                  ]
                }
                """);

            // The second turn expects a tool its canned reply never calls: the assertion fails the run.
            Assert.Equal(1, await TorlaVo.Cli.Program.Main(["sch", "specialist", "power_management", "--script", script, "--project", project]));

            // Session reports go under the project's .torlavo/specialist-sessions. The recursive
            // search with Single requires exactly one report anywhere beneath it.
            var sessions = Path.Combine(project, ".torlavo", "specialist-sessions");
            using var report = JsonDocument.Parse(File.ReadAllText(
                Directory.GetFiles(sessions, "session-report.json", SearchOption.AllDirectories).Single()));
            Assert.Equal("offline-canned", report.RootElement.GetProperty("mode").GetString());
            var turns = report.RootElement.GetProperty("turns").EnumerateArray().ToList();
            // calledTools lists the tools that were actually invoked, here just the canned call.
            Assert.Equal(["calc_ldo_dissipation"], turns[0].GetProperty("calledTools").EnumerateArray().Select(t => t.GetString()));
            Assert.True(turns[0].GetProperty("passed").GetBoolean());
            // missingTools names the expected tool that was never called, which is why Main
            // returned 1.
            Assert.Equal(["list_rail_blocks"], turns[1].GetProperty("missingTools").EnumerateArray().Select(t => t.GetString()));
        }
        finally
        {
            Directory.Delete(project, recursive: true);
        }
    }

    [Fact]
    public async Task Sch_loop_eval_without_a_route_is_a_usage_error_before_any_corpus_or_provider_is_touched()
    {
        var output = Path.Combine(Path.GetTempPath(), "torlavo-cli-loop-" + Guid.NewGuid().ToString("N"));
        // The usage error returns 1. The output folder never exists, which shows the run stopped
        // before any writing, so no cleanup is needed.
        Assert.Equal(1, await TorlaVo.Cli.Program.Main(["sch", "loop-eval", "-o", output]));
        Assert.False(Directory.Exists(output));
    }
}
