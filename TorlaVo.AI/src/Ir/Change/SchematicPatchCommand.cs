/*
 * Wraps a committed change as an undoable edit command. The first Execute commits through
 * ChangeEngine and keeps the inverse patch it returns. Later Executes reapply the patch in place
 * and refresh that inverse. Undo applies the stored inverse.
 */
using TorlaVo.Core.Editing;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Change;

/// <summary>
/// Makes a committed native change undoable.
/// Redo recommits the original patch; undo applies its captured exact inverse.
/// </summary>
public sealed class SchematicPatchCommand : IEditCommand
{
	private readonly Schematic _root;
	private readonly CommittableChange _change;
	private readonly int _historyDepth;
	/// <summary>
	/// Stays null until the first commit succeeds, which is how Execute tells a first run from a
	/// redo.
	/// </summary>
	private ChangePatch? _inverse;

	public SchematicPatchCommand(Schematic root, CommittableChange change, string description, int historyDepth = 0)
	{
		_root = root ?? throw new ArgumentNullException(nameof(root));
		_change = change ?? throw new ArgumentNullException(nameof(change));
		Description = description;
		_historyDepth = historyDepth;
	}

	public string Description { get; }

	public void Execute()
	{
		if (_inverse is null)
		{
			var outcome = ChangeEngine.Commit(_root, _change, _historyDepth);
			if (!outcome.Accepted)
			{
				// A refused commit throws and leaves _inverse null, so the next Execute attempts a
				// full commit again.
				throw new ChangeCommitException(
					outcome.Reason ?? UnableReason.Unsupported,
					string.Join("; ", outcome.Evidence));
			}
			_inverse = outcome.Result.Inverse;
			return;
		}

		_inverse = ChangePatchApplier.ApplyInPlace(_root, _change.Patch).Inverse;
	}

	public void Undo()
	{
		// Before any successful Execute there is nothing to revert.
		if (_inverse is not null)
		{
			_ = ChangePatchApplier.ApplyInPlace(_root, _inverse);
		}
	}
}
