using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Change;

/// <summary>
/// Catalog-backed native schematic operations.
/// Every edit is captured as an exact, checkable change before the caller commits it.
/// </summary>
public static class SchematicPrimitives
{
	/// <summary>KiCad's default text size: 1.27 mm.</summary>
	private const long TextSize = 12700L;

	/// <summary>Places one catalog symbol at the given position, unit 1, with its reference, value and footprint fields.</summary>
	public static ChangePatch PlaceSymbol(
		Schematic root,
		string? occurrencePath,
		string libId,
		LibSymbol definition,
		string reference,
		string value,
		Vector2L position)
	{
		ArgumentNullException.ThrowIfNull(root);
		ArgumentNullException.ThrowIfNull(definition);
		var (path, sheet) = Target(root, occurrencePath);

		var symbol = new SchSymbol
		{
			LibId = libId,
			Position = position,
			Unit = 1,
			HasExplicitUuid = true,
			InBom = true,
			OnBoard = true,
			Fields =
			{
				new SchField { Name = "Reference", Value = reference, Position = position + new Vector2L(0L, -25400L), TextHeight = TextSize, TextWidth = TextSize },
				new SchField { Name = "Value", Value = value, Position = position + new Vector2L(0L, 25400L), TextHeight = TextSize, TextWidth = TextSize },
				new SchField { Name = "Footprint", Value = string.Empty, Position = position, IsHidden = true, TextHeight = TextSize, TextWidth = TextSize }
			}
		};
		// The project name is copied from an existing instance so the new one matches; an empty
		// sheet falls back to the root file's name without extension.
		var project = sheet.Symbols.SelectMany(s => s.Instances).Select(i => i.ProjectName).FirstOrDefault(n => !string.IsNullOrEmpty(n))
			?? Path.GetFileNameWithoutExtension(root.SourceFilePath);
		symbol.Instances.Add(new SchSymbolInstance { Path = path, Reference = reference, Unit = 1, ProjectName = project });

		var operations = new List<ChangeOperation>();
		// The definition is embedded only when the sheet lacks this lib id, so repeated placements
		// share one copy.
		if (!sheet.LibSymbols.ContainsKey(libId))
		{
			operations.Add(new AddLibSymbolOp(sheet.Uuid, path, libId, definition));
		}
		// Appending is requested only when the sheet already has file-ordered items; an empty
		// sheet takes the default placement.
		operations.Add(new AddItemOp(symbol.Id, symbol, path, null, Explicit: true, InFileOrder: sheet.FileOrderedItems.Count > 0));
		return new ChangePatch([.. operations]);
	}

	/// <summary>Adds a wire, appended to the sheet as KiCad appends a drawn item.</summary>
	public static ChangePatch AddWire(Schematic root, string? occurrencePath, Vector2L start, Vector2L end)
	{
		var (path, sheet) = Target(root, occurrencePath);
		var wire = new SchWire { Start = start, End = end, HasExplicitUuid = true };
		return new ChangePatch([new AddItemOp(wire.Id, wire, path, null, Explicit: true, InFileOrder: sheet.FileOrderedItems.Count > 0)]);
	}

	/// <summary>Adds a junction, appended to the sheet as KiCad appends a drawn item.</summary>
	public static ChangePatch AddJunction(Schematic root, string? occurrencePath, Vector2L position)
	{
		var (path, sheet) = Target(root, occurrencePath);
		var junction = new SchJunction { Position = position, HasExplicitUuid = true };
		return new ChangePatch([new AddItemOp(junction.Id, junction, path, null, Explicit: true, InFileOrder: sheet.FileOrderedItems.Count > 0)]);
	}

	/// <summary>Applies a patch over the open document and records it as one undoable step.</summary>
	public static void Execute(Schematic root, EditHistory history, ChangePatch patch, string description)
	{
		ArgumentNullException.ThrowIfNull(root);
		ArgumentNullException.ThrowIfNull(history);
		// The revision is captured right before committing, so the stale check passes for an edit
		// made against the document as it is now.
		var committable = new CommittableChange(
			ChangeSnapshot.Capture(root).RevisionId,
			patch,
			ChangePatch.Empty,
			System.Collections.Immutable.ImmutableHashSet<Guid>.Empty);
		history.Execute(new SchematicPatchCommand(root, committable, description));
	}

	/// <summary>The sheet an occurrence path names: the root when none is given.</summary>
	private static (string Path, Schematic Sheet) Target(Schematic root, string? occurrencePath)
	{
		var snapshot = ChangeSnapshot.CaptureIndex(root);
		// An unknown path throws rather than silently editing the root.
		var occurrence = occurrencePath is null
			? snapshot.Occurrences[0]
			: snapshot.FindOccurrence(occurrencePath) ?? throw new InvalidOperationException($"Unknown sheet {occurrencePath}.");
		return (occurrence.Path, occurrence.Sheet);
	}
}
