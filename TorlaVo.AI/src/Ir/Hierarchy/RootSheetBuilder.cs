using System.Globalization;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Hierarchy;

public static partial class RootSheetBuilder
{
    const long Grid = 25400;                          // 0.1"
    const long TextHeight = 12700;                    // 0.05" text
    const long GridSnap = 12700;                      // 0.05" placement snap
    const long SheetBoxWidth = 24 * Grid;             // fixed: 609600 nm (24 G)
    const long MinSheetBoxHeight = 8 * Grid;          // 203200 nm floor (8 G)
    const long SheetGapX = 4 * Grid;                  // 101600 nm (4 G)
    const long SheetGapY = 4 * Grid;                  // 101600 nm (4 G)
    const long FrameInset = 2 * Grid;                 // 50800 nm (2 G)
    const long PinPitchY = 3 * Grid;                  // 76200 nm between cross-sheet pins (3 G)
    const long PinInsetY = 2 * Grid;                  // 50800 nm first-pin offset from top (2 G)
    const long StubLength = 2 * Grid;                 // 50800 nm sheet pin → interconnect label (2 G)
    const long LabelMargin = 1 * Grid;                // 25400 nm between label and box

    public static Schematic Build(
        IReadOnlyList<(string SheetName, Schematic Schematic)> children,
        IReadOnlyDictionary<string, NetScope> scopes, string projectName) =>
        Build(children, scopes, projectName, new SchematicUuidSession(default(Guid?), "compatibility.hierarchy.root-build"),
              DateTimeOffset.Now, CancellationToken.None);

    internal static Schematic Build(
        IReadOnlyList<(string SheetName, Schematic Schematic)> children,
        IReadOnlyDictionary<string, NetScope> scopes, string projectName,
        SchematicUuidSession uuids, DateTimeOffset capturedLocalNow,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(children);
        ArgumentNullException.ThrowIfNull(scopes);
        ArgumentNullException.ThrowIfNull(uuids);
        // Builds one sheet box per child in list order; the root is page 1, so child pages start
        // at 2.
        cancellationToken.ThrowIfCancellationRequested();
        var root = new Schematic
        {
            FormatVersion = 20241209,
            Generator = "TorlaVo.AI",
            Uuid = uuids.Next("root.schematic"),
            Paper = "A3",
            Title = projectName,
            Date = capturedLocalNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Revision = "1",
            Company = "TorlaVo",
        };
        root.MarkUuidForSerialization();

        // Child sheet paths extend this, giving "/root-uuid/sheet-uuid".
        var rootPath = "/" + root.Uuid.ToString("D");

        // Cross-sheet nets are the child boxes' pin names — and therefore the
        // interconnect labels' names on the root. Sorted once for deterministic
        // placement and for the column-width measurement.
        var crossSheetNets = scopes.Where(static kv => kv.Value.Kind == NetKind.CrossSheet)
                                   .Select(static kv => kv.Key)
                                   .OrderBy(static n => n, StringComparer.Ordinal)
                                   .ToList();
        // The gutter is sized from all cross-sheet names, not per column, so every column uses the
        // same width.
        var gutter = GutterWidth(crossSheetNets);

        var geometry = SchematicGeometry.Build(root);
        var frame = new FramePacker(geometry.SheetFrame, geometry.TitleBlockRegion, gutter);
        var page = 2;

        foreach (var (name, child) in children)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var pinCount = CrossSheetPinCount(name, crossSheetNets, scopes);
            var boxHeight = BoxHeightForPins(pinCount);
            // Place must run before pins are added because pin and stub coordinates derive from
            // the returned box position.
            var position = frame.Place(boxHeight);

            var sheet = new SchSheet
            {
                Id = uuids.Next("root.sheet"),
                HasExplicitUuid = true,
                SheetName = name,
                SheetFile = name + ".kicad_sch",
                Position = position,
                Size = new Vector2L(SheetBoxWidth, boxHeight),
                SubSchematic = child,
            };

            var boxPath = rootPath + "/" + sheet.Id.ToString("D");
            sheet.Instances.Add(new SchSheetInstance
            {
                ProjectName = projectName,
                Path = boxPath,
                Page = page.ToString(CultureInfo.InvariantCulture),
            });

            // Pins must exist before AddRootInterconnect, which walks sheet.Pins to draw stubs and
            // labels.
            AddCrossSheetPins(sheet, name, crossSheetNets, scopes, position, uuids, cancellationToken);
            AddRootInterconnect(root, sheet, uuids, cancellationToken);
            // Overwrites every symbol instance path in the child with this box path, so it must
            // use the sheet id assigned above.
            RewriteChildInstancePaths(child, boxPath);

            root.Sheets.Add(sheet);
            page++;
        }

