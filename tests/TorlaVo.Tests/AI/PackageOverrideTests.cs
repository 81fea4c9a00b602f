/*
 * Checks the package override path for one op-amp decision that starts on SOIC, with MSOP and DFN
 * variants as candidates. SizeConstrainedOverridePolicy reports any part whose package exceeds a
 * board-area budget. PackageVariantSelector.Reselect then moves that part to a variant inside the
 * budget and records the move in OverrideHistory. When the budget is one no variant meets,
 * Reselect keeps the SOIC choice and records nothing.
 */
using TorlaVo.AI.Ir.Synthesis.Packaging;
using Xunit;

namespace TorlaVo.Tests.AI;

public class PackageOverrideTests
{
    /// <summary>
    /// Classify is given the symbol and footprint names and supplies the profile whose Family and
    /// NominalAreaMm2 the tests read. Every variant's symbol id is prefixed with the
    /// Amplifier_Operational library.
    /// </summary>
    private static PackageCandidate Variant(string symbol, string footprint) =>
        new("Amplifier_Operational:" + symbol, footprint, PackageCatalog.Classify(symbol, footprint));

    // An op-amp picked solderability-first (SOIC), with an MSOP and a DFN variant beside it.
    private static PackageDecision OpAmp()
    {
        PackageCandidate[] candidates =
        [
            Variant("LM358_SOIC", "Package_SO:SOIC-8_3.9x4.9mm_P1.27mm"),
            Variant("LM358_MSOP", "Package_SO:MSOP-8_3x3mm_P0.65mm"),
            Variant("LM358_DFN", "Package_DFN_QFN:DFN-8-1EP_3x3mm_P0.5mm"),
        ];
        var pick = PackagePicker.Pick(candidates, PackageConstraint.Default)!;
        return new PackageDecision
        {
            BasePartName = "LM358",
            ChosenSymbolLibId = pick.SymbolLibId,
            ChosenFootprintLibId = pick.FootprintLibId,
            Profile = pick.Profile,
            DrivingConstraint = PackageConstraint.Default,
            Rationale = "initial pick",
            Candidates = candidates,
        };
    }

    [Fact]
    public void A_part_over_the_area_budget_is_repicked_inside_it_and_the_override_is_recorded()
    {
        var decisions = new Dictionary<string, PackageDecision> { ["U1"] = OpAmp() };
        Assert.Equal(PackageFamily.Soic, decisions["U1"].Profile!.Family);

        // The budget of 16 is compared with each decision's package area. Only U1 is in the map,
        // so at most one conflict can come back.
        var conflicts = new SizeConstrainedOverridePolicy(16).Evaluate(decisions);

        var (reference, condition, summary) = Assert.Single(conflicts);
        Assert.Equal("U1", reference);
        Assert.Contains("exceeds board area budget 16", summary);
        var decision = PackageVariantSelector.Reselect(decisions[reference], condition, "board-area");
        Assert.True(decision.Profile!.NominalAreaMm2 <= 16);
        Assert.Equal("Amplifier_Operational:LM358_DFN", decision.ChosenSymbolLibId);
        var entry = Assert.Single(decision.OverrideHistory);
        Assert.Equal(("Amplifier_Operational:LM358_SOIC", "Amplifier_Operational:LM358_DFN"), (entry.FromSymbolLibId, entry.ToSymbolLibId));
        // Inside the budget now: the policy has nothing more to say.
        Assert.Empty(new SizeConstrainedOverridePolicy(16).Evaluate(decisions));
    }

    [Fact]
    public void A_budget_no_variant_meets_keeps_the_decision_and_records_nothing()
    {
        var decisions = new Dictionary<string, PackageDecision> { ["U1"] = OpAmp() };

        // A budget of 5 lies below what any candidate offers, as the unchanged SOIC choice
        // asserted below shows, so Reselect has no variant to move to.
        var (_, condition, _) = Assert.Single(new SizeConstrainedOverridePolicy(5).Evaluate(decisions));
        var decision = PackageVariantSelector.Reselect(decisions["U1"], condition, "board-area");

        Assert.Equal("Amplifier_Operational:LM358_SOIC", decision.ChosenSymbolLibId);
        Assert.Empty(decision.OverrideHistory);
    }
}
