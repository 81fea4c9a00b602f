using TorlaVo.Simulation;

namespace TorlaVo.AI.Ir.Blocks;

/// <summary>
/// Standard test-point cluster for a power-distribution net: a 5 V node, a
/// 3.3 V node, and a GND reference. Every production sheet needs a place to
/// probe the rails; this block is just those three TP parts on a small
/// composable module.
/// </summary>
public sealed class PowerTestPointsBlock : ICircuitBlock
{
    public string Id => "power_test_points";

    public IrModule Build(BlockInputs inputs)
    {
        string gnd = inputs.GroundNet;
        string p5 = BlockNets.PowerNetName(5.0);
        string p3v3 = BlockNets.PowerNetName(3.3);

        // No interfaces are declared; the module attaches only through the shared rail and ground
        // net names.
        return new IrModule(Id, "Power Test Points")
        {
            Parts =
            {
                MakeTestPoint(p5),
                MakeTestPoint(p3v3),
                MakeTestPoint(gnd),
            },
        };
    }

    /// <summary>
    /// The net name doubles as the part value, so each pad is labelled with the node it probes.
    /// </summary>
    private static IrPart MakeTestPoint(string net) =>
        new("TP", net, "Connector:TestPoint", "TestPoint:TestPoint_Pad_D1.5mm") { PinNets = { ["1"] = net } };
}
