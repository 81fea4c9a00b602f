using System.Text;
using TorlaVo.AI.Design.Transactions;
using TorlaVo.AI.Ir.Placement;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Change;

/// <summary>
/// Expands one native schematic change into an exact set of ordered sheet-file writes.
/// The composer and checkers remain the authority; KiCad's documents stay its own format.
/// </summary>
public static class SchematicDocumentSetParticipant
{
	public const string ParticipantId = "schematic-document-set";

	public static ExactFileSetTransactionParticipant Create(
		string projectRoot,
		Schematic root,
		CommittableChange change,
		DesignImpactSet impact) =>
		new(ParticipantId, projectRoot, Writes(projectRoot, root, change), impact);

	public static IReadOnlyList<ExactFileWrite> Writes(string projectRoot, Schematic root, CommittableChange change)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
		ArgumentNullException.ThrowIfNull(root);
		ArgumentNullException.ThrowIfNull(change);

		var snapshot = ChangeSnapshot.Capture(root);
		// The patch was planned against one revision; applying it to a differently captured
		// document would write positions computed from stale content.
		if (!string.Equals(snapshot.RevisionId, change.RevisionId, StringComparison.Ordinal))
		{
			throw new ChangeCommitException(UnableReason.Stale, "the files changed after the change was planned");
		}

		var expected = ChangePatchApplier.Apply(snapshot, change.Patch);
		var writes = new List<ExactFileWrite>();
		// Files are paired by index, so the patch applier must keep the snapshot's sheet order and
		// count.
		for (var i = 0; i < snapshot.Files.Count; i++)
		{
			var before = snapshot.Files[i];
			var after = expected.Result.Files[i];
			var beforeBytes = Encoding.UTF8.GetBytes(KicadSchSerializer.Serialize(before));
			var afterBytes = Encoding.UTF8.GetBytes(KicadSchSerializer.Serialize(after));
			// Byte-identical sheets are skipped, so only sheets the patch really changes are
			// written.
			if (beforeBytes.AsSpan().SequenceEqual(afterBytes))
			{
				continue;
			}
			if (string.IsNullOrEmpty(before.SourceFilePath))
			{
				throw new ChangeCommitException(UnableReason.Unsupported, "a changed sheet has no file path");
			}
			// Relative paths use forward slashes on every platform so the write set is keyed the
			// same way regardless of OS.
			var relative = Path.GetRelativePath(projectRoot, before.SourceFilePath).Replace('\\', '/');
			// The prior state is the bytes actually on disk, which must still read as the parsed
			// sheet, so a file edited outside since parsing is refused rather than overwritten; a
			// missing file falls back to the serialized form.
			var previous = File.Exists(before.SourceFilePath) ? File.ReadAllBytes(before.SourceFilePath) : beforeBytes;
			if (!Encoding.UTF8.GetBytes(KicadSchSerializer.Serialize(KicadSchParser.Parse(new StreamReader(new MemoryStream(previous)).ReadToEnd()))).AsSpan().SequenceEqual(beforeBytes))
			{
				throw new ChangeCommitException(UnableReason.Stale, "a sheet file was edited outside after it was read");
			}
			writes.Add(new ExactFileWrite(relative, afterBytes, ExactFileRequiredPriorState.MustMatch, previous));
		}
		return writes;
	}
}

/// <summary>A native change could not be committed exactly.</summary>
public sealed class ChangeCommitException : Exception
{
	public ChangeCommitException(UnableReason reason, string message) : base(message)
	{
		Reason = reason;
	}

	public UnableReason Reason { get; }
}
