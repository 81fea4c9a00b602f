using TorlaVo.Core;
using TorlaVo.Core.DesignQuality.Rules;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Builds a horizontal series spine of two-terminal parts: a connector pin feeds part 1, whose far pin feeds
/// part 2, and so on (e.g. 100 Ω → LED, or a voltage divider). Two-pin parts whose pins share one X are rotated to lie horizontal.
/// </summary>
public sealed class ChainBuilder
{
	/// <summary>Length of the stub wire from the chain's last pin to its terminal power symbol.</summary>
	private const long TerminalStub = 63500L;

	/// <summary>Text height assumed when estimating a symbol field's box.</summary>
	private const long FieldTextHeightIu = 12700L;

	/// <summary>
	/// Minimum gap kept between a field's text box and the terminal power symbol's box before the text is moved.
	/// </summary>
	private const long LabelReadableGapIu = 3810L;

	private readonly IPinGeometry _geom;
	private readonly long _partSpacingIu;

	public ChainBuilder(IPinGeometry geom, long partSpacingIu)
	{
		_geom = geom ?? throw new ArgumentNullException(nameof(geom));
		_partSpacingIu = partSpacingIu;
	}

	/// <summary>Places the chain left → right on <paramref name="laneY"/> from <paramref name="connectorPinWorld"/>.
	/// Returns extra height needed for stacked text/power props so the next lane gap can grow to match.</summary>
	public long Build(
		SchematicLayoutPlan plan,
		Vector2L connectorPinWorld,
		long laneY,
		string connectorNet,
		IReadOnlyList<DesignPart> chainParts)
	{
		// Ordering first means the caller's list order does not matter as long as the parts share
		// nets end to end.
		var ordered = OrderSeries(chainParts, connectorNet);

		var minY = laneY;
		var maxY = laneY;
		var net = connectorNet;
		var prevPin = connectorPinWorld;
		var lastBox = default(Box2L);
		var lastIndex = -1;
		// Each origin is placed one spacing past the previous output pin, so wide parts push later
		// parts right instead of overlapping.
		var nextOrigin = LayoutGrid.SnapCoord(connectorPinWorld.X + _partSpacingIu);

		foreach (var part in ordered)
		{
			var (inPin, outPin, outNet) = SplitSeriesPins(part, net);
			var origin = LayoutGrid.Snap(new Vector2L(nextOrigin, laneY));
			// Orientation is chosen so the input pin is on the left, keeping the spine wire
			// running left to right.
			var (angle, mirror) = OrientHorizontalLeftInput(part, inPin, outPin, origin);
			var inWorld = _geom.PinPosition(part, inPin, origin, angle, mirror);
			var outWorld = _geom.PinPosition(part, outPin, origin, angle, mirror);
			var box = _geom.SymbolBox(part, origin, angle, mirror);

			// The index is kept so the last symbol's text can be replaced later without searching
			// the list.
			lastIndex = plan.Symbols.Count;
			plan.Symbols.Add(new PlacedSymbol(part, origin, angle, mirror, SymbolTextPlacer.Place(box, origin, SymbolTextConvention.Stacked)));
			AddOrthogonal(plan, prevPin, inWorld);

			// The height covers every placed box plus the lane itself; an empty chain returns 0.
			minY = Math.Min(minY, box.Position.Y);
			maxY = Math.Max(maxY, box.Position.Y + box.Size.Y);

			prevPin = outWorld;
			lastBox = box;
			net = outNet;
			nextOrigin = LayoutGrid.SnapCoord(outWorld.X + _partSpacingIu);
		}

		// The terminal power symbol's stub keeps clear of the last part's box; only this stub detours.
		if (LayoutNets.IsGround(net))
		{
			// Only a chain ending on ground or a positive rail gets a terminal stub and symbol;
			// any other last net is left open.
			var stubStart = TerminalStubStart(plan, prevPin, lastBox, downward: true);
			var stubEnd = new Vector2L(stubStart.X, LayoutGrid.SnapCoord(prevPin.Y + TerminalStub));
			plan.Wires.Add(new PlannedWire(stubStart, stubEnd));
			// The ground symbol is always named GND whatever the ground net is called, while a
			// rail keeps its own net name.
			var power = new PlannedPowerSymbol("GND", stubEnd, new Vector2L(0, 1), 0);
			plan.PowerSymbols.Add(power);
			LiftTerminalTextIfPowerSymbolOverlaps(plan, lastIndex, lastBox, power);
			IncludeTerminalExtent(plan, lastIndex, stubEnd, power, ref minY, ref maxY);
		}
		else if (LayoutNets.IsPositiveRail(net))
		{
			var stubStart = TerminalStubStart(plan, prevPin, lastBox, downward: false);
			var stubEnd = new Vector2L(stubStart.X, LayoutGrid.SnapCoord(prevPin.Y - TerminalStub));
			plan.Wires.Add(new PlannedWire(stubStart, stubEnd));
			var power = new PlannedPowerSymbol(net, stubEnd, new Vector2L(0, -1), 0);
			plan.PowerSymbols.Add(power);
			LiftTerminalTextIfPowerSymbolOverlaps(plan, lastIndex, lastBox, power);
			IncludeTerminalExtent(plan, lastIndex, stubEnd, power, ref minY, ref maxY);
		}

		return maxY - minY;
	}

