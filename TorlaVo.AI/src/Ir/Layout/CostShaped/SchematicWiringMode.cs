/*
 * Chooses between the two schematic wiring modes, doctrine or cost-shaped.
 */
namespace TorlaVo.AI.Ir.Layout.CostShaped;

public enum SchematicWiringMode
{
    Doctrine,
    CostShaped,
}
