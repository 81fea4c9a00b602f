using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality.Repair;

public sealed partial class FieldPlacementRepair
{
    /// <summary>Schematic internal units per millimetre (100 nm per unit).</summary>
    private const double IuPerMm = 10000d;

    /// <summary>How far a field's centre may travel before a spot counts as beyond the cap.</summary>
    private const double MaxMoveMm = 10d;

    /// <summary>Slides of 6350 each way along a side of the body for the hugging spots.</summary>
    private const int HugSlideSteps = 4;

    /// <summary>The clear space kept between a field and a wire, pin line or mark (0.635 mm).</summary>
    private const long LineClearanceIu = 6350L;

    /// <summary>The standard pin length (2.54 mm) drawn from a pin's connection point into its body.</summary>
    private const long PinLengthIu = 25400L;

    private static Vector2L Centre(Box2L box) => box.Center;

    private static Box2L WireBox(SchWire wire) => Box2L.FromCorners(wire.Start, wire.End);

    private sealed partial class Obstacles
    {
        private readonly List<Box2L> _solids = [];
        private readonly List<Box2L> _ownTexts = [];
        private readonly List<Box2L> _foreignTexts = [];
        private readonly List<Box2L> _wires = [];
        private readonly List<Box2L> _marks = [];
        private long _lineClearance;
        private long _foreignTextClearance;

        /// <summary>
        /// True when the box overlaps no solid and no text, and keeps its clearance from wires, pin
        /// lines, marks and other symbols' texts. Relaxed drops the clearances, so only touching
        /// or overlapping blocks a spot.
        /// </summary>
        public bool Clears(Box2L box)
        {
            long line = Relaxed ? 0 : _lineClearance;
            long mark = Relaxed ? 0 : _markClearance;
            long text = Relaxed ? 0 : _foreignTextClearance;
            return !_solids.Exists(box.IntersectsWith)
                && !_ownTexts.Exists(box.IntersectsWith)
                && !_wires.Exists(w => w.Inflate(line).IntersectsWith(box))
                && !_marks.Exists(m => m.Inflate(mark).IntersectsWith(box))
                && !_foreignTexts.Exists(t => t.Inflate(text).IntersectsWith(box));
        }

        /// <summary>
        /// A field text of a symbol: the repaired symbol's own fields block only where they are
        /// drawn; other symbols' fields keep the foreign-text clearance.
        /// </summary>
        private void AddText(SchematicRepairContext ctx, SchSymbol symbol, Box2L box, bool own) =>
            (own ? _ownTexts : _foreignTexts).Add(box);

        /// <summary>
        /// The drawn lines of the pins of every symbol that reach the repaired body's surroundings:
        /// each runs from the pin's connection point one pin length into its body.
        /// </summary>
        private void AddPinInk(SchematicRepairContext ctx, Box2L body)
        {
            var near = body.Inflate(PinLengthIu);
            foreach (var symbol in ctx.Schematic.Symbols)
            {
                foreach (var pin in ctx.Geometry.Pins(symbol))
                {
                    var line = Box2L.FromCorners(pin.World, pin.World - pin.OutwardDir * PinLengthIu);
                    if (line.IntersectsWith(near)) _wires.Add(line);
                }
            }
        }

        /// <summary>Junction dots and no-connect crosses, each a 12700-square about its position.</summary>
        private void AddMarks(Schematic schematic)
        {
            var half = new Vector2L(6350, 6350);
            foreach (var at in schematic.Junctions.Select(j => j.Position).Concat(schematic.NoConnects.Select(n => n.Position)))
            {
                _marks.Add(new Box2L(at - half, half * 2));
            }
        }
    }
}