	/// <summary>
	/// When the last part's value or reference text comes too close to the terminal power symbol, the text of that
	/// part is re-placed stacked above the symbol instead.
	/// </summary>
	private void LiftTerminalTextIfPowerSymbolOverlaps(SchematicLayoutPlan plan, int lastIndex, Box2L lastBox, PlannedPowerSymbol power)
	{
		// With no placed part, or no known box for the power symbol, the text stays where it is.
		if (lastIndex < 0 || !LayoutBoxGeometry.TryGetPowerSymbolBox(_geom, power, out var powerBox))
		{
			return;
		}

		var placed = plan.Symbols[lastIndex];
		var valueBox = CentredFieldBox(placed.Position + placed.Text.ValueOffset, placed.Part.Value);
		var refBox = CentredFieldBox(placed.Position + placed.Text.ReferenceOffset, placed.Part.RefDes);
		// Compares the estimated field boxes, whose width grows with the text's length, against the power symbol's box.
		var collides = TextNotOverlappingRule.BoxesWithinSeparation(valueBox, powerBox, LabelReadableGapIu)
					   || TextNotOverlappingRule.BoxesWithinSeparation(refBox, powerBox, LabelReadableGapIu);
		if (!collides)
		{
			return;
		}

		plan.Symbols[lastIndex] = placed with { Text = SymbolTextPlacer.Place(lastBox, placed.Position, SymbolTextConvention.StackedAbove) };
	}

	/// <summary>Widens the vertical extent to cover the terminal stub, power symbol and the last part's text.</summary>
	private void IncludeTerminalExtent(SchematicLayoutPlan plan, int lastIndex, Vector2L stubEnd, PlannedPowerSymbol power, ref long minY, ref long maxY)
	{
		minY = Math.Min(minY, stubEnd.Y);
		maxY = Math.Max(maxY, stubEnd.Y);
		if (LayoutBoxGeometry.TryGetPowerSymbolBox(_geom, power, out var powerBox))
		{
			minY = Math.Min(minY, powerBox.Position.Y);
			maxY = Math.Max(maxY, powerBox.Position.Y + powerBox.Size.Y);
		}

		if (lastIndex < 0)
		{
			return;
		}

		var placed = plan.Symbols[lastIndex];
		foreach (var textBox in new[]
				 {
					 CentredFieldBox(placed.Position + placed.Text.ValueOffset, placed.Part.Value),
					 CentredFieldBox(placed.Position + placed.Text.ReferenceOffset, placed.Part.RefDes),
				 })
		{
			minY = Math.Min(minY, textBox.Position.Y);
			maxY = Math.Max(maxY, textBox.Position.Y + textBox.Size.Y);
		}
	}

	private static Box2L CentredFieldBox(Vector2L anchor, string text)
	{
		var width = SchematicItemOperations.MeasureStrokeTextWidth(text, FieldTextHeightIu);
		return new Box2L(new Vector2L(anchor.X - width / 2, anchor.Y - FieldTextHeightIu / 2), new Vector2L(width, FieldTextHeightIu));
	}

