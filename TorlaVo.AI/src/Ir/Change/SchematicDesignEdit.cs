using TorlaVo.AI.Ir.Change.Planner;
using TorlaVo.AI.Ir.Placement;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Change;

/// <summary>How the file edit that adds a design's new parts to a KiCad schematic ended.</summary>
public enum SchematicDesignEditStatus
{
	/// <summary>The design is an addition of new parts, and they are now on the schematic.</summary>
	Applied,
	/// <summary>The same state under the name the repair executor reads.</summary>
	Edited = Applied,
	/// <summary>The design changes rather than adds: connectivity must be rewired, not patched.</summary>
	NotAnAddition,
	/// <summary>Nothing was new.</summary>
	NoChange,
	/// <summary>The edit ran but its checkers refused it.</summary>
	Refused,
	/// <summary>There is no schematic file to edit.</summary>
	Missing
}

/// <summary>The result of editing a schematic file for a new design.</summary>
/// <param name="Status">What happened.</param>
/// <param name="Paths">What was added: the new parts' references.</param>
/// <param name="Reason">The refusal, when the edit was refused.</param>
public sealed record SchematicDesignEditResult(
	SchematicDesignEditStatus Status,
	IReadOnlyList<string> Paths,
	UnableReason? Reason)
{
	/// <summary>What the checkers found, when the edit was refused.</summary>
	public IReadOnlyList<string> Evidence { get; init; } = [];
}

/// <summary>
/// Adds a generated design's new parts to the project's live KiCad schematic — the file edit, whose
/// output routes and fabricates like an edit the designer made themselves.
/// </summary>
/// <remarks>
/// It refuses a design that is not purely an addition of new parts.
/// </remarks>
public static class SchematicDesignEdit
{
	/// <summary>Adds the new parts of <paramref name="after"/> over <paramref name="before"/> to the file.</summary>
	/// <param name="schematicPath">The schematic's path.</param>
	/// <param name="before">The board as the designer has it.</param>
	/// <param name="after">The board the design was applied to.</param>
	/// <param name="load">Loads the KiCad symbol definitions those parts need.</param>
	/// <param name="cancellationToken">Cancels the edit.</param>
	/// <returns>What happened and where.</returns>
	public static async Task<SchematicDesignEditResult> ApplyAsync(
		string schematicPath,
		BoardDesign before,
		BoardDesign after,
		Func<IReadOnlyList<DesignPart>, Task<IReadOnlyDictionary<string, LibSymbol>>> load,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(before);
		ArgumentNullException.ThrowIfNull(after);
		ArgumentNullException.ThrowIfNull(load);

		if (!File.Exists(schematicPath))
		{
			return new(SchematicDesignEditStatus.Missing, [], null);
		}

		// The file is parsed once and this same object is committed to and serialized, so the
		// snapshot and the written text share one origin.
		var live = KicadSchParser.ParseFile(schematicPath);
		var snapshot = ChangeSnapshot.Capture(live);
		// Parts are matched by reference designator, ordinal and case-sensitive: a part whose
		// reference is already on the board counts as drawn and gets no symbol loaded.
		var drawn = before.Parts.Select(p => p.RefDes).ToHashSet(StringComparer.Ordinal);
		var symbols = await load(after.Parts.Where(p => !drawn.Contains(p.RefDes)).ToList()).ConfigureAwait(false);
		// A null batch means the design is not a pure addition; that is checked before emptiness,
		// so a rewiring design never reports NoChange.
		var batch = DesignBatch.Additions(before, after, snapshot, symbols);
		if (batch is null)
		{
			return new(SchematicDesignEditStatus.NotAnAddition, [], null);
		}
		if (batch.NewParts.IsEmpty)
		{
			return new(SchematicDesignEditStatus.NoChange, [], null);
		}

		var scope = ScopeFor(snapshot, batch);
		// The engine only plans and checks against the snapshot; nothing touches the live
		// schematic until Commit below accepts.
		var outcome = await new ChangeEngine(new SchematicChangeComposer()).ApplyAsync(snapshot, batch, scope, cancellationToken).ConfigureAwait(false);
		if (!outcome.Accepted)
		{
			return new(SchematicDesignEditStatus.Refused, [], outcome.Reason) { Evidence = outcome.Evidence };
		}

		// Commit can still refuse after planning succeeded, and the file is written only after
		// both gates pass, so a refusal leaves the file on disk untouched.
		var committed = ChangeEngine.Commit(live, outcome.Result);
		if (!committed.Accepted)
		{
			return new(SchematicDesignEditStatus.Refused, [], committed.Reason) { Evidence = committed.Evidence };
		}

		KicadSchSerializer.SerializeToFile(live, schematicPath);
		var paths = new List<string>();
		// Paths lists reference designators, not file paths, in the batch's order.
		paths.AddRange(batch.NewParts.Select(p => p.Reference));
		return new(SchematicDesignEditStatus.Applied, paths, null);
	}

