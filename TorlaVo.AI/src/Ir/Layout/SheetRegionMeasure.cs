using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.DesignQuality.Rules;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// One finalist sheet against the designer's region annotations: per
/// QualityRegion, the incident block-local crossings the debt rule itself
/// counted (<see cref="BlockLocalWireCrossingsRule.CountCrossings" /> with the
/// region bounds as the debt filter), its allowance and budget,
/// wire-through-text clearance hits overlapping the bounds, connected-wire
/// wrap violations touching a member symbol, corner-budget penalty at points
/// inside the bounds, and the wire length inside the bounds. The budget
/// formula is the rule's, unchanged; only the target region is generalized.
/// </summary>
internal static class SheetRegionMeasure {
	/// <remarks>
	/// Block-local crossings are deterministic DRAFT-codification debt, not a
	/// final design guarantee: a designer may accept a grammar-local crossing
	/// with a justification, and picking the layout with fewer of them is the
	/// selector recovering the already-adjudicated grammar-first default – it
	/// is not overriding a designer judgement (see
	/// docs/AGENTS/schematic-layout-feasibility.md#corpus-measured-realization-defect).
	/// </remarks>
	internal static System.Collections.Immutable.ImmutableArray<SheetRegionCounts> Measure(
		Schematic sheet,
		SchematicQualityAnnotations annotations) {
		System.ArgumentNullException.ThrowIfNull(sheet);
		System.ArgumentNullException.ThrowIfNull(annotations);
		// The Generated profile is fixed here so the rules measure finalists the same way whatever
		// settings the caller uses.
		var settings = new QualitySettings { Profile = QualityProfile.Generated };
		var geometry = SchematicGeometry.Build(sheet);
		var context = new SchematicQualityContext(
			settings,
			SchematicNetGraph.Build(sheet),
			geometry,
			annotations,
			null);
		// Each rule runs once for the whole sheet, and its violations are then filtered per region
		// below instead of being rerun for each region.
		System.Collections.Generic.IReadOnlyList<QualityViolation> textClearance =
			new WireThroughTextRule().Check(sheet, context);
		System.Collections.Generic.IReadOnlyList<QualityViolation> connectedWrap =
			new ConnectedWireWrapRule().Check(sheet, context);
		System.Collections.Generic.IReadOnlyList<QualityViolation> cornerBudget =
			new NetCornerBudgetRule().Check(sheet, context);
		// Junction positions are passed to the crossing counter so that wires meeting at a
		// junction are told apart from wires that cross.
		System.Collections.Generic.HashSet<Vector2L> junctionPoints = [.. System.Linq.Enumerable.Select(sheet.Junctions, j => j.Position)];
		var rows = System.Collections.Immutable.ImmutableArray.CreateBuilder<SheetRegionCounts>(annotations.Regions.Count);
		foreach (QualityRegion region in annotations.Regions) {
			var members = new System.Collections.Generic.HashSet<string>(region.Members, System.StringComparer.Ordinal);
			int memberPinCount = System.Linq.Enumerable.Sum(
				System.Linq.Enumerable.Where(
					sheet.Symbols,
					sym => members.Contains(string.IsNullOrEmpty(sym.Reference) ? sym.LibId : sym.Reference)),
				sym => geometry.Pins(sym).Count);
			int incidentCrossings =
				BlockLocalWireCrossingsRule.CountCrossings(sheet.Wires, junctionPoints, region.Bounds).Item1;
			rows.Add(new SheetRegionCounts(
				region.Id,
				memberPinCount,
				BlockLocalWireCrossingsRule.Budget(memberPinCount, region.AllowedCrossings),
				incidentCrossings,
				System.Linq.Enumerable.Count(
					textClearance,
					v => v.Region is { } r && r.IntersectsWith(region.Bounds)),
				System.Linq.Enumerable.Count(connectedWrap, v => System.Linq.Enumerable.Any(
					System.Linq.Enumerable.OfType<SchSymbol>(v.Items),
					sym => members.Contains(string.IsNullOrEmpty(sym.Reference) ? sym.LibId : sym.Reference))),
				System.Linq.Enumerable.Sum(
					System.Linq.Enumerable.Where(cornerBudget, v => region.Bounds.Contains(v.Location)),
					v => (int)System.Math.Round(v.Penalty)),
				WireLengthInside(sheet.Wires, region.Bounds)));
		}
		return rows.ToImmutable();
	}

	/// <summary>
	/// Wire length lying inside the bounds. Axis-aligned wires contribute only
	/// their overlap with the closed rectangle; a diagonal wire contributes its
	/// full Manhattan length iff both endpoints are inside.
	/// </summary>
	internal static long WireLengthInside(
		System.Collections.Generic.IReadOnlyList<SchWire> wires,
		Box2L bounds) {
		System.ArgumentNullException.ThrowIfNull(wires);
		long left = bounds.Position.X;
		long top = bounds.Position.Y;
		long right = bounds.Right;
		long bottom = bounds.Bottom;
		long total = 0;
		foreach (SchWire w in wires) {
			total += Inside(w, left, top, right, bottom, bounds);
		}
		return total;
	}

	private static long Inside(SchWire w, long left, long top, long right, long bottom, Box2L bounds) {
		if (w.Start.Y == w.End.Y) { // horizontal
			if (w.Start.Y < top || w.Start.Y > bottom) {
				return 0;
			}
			// Overlap of the wire's X span with [left, right], clamped at 0. A wire from X 0 to
			// 100 in a box spanning 40 to 200 gives 60. The Y check above is inclusive, so wires
			// on an edge count.
			return System.Math.Max(0, System.Math.Min(System.Math.Max(w.Start.X, w.End.X), right) - System.Math.Max(System.Math.Min(w.Start.X, w.End.X), left));
		}

		if (w.Start.X == w.End.X) { // vertical
			if (w.Start.X < left || w.Start.X > right) {
				return 0;
			}
			// Same clamped overlap on Y. A vertical wire lying exactly on the left or right edge
			// counts in full.
			return System.Math.Max(0, System.Math.Min(System.Math.Max(w.Start.Y, w.End.Y), bottom) - System.Math.Max(System.Math.Min(w.Start.Y, w.End.Y), top));
		}

		// Diagonal: both endpoints must be inside.
		return bounds.Contains(w.Start) && bounds.Contains(w.End)
			? System.Math.Abs(w.End.X - w.Start.X) + System.Math.Abs(w.End.Y - w.Start.Y)
			: 0;
	}
}
