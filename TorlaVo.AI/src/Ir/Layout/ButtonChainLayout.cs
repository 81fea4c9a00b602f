/*
 * Lays out one push-button lane into a schematic plan. Build picks the resistor and the switch
 * from the chain, then the two classifiers find which pins carry ground, the positive rail and the
 * shared tap net. If that net is missing or differs between the parts, it returns without adding
 * anything. Otherwise it places the switch right of the start pin and the resistor above a tap
 * point, then appends symbols, wires, a junction and two power symbols to the plan.
 */
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;


namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Push-button lane convention: the GPIO net runs to a tap node, then through the switch to ground;
/// the pull-up resistor sits one rise above the tap and ties the GPIO net to the positive rail.
/// </summary>
public static class ButtonChainLayout
{
	private const long Grid = 25400L;
	public const long AboveReach = 254000L;
	public const long BelowReach = 50800L;
	/// <summary>Length of the short stubs (tap offset, power-symbol stubs, text offset).</summary>
	private const long PowerStubLen = 50800L;
	/// <summary>Lane pitch: switch baseline at <c>laneY</c>, resistor baseline higher.</summary>
	private const long ResistorRise = 101600L;
	

	/// <summary>
	/// Places one button lane: GPIO → tap → switch → ground, with the pull-up resistor from the tap to the positive rail.
	/// </summary>
	public static void Build(
		SchematicLayoutPlan plan,
		IPinGeometry geom,
		Vector2L startPin,
		long laneY,
		string gpioNet,
		IReadOnlyList<DesignPart> chain)
	{
		ArgumentNullException.ThrowIfNull(plan);
		ArgumentNullException.ThrowIfNull(geom);
		ArgumentNullException.ThrowIfNull(chain);

		DesignPart? resistor = chain.FirstOrDefault(p => p.SemanticSymbolLibId.Equals("Device:R", StringComparison.Ordinal));
		// An exact "Device:R" match never contains "SW_Push", so the fallback takes the first part
		// that is not the resistor.
		DesignPart? switchPart = chain.FirstOrDefault(p => p.SemanticSymbolLibId.Contains("SW_Push", StringComparison.Ordinal))
		                     ?? chain.FirstOrDefault(p => !ReferenceEquals(p, resistor));
		if (switchPart == null || resistor == null || ReferenceEquals(switchPart, resistor))
		{
			return;
		}

		var (swIn, swOut, swInPin, swOutPin) = ClassifySwitchNets(switchPart);
		var (rlOut, rlVcc, rlOutPin, rlVccPin) = ClassifyResistorNets(resistor);
		// Both parts must share one tap net: the switch's signal pin and the resistor's non-rail
		// pin.
		if (swIn.Length == 0 || swOut.Length == 0 || rlVcc.Length == 0 || !swIn.Equals(rlOut, StringComparison.Ordinal))
		{
			return;
		}

		// Three stub lengths right of the GPIO pin, e.g. start X 0 gives 152400 before snapping.
		var swOrigin = LayoutGrid.Snap(new Vector2L(startPin.X + PowerStubLen * 3L, laneY));
		var swInWorld = geom.PinPosition(switchPart, swInPin, swOrigin, 0, MirrorDirection.None);
		var swOutWorld = geom.PinPosition(switchPart, swOutPin, swOrigin, 0, MirrorDirection.None);
		// Mirrors when the input pin lands right of the output, so the input faces the tap and
		// GPIO on the left; the pins are then re-read at the final mirror.
		var mirror = swInWorld.X > swOutWorld.X ? MirrorDirection.Y : MirrorDirection.None;
		if (mirror == MirrorDirection.Y)
		{
			swInWorld = geom.PinPosition(switchPart, swInPin, swOrigin, 0, MirrorDirection.Y);
			swOutWorld = geom.PinPosition(switchPart, swOutPin, swOrigin, 0, MirrorDirection.Y);
		}

		plan.Symbols.Add(new PlacedSymbol(switchPart, swOrigin, 0, mirror,
			new TextPlacement(new Vector2L(0, -PowerStubLen), new Vector2L(0, PowerStubLen))));

		// The tap sits one stub left of the switch input, on the lane line.
		var tapWorld = LayoutGrid.Snap(new Vector2L(swInWorld.X - PowerStubLen, laneY));
		var resOrigin = LayoutGrid.Snap(new Vector2L(tapWorld.X, laneY - ResistorRise));
		var resHotWorld = geom.PinPosition(resistor, rlOutPin, resOrigin, 0, MirrorDirection.None);
		var resPowerWorld = geom.PinPosition(resistor, rlVccPin, resOrigin, 0, MirrorDirection.None);
		// Flips the resistor when its rail pin would end up below its tap-side pin, keeping the
		// rail pin on top toward the rail symbol.
		var resMirror = resPowerWorld.Y > resHotWorld.Y ? MirrorDirection.X : MirrorDirection.None;
		if (resMirror == MirrorDirection.X)
		{
			resHotWorld = geom.PinPosition(resistor, rlOutPin, resOrigin, 0, MirrorDirection.X);
			resPowerWorld = geom.PinPosition(resistor, rlVccPin, resOrigin, 0, MirrorDirection.X);
		}

		plan.Symbols.Add(new PlacedSymbol(resistor, resOrigin, 0, resMirror,
			new TextPlacement(new Vector2L(PowerStubLen, -12_700), new Vector2L(PowerStubLen, 12_700))));

		var gpioWorld = new Vector2L(startPin.X, laneY);

		AddWire(plan, gpioWorld, tapWorld);
		AddWire(plan, tapWorld, swInWorld);
		AddOrthogonal(plan, tapWorld, resHotWorld);
		// Three wires meet at the tap (GPIO, switch, resistor), so a junction dot is needed there.
		plan.Junctions.Add(new PlannedJunction(tapWorld));

		// The rail stub rises one stub length above the resistor's rail pin, and the power symbol
		// points up.
		var resPowerStub = LayoutGrid.Snap(new Vector2L(resPowerWorld.X, resPowerWorld.Y - PowerStubLen));
		AddWire(plan, resPowerWorld, resPowerStub);
		plan.PowerSymbols.Add(new PlannedPowerSymbol(rlVcc, resPowerStub, new Vector2L(0, -1), 0));

		// The ground stub runs one stub length right of the switch output, and the symbol points
		// right.
		var swOutStub = LayoutGrid.Snap(new Vector2L(swOutWorld.X + PowerStubLen, swOutWorld.Y));
		AddWire(plan, swOutWorld, swOutStub);
		plan.PowerSymbols.Add(new PlannedPowerSymbol(swOut, swOutStub, new Vector2L(1, 0), 0));
	}