	/// <summary>The part of the sheet a new design's edit may touch.</summary>
	internal static ChangeScope ScopeFor(ChangeSnapshot snapshot, ChangeBatch batch)
	{
		ArgumentNullException.ThrowIfNull(snapshot);
		ArgumentNullException.ThrowIfNull(batch);
		// The first occurrence is taken as the root sheet; the scope is local to it, so edits on
		// child sheets are outside this scope.
		var root = snapshot.Occurrences[0];

		// Only existing terminals matter here: new parts are placed freely, while these symbols
		// are anchors that must not move.
		var targeted = batch.Connections.Select(c => c.Other).OfType<TerminalRef>().Where(t => !t.IsNew)
			.Select(t => t.SymbolId!.Value).ToHashSet();
		// Pins whose geometry cannot be resolved drop out as null and simply do not attract
		// neighbours.
		var pins = batch.Connections.Select(c => c.Other).OfType<TerminalRef>().Where(t => !t.IsNew)
			.Select(t => Pin(t)).OfType<Vector2L>().ToList();

		// The designer's own parts that sit near a pin the new parts connect to may have to make room:
		// they move together with their clusters. The connected parts themselves and power symbols stay put.
		var movable = new HashSet<Guid>();
		// Nearness is Manhattan distance in internal units; 762000 is 0.762 mm at the 1 mm =
		// 1000000 scale implied by 12700 = 1.27 mm text, so a symbol within that sum of X and Y
		// offsets counts as near.
		foreach (var existing in root.Sheet.Symbols.Where(
			s => !targeted.Contains(s.Id) && !s.LibId.StartsWith("power:", StringComparison.Ordinal) &&
			     pins.Exists(p => Math.Abs(p.X - s.Position.X) + Math.Abs(p.Y - s.Position.Y) <= 762000L)))
		{
			// The whole cluster joins, so a neighbour never moves away from its own wires and
			// labels.
			movable.UnionWith(ClusterMove.ClusterItems(root.Sheet, existing));
		}

		// A stub the move will leave attached to nothing must be cut as part of it, before any wire it
		// has collected moves — so the batch names exactly those stubs, having measured the points where
		// the pin really is, before the move. A stub still holding a pin somewhere else is not in the set.
		return ChangeScope.Local(root.Path) with { AttachmentItems = RedundantStubs(snapshot, batch), Movable = [.. movable] };

		Vector2L? Pin(TerminalRef t) =>
			snapshot.Items.TryGetValue(t.SymbolId!.Value, out var item) && item is SchSymbol symbol &&
			DocumentPinGeometry.TryPin(root.Sheet, symbol, t.PinNumber, out var pin)
				? pin.World
				: null;
	}

	/// <summary>
	/// The wire stubs on the existing pins the new parts connect to that reach no other pin:
	/// the move would leave them attached to nothing.
	/// </summary>
	private static System.Collections.Immutable.ImmutableHashSet<Guid> RedundantStubs(ChangeSnapshot snapshot, ChangeBatch batch)
	{
		var root = snapshot.Occurrences[0];
		// The net graph is built once from the sheet before any move, so pin counts reflect the
		// designer's current wiring.
		var net = SchematicNetGraph.Build(root.Sheet);
		var redundant = new HashSet<Guid>();
		foreach (var existing in batch.Connections.Select(c => c.Other).OfType<TerminalRef>().Where(t => !t.IsNew))
		{
			if (!snapshot.Items.TryGetValue(existing.SymbolId!.Value, out var item) || item is not SchSymbol symbol ||
			    !DocumentPinGeometry.TryPin(root.Sheet, symbol, existing.PinNumber, out var pin))
			{
				continue;
			}
			// A pin found on no net gives null and is skipped just like a shared one: only a net
			// holding exactly this one pin proves the stub leads nowhere.
			var owner = net.Nets.Values.FirstOrDefault(n => n.Pins.Any(q => q.Symbol == symbol && q.PinNumber == existing.PinNumber));
			if (owner is null || owner.Pins.Count != 1)
			{
				// The designer's connection continues elsewhere on the net: the stub must survive the move.
				continue;
			}
			foreach (var operation in DocumentDetach.StripStub(root.Sheet, pin.World).Operations)
			{
				// Every item the strip would remove is recorded by id; duplicates across pins
				// collapse in the set.
				redundant.Add(operation.Target);
			}
		}
		return [.. redundant];
	}
}