        // Root sheet instance.
        root.SheetInstances.Add(new SchSheetInstance { Path = "/", Page = "1" });
        return root;
    }

    // Cross-sheet pins are placed on the left edge of the box, in ascending net-name order.
    static void AddCrossSheetPins(
        SchSheet sheet, string sheetName, IReadOnlyList<string> crossSheetNets,
        IReadOnlyDictionary<string, NetScope> scopes, Vector2L boxPos,
        SchematicUuidSession uuids, CancellationToken cancellationToken)
    {
        // Pins are counted in the same order and filter as CrossSheetPinCount, so the last pin
        // stays one pitch above the box bottom.
        var pinY = boxPos.Y + PinInsetY;

        foreach (var net in crossSheetNets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!scopes[net].Sheets.Contains(sheetName, StringComparer.Ordinal))
                continue;

            var pin = new SchSheetPin
            {
                Id = uuids.Next("root.sheet.pin"),
                HasExplicitUuid = true,
                Name = net,
                Shape = LabelShape.Input,
                Position = new Vector2L(boxPos.X, pinY),
                Orientation = 180,
                TextHeight = TextHeight,
                TextWidth = TextHeight,
            };

            sheet.Pins.Add(pin);

            pinY += PinPitchY;
        }
    }

    // Wire stub from the sheet pin + same-name label on the root sheet.
    static void AddRootInterconnect(Schematic root, SchSheet sheet, SchematicUuidSession uuids,
        CancellationToken cancellationToken)
    {
        foreach (var pin in sheet.Pins)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Stubs run left from the pin on the box's left edge into the gutter.
            var stubEnd = new Vector2L(pin.Position.X - StubLength, pin.Position.Y);

            root.Wires.Add(new SchWire
            {
                Id = uuids.Next("root.interconnect.wire"),
                HasExplicitUuid = true,
                Start = pin.Position,
                End = stubEnd,
            });

            // The label anchors at the stub end and, right-justified, grows leftward into the
            // gutter, away from the box.
            root.Labels.Add(new SchLabel
            {
                Id = uuids.Next("root.interconnect.label"),
                HasExplicitUuid = true,
                Name = pin.Name,
                Position = stubEnd,
                Orientation = 0,
                JustifyH = TextJustifyH.Right,  // text extends left from anchor
                JustifyV = TextJustifyV.Center,
                TextHeight = TextHeight,
                TextWidth = TextHeight,
            });
        }
    }

    // Rows pack top-to-bottom on the first column; a box that does not fit
    // within the usable frame starts the next column. A gutter on each
    // column's left edge absorbs the interconnect labels, whose width depends
    // on the net names.
    sealed partial class FramePacker
    {
        readonly Box2L _frame;
        readonly Box2L _titleBlock;
        readonly long _gutter;
        readonly long _topY;
        long _x;
        long _y;

        public FramePacker(Box2L frame, Box2L titleBlock, long gutter)
        {
            _frame = frame;
            _titleBlock = titleBlock;
            _gutter = gutter;
            _x = SnapUp(frame.Position.X + FrameInset) + gutter;
            _topY = SnapUp(frame.Position.Y + FrameInset);
            _y = _topY;
        }

        public Vector2L Place(long boxHeight)
        {
            // The first box in a column is always placed even if taller than the column, so an
            // oversized box cannot loop forever.
            if (_y != _topY && _y + boxHeight > ColumnBottom(_x))
            {
                // Each new column shifts by box width plus gutter, leaving room for the next
                // column's labels.
                _x += SheetBoxWidth + _gutter;
                _y = _topY;
            }

            var position = new Vector2L(_x, _y);
            _y += boxHeight + SheetGapY;
            return position;
        }
    }

    // Widest label measured as stroke text, plus the wire stub and a margin.
    static long GutterWidth(IEnumerable<string> labels)
    {
        // With no cross-sheet nets the widest is 0, so the gutter falls back to the 4-grid floor.
        var widest = labels
            .Select(label => SchematicItemOperations.MeasureStrokeTextWidth(label, TextHeight))
            .DefaultIfEmpty(0)
            .Max();
        // Example: a 200000 label gives 50800 + 200000 + 25400 = 276200, snapped up to 279400.
        return Math.Max(4 * Grid, SnapUp(StubLength + widest + LabelMargin));
    }


    // Two-step compile: child's instance paths must reference the root's sheet UUID.
    static void RewriteChildInstancePaths(Schematic child, string sheetPath)
    {
        foreach (var symbol in child.Symbols)
            foreach (var instance in symbol.Instances)
                instance.Path = sheetPath;
    }

    static int CrossSheetPinCount(string sheetName, IReadOnlyList<string> crossSheetNets,
                                  IReadOnlyDictionary<string, NetScope> scopes)
    {
        // Contains is a linear scan over the net's sheet list for each net.
        return crossSheetNets.Count(net => scopes[net].Sheets.Contains(sheetName, StringComparer.Ordinal));
    }

    // Fixed width, height = max(floor, topPad + (N+1) * pitch) snapped up to the 0.05" grid.
    static long BoxHeightForPins(int pinCount) =>
        SnapUp(Math.Max(MinSheetBoxHeight, PinInsetY + (pinCount + 1) * PinPitchY));

    /// <summary>
    /// Rounds up to a multiple of 12700, e.g. 12701 becomes 25400; exact multiples stay unchanged,
    /// and negative input rounds toward zero.
    /// </summary>
    static long SnapUp(long v) => (v + GridSnap - 1) / GridSnap * GridSnap;
}