	private static (string SwIn, string SwOut, string SwInPin, string SwOutPin) ClassifySwitchNets(DesignPart sw)
	{
		var swIn = string.Empty;
		var swOut = string.Empty;
		var swInPin = string.Empty;
		var swOutPin = string.Empty;
		// When several pins qualify, the last one enumerated wins; nets that are neither ground
		// nor signal leave the strings empty.
		foreach (var (pin, net) in sw.PinNets)
		{
			if (LayoutNets.IsGround(net))
			{
				swOut = net; swOutPin = pin;
			}
			else if (!LayoutNets.IsNoConnect(net) && !LayoutNets.IsPositiveRail(net))
			{
				swIn = net; swInPin = pin;
			}
		}
		return (swIn, swOut, swInPin, swOutPin);
	}

	private static (string ResOut, string ResRail, string ResOutPin, string ResRailPin) ClassifyResistorNets(DesignPart res)
	{
		var rlVcc = string.Empty;
		var rlOut = string.Empty;
		var rlVccPin = string.Empty;
		var rlOutPin = string.Empty;
		foreach (var (pin, net) in res.PinNets)
		{
			if (LayoutNets.IsPositiveRail(net))
			{
				rlVcc = net; rlVccPin = pin;
			}
			else if (!LayoutNets.IsNoConnect(net) && !LayoutNets.IsGround(net))
			{
				rlOut = net; rlOutPin = pin;
			}
		}
		return (rlOut, rlVcc, rlOutPin, rlVccPin);
	}

	private static void AddWire(SchematicLayoutPlan plan, Vector2L a, Vector2L b)
	{
		// Skips zero-length wires when two points coincide.
		if (a != b)
		{
			plan.Wires.Add(new PlannedWire(a, b));
		}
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

		// Horizontal leg first, then vertical: from (0,0) to (10,20) the corner is (10,0).
		var corner = new Vector2L(b.X, a.Y);
		plan.Wires.Add(new PlannedWire(a, corner));
		plan.Wires.Add(new PlannedWire(corner, b));
	}
}
