/*
 * Checks that RoutingIntentReconciler turns a raw list of class-to-strategy assignments into at
 * most one legal assignment per class present in the design. Each dropped assignment is recorded
 * as a repair message, in the order found.
 */
using TorlaVo.AI.Ir.Intent.Routing;
using Xunit;

namespace TorlaVo.Tests.AI;

public class RoutingIntentTests
{
    /// <summary>
    /// The design's classified nets cover PowerRail, Ground and Crystal but no DifferentialPair, so
    /// assignments for that class are dropped.
    /// </summary>
    private static readonly ClassifiedNet[] Nets =
    [
        new("+3V3", CriticalNetKind.PowerRail),
        new("GND", CriticalNetKind.Ground),
        new("XTAL_IN", CriticalNetKind.Crystal),
    ];

    [Fact]
    public void Two_intents_for_one_class_keep_the_first_and_note_the_dropped_one()
    {
        var plan = new RoutingIntentPlan
        {
            Assignments =
            [
                new("powerrail", RoutingStrategyCatalog.RoutePowerFirstWide),
                new("PowerRail", RoutingStrategyCatalog.DefaultProfile),
                new("Crystal", RoutingStrategyCatalog.CrystalShort),
            ],
        };

        // "powerrail" and "PowerRail" count as the same class. The first, RoutePowerFirstWide, is
        // kept, and the class is reported under its canonical spelling.
        var reconciled = RoutingIntentReconciler.Reconcile(Nets, plan);

        // Promotion rank orders the kept set: crystal-short (0) before route-power-first-wide (2).
        Assert.Equal(
            [new("Crystal", RoutingStrategyCatalog.CrystalShort), new("PowerRail", RoutingStrategyCatalog.RoutePowerFirstWide)],
            reconciled.Assignments);
        Assert.Equal(["dropped duplicate RoutingStrategyAssignment for class 'PowerRail'"], reconciled.Repairs);
    }

    [Fact]
    public void An_illegal_first_intent_does_not_block_a_later_legal_one_for_the_same_class()
    {
        var plan = new RoutingIntentPlan
        {
            Assignments =
            [
                new("Crystal", RoutingStrategyCatalog.PairTogether),
                new("DifferentialPair", RoutingStrategyCatalog.PairTogether),
                new("Crystal", RoutingStrategyCatalog.CrystalShort),
            ],
        };

        // Crystal with PairTogether is rejected as not applicable, and DifferentialPair has no
        // nets here. That leaves only the later Crystal assignment, with two repairs in input
        // order.
        var reconciled = RoutingIntentReconciler.Reconcile(Nets, plan);

        Assert.Equal([new("Crystal", RoutingStrategyCatalog.CrystalShort)], reconciled.Assignments);
        Assert.Equal(2, reconciled.Repairs.Count);
        Assert.Contains("not applicable to class 'Crystal'", reconciled.Repairs[0]);
        Assert.Contains("this design has no nets of that class", reconciled.Repairs[1]);
    }
}
