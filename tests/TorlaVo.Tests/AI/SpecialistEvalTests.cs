using TorlaVo.AI.Specialists;
using TorlaVo.AI.Specialists.Tools;
using Xunit;

namespace TorlaVo.Tests.AI;

public class SpecialistEvalTests
{
    // The power specialist's compiled tools (its rail-block materializer waits on the schematic edit).
    private static readonly SpecialistDefinition s_power = new()
    {
        Id = "power_management", Title = "Power management", Kind = SpecialistKind.Designer,
        ToolSet = ["PowerCalculationTools", "PowerRequirementsTools", "TopologyAdvisorTools", "RegulatorCatalogTools"],
    };

    private static IReadOnlyList<object> Plugins() =>
        [new PowerCalculationTools(), new PowerRequirementsTools(() => null), new TopologyAdvisorTools(), new RegulatorCatalogTools()];

    [Fact]
    public async Task Built_in_keystones_sweep_offline_through_the_power_tools_clean_with_their_designs()
    {
        var report = await SpecialistEvalRunner.RunAsync(s_power, Plugins, SpecialistEvalCorpus.LoadKeystones());

        Assert.Equal(["boost_5v_from_battery", "buck_3v3_from_12v", "ldo_3v3_from_usb", "no_requirements_asks_first"],
            report.Scenarios.Select(s => s.Id));
        // The topology is read from the selector's result: boost from a cell, buck from 12 V, LDO from USB,
        // and no design without requirements.
        Assert.Equal(["boost", "buck", "LDO", null], report.Scenarios.Select(s => s.RecommendedTopology));
        Assert.All(report.Scenarios, s => Assert.True(s.EndedCleanly && s.AssertionsPassed));
        Assert.Equal((1.0, 0, 1), (report.Aggregate.GatePassRate, report.Aggregate.UncitedNumericClaims, report.Aggregate.Refusals));
        Assert.True(report.Aggregate.TotalNumericClaims > 20);
    }

    [Fact]
    public async Task A_figure_no_tool_produced_is_uncited_and_one_only_a_failed_call_echoed_is_echo_only()
    {
        var script = RecordedSessionScript.Parse("""
            {
              "version": "v1",
              "turns": [
                {
                  "user": "U1 takes 40 mA from +3V3.",
                  "cannedToolCalls": [ { "tool": "calc_power_budget", "arguments": { "railNet": "+3V3", "railVoltageV": 3.3, "loads": "U1=40" } } ],
                  "cannedReply": "The rail draws 0.04 A (132 mW), a 48 mA budget; the regulator will run at 85 °C."
                },
                {
                  "user": "And U9 at minus 5 mA?",
                  "cannedToolCalls": [ { "tool": "calc_power_budget", "arguments": { "railVoltageV": 3.3, "loads": "U9=-5" } } ],
                  "cannedReply": "U9 draws 5 mA."
                }
              ]
            }
            """);

        var report = await SpecialistEvalRunner.RunAsync(s_power, Plugins, [new EvalScenario("claims", script)]);

        var scenario = Assert.Single(report.Scenarios);
        // 0.04 A, 132 mW (0.132 W scaled) and 48 mA are the tool's; 85 °C is no tool's; 5 mA is only in
        // the failed call's echo of its input.
        Assert.Equal((5, 1, 1), (scenario.NumericClaims, scenario.UncitedNumericClaims, scenario.EchoOnlyCitedClaims));
        Assert.Equal(0.2, report.Aggregate.NumericClaimsWithoutToolCallRate);
    }
}
