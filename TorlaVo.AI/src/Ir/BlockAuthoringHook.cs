namespace TorlaVo.AI.Ir;

using TorlaVo.AI.Ir.Blocks;
using TorlaVo.AI.Ir.Blocks.Declarative;

/// <summary>
/// Test-friendly hook for the block-mediated synthesis loop.
/// When set, the synthesiser uses it to resolve every block it did not
/// instantiate from the catalog. The model is asked a single per-block question.
/// It either returns a declarative spec, which is validated and appended, or
/// declines.
/// </summary>
public sealed class BlockAuthoringHook
{
	/// <summary>
	/// Gets the declarative catalog that the authored block must compose into.
	/// </summary>
	public required BlockCatalog Catalog { get; init; }

	/// <summary>
	/// Gets the function that authors a block from a freeform prompt and returns
	/// its declarative catalog entry, or <see langword="null"/> to decline.
	/// </summary>
	public Func<string, CancellationToken, Task<ICircuitBlock?>>? AuthorAsync { get; init; }
}