	/// <summary>
	/// Returns where the terminal stub starts. If the last pin lies over the last part's box in the stub's direction,
	/// a wire first detours to the right of the box (one text height past it, snapped up) and the stub starts there.
	/// </summary>
	private static Vector2L TerminalStubStart(SchematicLayoutPlan plan, Vector2L prevPin, Box2L lastBox, bool downward)
	{
		// Only a pin strictly inside the box's horizontal span counts; a pin on its edge is left
		// with a straight stub.
		var overBox = prevPin.X > lastBox.Position.X && prevPin.X < lastBox.Right && (downward ? prevPin.Y < lastBox.Bottom : prevPin.Y > lastBox.Position.Y);
		if (!overBox)
		{
			return prevPin;
		}

		var clearedX = LayoutGrid.SnapCoordUp(lastBox.Right + FieldTextHeightIu);
		var detour = new Vector2L(clearedX, prevPin.Y);
		plan.Wires.Add(new PlannedWire(prevPin, detour));
		return detour;
	}

	private static List<DesignPart> OrderSeries(IReadOnlyList<DesignPart> parts, string startNet)
	{
		var remaining = new List<DesignPart>(parts);
		var ordered = new List<DesignPart>();
		var net = startNet;
		while (remaining.Count > 0)
		{
			// The next part is the first remaining one carrying the current net; if none does, the
			// rest are appended unordered so no part is dropped.
			var i = remaining.FindIndex(p => p.PinNets.Values.Contains(net, StringComparer.Ordinal));
			if (i < 0)
			{
				ordered.AddRange(remaining);
				break;
			}

			var part = remaining[i];
			remaining.RemoveAt(i);
			ordered.Add(part);
			// The walk moves to the part's other net; a part whose pins all share one net leaves
			// the net unchanged.
			net = part.PinNets.Values.FirstOrDefault(n => !n.Equals(net, StringComparison.Ordinal)) ?? net;
		}
		return ordered;
	}

	private static (string In, string Out, string OutNet) SplitSeriesPins(DesignPart part, string inboundNet)
	{
		var inPin = part.PinNets.FirstOrDefault(kv => kv.Value.Equals(inboundNet, StringComparison.Ordinal));
		// A missing match yields a default pair whose Key is null.
		if (inPin.Key == null)
		{
			// No pin carries the inbound net: treat the first pin as the input.
			inPin = part.PinNets.First();
		}

		// This picks the first pin other than the input, so for parts with over two pins the
		// output depends on PinNets order.
		var outPin = part.PinNets.FirstOrDefault(kv => kv.Key != inPin.Key);
		if (outPin.Key == null)
		{
			throw new SchematicCompilerContractException(
				$"ChainBuilder.SplitSeriesPins: series part '{part.RefDes}' ({part.SymbolLibId}) has no " +
				$"outbound pin distinct from its inbound pin '{inPin.Key}'; pin-net keys = " +
				$"[{string.Join(", ", part.PinNets.Keys)}]. A series-chain part needs at least two pin-nets " +
				"— fix the block's PinNets rather than routing the next wire to the symbol origin.");
		}

		return (inPin.Key, outPin.Key, outPin.Value);
	}

	private (double Angle, MirrorDirection Mirror) OrientHorizontalLeftInput(DesignPart part, string inKey, string outKey, Vector2L origin)
	{
		var inFlat = _geom.PinPosition(part, inKey, origin, 0, MirrorDirection.None);
		var outFlat = _geom.PinPosition(part, outKey, origin, 0, MirrorDirection.None);
		// Pins sharing one X at angle 0 mean a vertical part: rotate it to lie horizontal.
		var angle = inFlat.X == outFlat.X ? 90.0 : 0.0;

		var inA = _geom.PinPosition(part, inKey, origin, angle, MirrorDirection.None);
		var inB = _geom.PinPosition(part, inKey, origin, angle, MirrorDirection.Y);
		// A mirror is chosen only if it moves the input pin further left at the chosen angle.
		var mirror = inB.X < inA.X ? MirrorDirection.Y : MirrorDirection.None;
		return (angle, mirror);
	}

	private static void AddOrthogonal(SchematicLayoutPlan plan, Vector2L a, Vector2L b)
	{
		if (a == b)
		{
			return;
		}

		if (a.X == b.X || a.Y == b.Y)
		{
			plan.Wires.Add(new PlannedWire(a, b));
			return;
		}

		var corner = new Vector2L(b.X, a.Y);
		plan.Wires.Add(new PlannedWire(a, corner));
		plan.Wires.Add(new PlannedWire(corner, b));
	}
}
