using System;
using System.Threading;
using System.Threading.Tasks;
namespace TorlaVo.AI.Ir.Change;

using TorlaVo.Core.Model.Schematic;

/// <summary>
/// The whole-sheet arranger: it renders the change into a scratch sheet through the
/// instance's rendering path.
/// </summary>
public sealed class SheetArrangement : IWholeSheetArranger
{
    public const string LedgerName = "planner-arrangement";

    /// <summary>
    /// Render writes into the scratch sheet; the arranger adds no work of its own.
    /// </summary>
    readonly Func<Schematic, SheetRelations, CancellationToken, Task> _render;

    /// <summary>
    /// Reports to callers whether the render delegate applies the relations. It is not checked
    /// against what the delegate actually does.
    /// </summary>
    public bool RealizesRelations { get; }

    /// <param name="render">The instance's rendering path into a scratch sheet.</param>
    /// <param name="realizesRelations">Whether <paramref name="render"/> realizes the sheet relations.</param>
    public SheetArrangement(
        Func<Schematic, SheetRelations, CancellationToken, Task> render,
        bool realizesRelations = true)
    {
        _render = render ?? throw new ArgumentNullException(nameof(render));
        RealizesRelations = realizesRelations;
    }

    /// <summary>
    /// The batch is not passed to the render delegate, so only the scratch sheet and the relations
    /// reach it.
    /// </summary>
    public Task ArrangeAsync(
        Schematic scratch, ChangeBatch batch, SheetRelations relations,
        CancellationToken cancellationToken)
        => _render(scratch, relations, cancellationToken);
}
