/*
 * Contract for a circuit block that has an Id and builds an IrModule from block inputs.
 */
namespace TorlaVo.AI.Ir.Blocks;

public interface ICircuitBlock
{
    string Id { get; }

    IrModule Build(BlockInputs inputs);
}
