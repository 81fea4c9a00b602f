/*
 * Checks that catalog-preferred regulator selection returns one solution per converter in budget
 * order. Each solution either names a part that fits the rail's input voltage, output voltage and
 * current, or records why each catalog part was rejected.
 */
using TorlaVo.AI.Power;
using TorlaVo.Core.Power;
using TorlaVo.Core.Power.Selection;
using Xunit;

namespace TorlaVo.Tests.AI;

public class RegulatorSelectionTests
{
    [Fact]
    public async Task Selection_chooses_a_part_that_meets_each_rail_and_says_why_the_others_do_not()
    {
        // U1 is the base case; U2 raises the input to 12 V, U3 raises the current to 2 A, and U4
        // is a buck with no input voltage.
        var budget = new PowerBudgetReport();
        budget.Converters.Add(new ConverterBudget("U1", ConverterKind.Ldo, 5.0, 3.3, 0.5));
        budget.Converters.Add(new ConverterBudget("U2", ConverterKind.Ldo, 12.0, 3.3, 0.5));
        budget.Converters.Add(new ConverterBudget("U3", ConverterKind.Ldo, 5.0, 3.3, 2.0));
        budget.Converters.Add(new ConverterBudget("U4", ConverterKind.Buck, null, 3.3, 0.5));

        RegulatorSelectionReport report = await RegulatorSelectionOrchestrator.CreateCatalogPreferred()
            .SelectAsync(budget, CancellationToken.None);

        Assert.Equal(["U1", "U2", "U3", "U4"], report.Solutions.Select(s => s.Reference));
        RegulatorSolution fiveVolt = report.Solutions[0];
        Assert.True(fiveVolt.Found);
        Assert.Equal("AP2112K-3.3", fiveVolt.Part!.Mpn);
        Assert.Contains(fiveVolt.Support, c => c.Class == "C" && c.Role == "output capacitor");
        RegulatorSolution twelveVolt = report.Solutions[1];
        // The part chosen at 5 V is rated for 6 V at most: at 12 V the larger-headroom part is taken.
        Assert.Equal("AMS1117-3.3", twelveVolt.Part!.Mpn);
        RegulatorSolution tooMuchCurrent = report.Solutions[2];
        // No catalog part supplies 2 A at 3.3 V, so no part is chosen and each rejected part gets
        // a reason.
        Assert.False(tooMuchCurrent.Found);
        Assert.Null(tooMuchCurrent.Part);
        Assert.Contains("AMS1117-3.3: rated 1 A, rail needs 2 A", tooMuchCurrent.Reasons);
        Assert.Contains("AMS1117-5.0: fixed 5 V output, 3.3 V required", tooMuchCurrent.Reasons);
        // The buck with no input voltage also gets no part.
        Assert.False(report.Solutions[3].Found);
    }
}
