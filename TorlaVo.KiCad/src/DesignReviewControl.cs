/*
 * Renders one DesignSnapshot through a single view box in design nanometres. Setting Snapshot
 * resets selection and highlights and fits that box to the drawn extent. Each Focus method
 * replaces the box with a frame around its target and requests a redraw. Render and click picking
 * both rebuild the same scale-and-offset transform from the current box and control size, so a
 * resize needs no extra call. The Focus and Clear methods share the highlight state (item ids,
 * markers, net code), and Render reads it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad;

/// <summary>
/// Draws one saved board or schematic sheet for review: copper (tracks, vias, pads, zones) per
/// visible layer and footprint outlines on a board, symbols and wires on a schematic. Components
/// are picked with a click; findings, pins, nets, checklist issues and proposed pin changes are
/// highlighted and framed. Coordinates are KiCad nanometres; schematic items, saved in schematic
/// units, are scaled to them.
/// </summary>
public sealed partial class DesignReviewControl : Control
{
    /// <summary>
    /// Integer division, so the factor is exact only when IuPerMm divides one million.
    /// </summary>
    private const long NanometresPerSchematicUnit = 1_000_000 / TorlaVo.Core.Model.Schematic.SchematicGeometry.IuPerMm;

    /// <summary>
    /// Items mapped beyond the view box are cut off at the control's edge instead of spilling over
    /// neighbouring controls.
    /// </summary>
    public DesignReviewControl() => ClipToBounds = true;

    /// <summary>
    /// Bounds and rendering both use this scaling, so schematic items share the nanometre view box
    /// with board items.
    /// </summary>
    private static Vector2L Sch(Vector2L point) => new(point.X * NanometresPerSchematicUnit, point.Y * NanometresPerSchematicUnit);

    /// <summary>
    /// Compared in IsHeavyBoard against tracks plus vias plus pads; zones and the footprints
    /// themselves are not counted.
    /// </summary>
    private const long HeavyBoardItems = 20_000;
    /// <summary>
    /// Holds only layers set through SetLayerVisible or SetLayersVisible; a missing key reads as
    /// visible.
    /// </summary>
    private readonly Dictionary<LayerId, bool> _layers = [];
    private DesignSnapshot? _snapshot;
    private IReadOnlyList<DesignComponent> _components = [];
    /// <summary>
    /// Null until FitToView finds items or a Focus method frames something; Transform then falls
    /// back to a 100 mm square at the origin.
    /// </summary>
    private Box2L? _view;
    /// <summary>
    /// Drawn as circles with a fixed 8-pixel radius at any zoom. FocusFinding adds them, and only
    /// ClearChecklistIssueHighlight and ClearHighlights remove them.
    /// </summary>
    private readonly List<Vector2L> _markers = [];
    /// <summary>
    /// One set serves courtyard and checklist highlights and can hold footprint, pad, via, zone,
    /// wire or symbol ids. Render checks each drawn item's id against it.
    /// </summary>
    private readonly HashSet<Guid> _highlightedItems = [];
    /// <summary>
    /// Net code drawn orange; Copper ignores net 0, but vias compare directly.
    /// </summary>
    private int? _highlightedNet;

    public DesignSnapshot? Snapshot
    {
        get => _snapshot;
        // Selection and highlights are cleared before FitToView, which reads FitBounds before
        // falling back to the new extent. FitBounds is not reset here, so a value set earlier
        // still decides the framing.
        set { _snapshot = value; SelectedComponent = null; ClearHighlights(); FitToView(); }
    }

    /// <summary>The schematic sheet instance shown; symbols of other sheets are not drawn.</summary>
    public string? SheetInstancePath { get; set; }

    /// <summary>
    /// A null assignment becomes an empty list. The list drives click picking and which schematic
    /// symbols Render draws and labels.
    /// </summary>
    public IReadOnlyList<DesignComponent> Components { get => _components; set { _components = value ?? []; InvalidateVisual(); } }

    /// <summary>
    /// Render compares its ItemId with footprint and symbol ids to draw the selection pen.
    /// </summary>
    public DesignComponent? SelectedComponent { get; private set; }

    /// <summary>
    /// Raised only from a click, not from SelectComponent or the Focus methods.
    /// </summary>
    public event Action<DesignComponent>? ComponentSelected;

    /// <summary>The area FitToView frames; null frames the whole design.</summary>
    public Box2L? FitBounds { get; set; }

    /// <summary>Shows the board from below (mirrored left to right).</summary>
    public bool IsFlipped { get => _flipped; set { _flipped = value; InvalidateVisual(); } }
    private bool _flipped;

    public string CurrentThemeName { get; set; } = "Light";

    /// <summary>
    /// False with no board. Example: 12,000 tracks + 3,000 vias + 6,000 pads = 21,000, above
    /// 20,000, gives true.
    /// </summary>
    public bool IsHeavyBoard => _snapshot?.Board is { } board && board.Tracks.Count + board.Vias.Count + board.Footprints.Sum(item => item.Pads.Count) > HeavyBoardItems;

    /// <summary>True when the last focused finding had only a position, no exact item geometry.</summary>
    public bool IsFindingPositionOnly { get; private set; }

    /// <summary>
    /// Null turns the net highlight off; ClearCopperConnectionHighlight does the same.
    /// </summary>
    public int? HighlightedNetCode { get => _highlightedNet; set { _highlightedNet = value; InvalidateVisual(); } }

    /// <summary>
    /// Layers never set count as visible.
    /// </summary>
    public bool IsLayerVisible(LayerId layer) => _layers.GetValueOrDefault(layer, true);

    public void SetLayerVisible(LayerId layer, bool visible) { _layers[layer] = visible; InvalidateVisual(); }

    /// <summary>
    /// Merges into the stored states: layers absent from the argument keep their state, and one
    /// redraw follows all changes.
    /// </summary>
    public void SetLayersVisible(IReadOnlyDictionary<LayerId, bool> layers)
    {
        foreach (var (layer, visible) in layers) _layers[layer] = visible;
        InvalidateVisual();
    }

    /// <summary>The extent of a snapshot's drawn items, or null for none.</summary>
    public static Box2L? CalculateBounds(DesignSnapshot? snapshot)
    {
        // Stays null when the snapshot has no items, which leaves FitToView's view null.
        Box2L? bounds = null;
        // Each point joins as a zero-size box, so the extent covers only positions. Track widths,
        // pad sizes, via radii and symbol bodies lie partly outside it.
        void Add(Vector2L point) => bounds = bounds is { } box ? box.Union(new Box2L(point, Vector2L.Zero)) : new Box2L(point, Vector2L.Zero);
        if (snapshot?.Board is { } board)
        {
            foreach (var track in board.Tracks) { Add(track.Start); Add(track.End); }
            foreach (var via in board.Vias) Add(via.Position);
            // Footprint origins and pad centres only; no outline or courtyard geometry.
            foreach (var footprint in board.Footprints) { Add(footprint.Position); foreach (var pad in footprint.Pads) Add(pad.AbsolutePosition); }
            // Zone outlines, not their filled polygons.
            foreach (var outline in board.Zones.SelectMany(zone => zone.Outlines)) foreach (var point in outline) Add(point);
        }
        if (snapshot?.Schematic is { } schematic)
        {
            // Symbols count by anchor only, on every sheet.
            foreach (var symbol in schematic.Symbols) Add(Sch(symbol.Position));
            foreach (var wire in schematic.Wires) { Add(Sch(wire.Start)); Add(Sch(wire.End)); }
        }
        return bounds;
    }

    public void FitToView()
    {
        // Widens the extent by 2,000,000 nm (2 mm); with FitBounds null and nothing drawn, the
        // view stays null.
        _view = (FitBounds ?? CalculateBounds(_snapshot))?.Inflate(2_000_000);
        InvalidateVisual();
    }

    /// <summary>
    /// Clears the focused pin so that only FocusPin leaves one set; raises no ComponentSelected.
    /// </summary>
    public void SelectComponent(DesignComponent? component) { SelectedComponent = component; FocusedPinNumber = null; InvalidateVisual(); }

    public void FocusComponent(DesignComponent component)
    {
        SelectComponent(component);
        // Example: a component at (30 mm, 40 mm) is framed by a 20 mm square from (20 mm, 30 mm),
        // before FrameBox's 1 mm margin.
        Frame(Position(component), 10_000_000);
    }

    /// <summary>Frames a pad of the component (on a board) or the component itself.</summary>
    public void FocusPin(DesignComponent component, string pinNumber)
    {
        SelectComponent(component);
        // Matches the pin by exact number string. A schematic component (no Footprint) or an
        // unmatched pin leaves pad null, so no pin is focused and framing falls back to the
        // component position.
        var pad = component.Footprint?.Pads.FirstOrDefault(item => item.Number == pinNumber);
        FocusedPinNumber = pad?.Number;
        // Half-size 3 mm, tighter than the 10 mm used for a component.
        Frame(pad?.AbsolutePosition ?? Position(component), 3_000_000);
    }

    public void FocusFinding(EngineeringFinding finding)
    {
        // Clears every highlight, including the net and checklist ids, so after this call the one
        // marker is the only highlight.
        ClearHighlights();
        IsFindingPositionOnly = true;
        // Millimetres to nanometres, rounded: 12.3456 mm becomes 12,345,600 nm.
        var point = new Vector2L((long)Math.Round(finding.XMillimeters * 1_000_000), (long)Math.Round(finding.YMillimeters * 1_000_000));
        _markers.Add(point);
        Frame(point, 5_000_000);
    }

    /// <summary>Highlights both courtyards of an overlap; false when either footprint is not on this board.</summary>
    public bool FocusCourtyardOverlap(Guid[] footprintIds, DesignComponent? component)
    {
        // Ids not on this board drop out, so a length mismatch shows a missing footprint. Repeated
        // ids also fail, because Where yields each footprint once: [a, a] matches one footprint
        // and returns false. An empty array returns false.
        var footprints = _snapshot?.Board?.Footprints.Where(item => footprintIds.Contains(item.Id)).ToArray() ?? [];
        if (footprints.Length != footprintIds.Length || footprints.Length == 0) return false;
        // Empties the whole shared id set, checklist contributors included; markers and the net
        // highlight stay.
        ClearCourtyardHighlight();
        foreach (var footprint in footprints) _highlightedItems.Add(footprint.Id);
        // A null component keeps the current selection.
        if (component is not null) SelectedComponent = component;
        MeasureCourtyardOverlap(footprints);
        // MeasureCourtyardOverlap runs first because the frame prefers CourtyardOverlapBounds.
        // Otherwise it unions each footprint's pad box with its 0.5 mm margin; Aggregate has at
        // least one box here.
        FrameBox(CourtyardOverlapBounds ?? footprints.Select(FootprintBox).Aggregate((a, b) => a.Union(b)));
        return true;
    }

    /// <summary>Highlights a checklist issue's exact contributors; false when none of them is in this view.</summary>
    public bool FocusChecklistIssue(ChecklistIssueReview review, DesignComponent? component)
    {
        // A board issue on a schematic view, or the reverse, returns false and leaves every
        // highlight untouched.
        if (_snapshot is null || review.Kind != _snapshot.Kind) return false;
        // Ids missing from this snapshot are ignored; one present id is enough.
        var present = review.ItemIds.Where(ItemExists).ToArray();
        if (present.Length == 0) return false;
        // Also removes markers, so an earlier finding's circle disappears.
        ClearChecklistIssueHighlight();
        foreach (var id in present) _highlightedItems.Add(id);
        IsFindingPositionOnly = false;
        if (component is not null) SelectedComponent = component;
        // Without FocusBounds the view stays where it is and only the highlights are redrawn.
        if (review.FocusBounds is { } bounds) FrameBox(bounds); else InvalidateVisual();
        return true;
    }

    /// <summary>
    /// Empties the whole id set, so checklist contributors go too; markers and the net highlight
    /// stay.
    /// </summary>
    public void ClearCourtyardHighlight() { _highlightedItems.Clear(); InvalidateVisual(); }

    public void ClearCopperConnectionHighlight() { _highlightedNet = null; InvalidateVisual(); }

    /// <summary>
    /// Keeps the net highlight.
    /// </summary>
    public void ClearChecklistIssueHighlight() { _highlightedItems.Clear(); _markers.Clear(); IsFindingPositionOnly = false; InvalidateVisual(); }

    /// <summary>
    /// Requests no redraw itself; the Snapshot setter and FocusFinding redraw afterwards through
    /// FitToView or Frame.
    /// </summary>
    private void ClearHighlights() { _highlightedItems.Clear(); _markers.Clear(); _highlightedNet = null; IsFindingPositionOnly = false; }

    /// <summary>
    /// A board snapshot is searched across footprints, their pads, tracks, vias and zones. The
    /// schematic is searched only when there is no board.
    /// </summary>
    private bool ItemExists(Guid id) =>
        _snapshot?.Board is { } board
            ? board.Footprints.Any(item => item.Id == id || item.Pads.Any(pad => pad.Id == id)) || board.Tracks.Any(item => item.Id == id) || board.Vias.Any(item => item.Id == id) || board.Zones.Any(item => item.Id == id)
            : _snapshot?.Schematic is { } schematic && (schematic.Symbols.Any(item => item.Id == id) || schematic.Wires.Any(item => item.Id == id));

    private static Vector2L Position(DesignComponent component) =>
        new((long)Math.Round(component.XMillimeters * 1_000_000), (long)Math.Round(component.YMillimeters * 1_000_000));

    /// <summary>
    /// Box over the footprint origin and pad centres, grown by 0.5 mm; pad sizes are not included.
    /// </summary>
    private static Box2L FootprintBox(Footprint footprint) =>
        footprint.Pads.Aggregate(new Box2L(footprint.Position, Vector2L.Zero), (box, pad) => box.Union(new Box2L(pad.AbsolutePosition, Vector2L.Zero))).Inflate(500_000);

    /// <summary>
    /// Square with its corner at center minus half. Example: center (10 mm, 10 mm), half 3 mm gives
    /// corner (7 mm, 7 mm) and size 6 mm, then FrameBox adds its 1 mm margin.
    /// </summary>
    private void Frame(Vector2L center, long half) => FrameBox(new Box2L(new Vector2L(center.X - half, center.Y - half), new Vector2L(2 * half, 2 * half)));

    private void FrameBox(Box2L box) { _view = box.Inflate(1_000_000); InvalidateVisual(); }

    /// <summary>Maps design nanometres into the control, keeping the aspect ratio and mirroring when flipped.</summary>
    private (double Scale, double X, double Y) Transform()
    {
        // With no view yet, a 100 mm square from the origin is shown.
        var view = _view ?? new Box2L(Vector2L.Zero, new Vector2L(100_000_000, 100_000_000));
        // The smaller ratio keeps the aspect ratio and fits the whole box; Max(1, …) avoids
        // dividing by zero for a zero-size box. Example: an 800×400 px control and a 200×100 mm
        // view (2e8×1e8 nm) give 4e-6 px/nm.
        var scale = Math.Min(Bounds.Width / Math.Max(1, view.Width), Bounds.Height / Math.Max(1, view.Height));
        // Centres the box in the spare width and shifts its left edge to it. Example: 800 px wide,
        // view 1e8 nm at 4e-6 gives 400 px used, 200 px each side.
        var x = (Bounds.Width - view.Width * scale) / 2 - view.Left * scale;
        var y = (Bounds.Height - view.Height * scale) / 2 - view.Top * scale;
        return (scale, x, y);
    }

    private Point Map(Vector2L point, (double Scale, double X, double Y) t)
    {
        var x = point.X * t.Scale + t.X;
        // Mirrors the mapped picture about the control's width, leaving y alone; the design
        // coordinates are not changed.
        return new Point(_flipped ? Bounds.Width - x : x, point.Y * t.Scale + t.Y);
    }

    public override void Render(DrawingContext context)
    {
        // Only the exact name "Dark" selects the dark palette.
        var dark = CurrentThemeName == "Dark";
        context.FillRectangle(dark ? Brushes.Black : Brushes.White, new Rect(Bounds.Size));
        // The background is painted even with no snapshot.
        if (_snapshot is null) return;
        var t = Transform();
        // A highlighted non-zero net overrides the layer colour: front copper red, back blue, any
        // other layer khaki.
        IBrush Copper(LayerId layer, int net) => net != 0 && net == _highlightedNet ? Brushes.Orange
            : layer == LayerId.FCu ? Brushes.IndianRed : layer == LayerId.BCu ? Brushes.SteelBlue : Brushes.DarkKhaki;
        var highlight = new Pen(Brushes.DeepPink, 2);
        if (_snapshot.Board is { } board)
        {
            // Zones are painted first so tracks, vias and pads cover them. Polygons with fewer
            // than three points are skipped, and fills use 35% opacity. The cast holds because
            // Copper returns only solid brushes.
            foreach (var zone in board.Zones)
                foreach (var (layer, polygons) in zone.FilledPolygons.Where(pair => IsLayerVisible(pair.Key)))
                    foreach (var polygon in polygons.Where(item => item.Count > 2))
                        context.DrawGeometry(new SolidColorBrush(((ISolidColorBrush)Copper(layer, zone.NetCode)).Color, 0.35), _highlightedItems.Contains(zone.Id) ? highlight : null,
                            new PolylineGeometry(polygon.Select(point => Map(point, t)), true));
            // Width scales with zoom, at least 1 px.
            foreach (var track in board.Tracks.Where(item => IsLayerVisible(item.Layer)))
                context.DrawLine(new Pen(Copper(track.Layer, track.NetCode), Math.Max(1, track.Width * t.Scale), lineCap: PenLineCap.Round), Map(track.Start, t), Map(track.End, t));
            // Vias ignore layer visibility and use a fixed 0.3 mm radius, at least 2 px.
            foreach (var via in board.Vias)
            {
                var radius = Math.Max(2, 300_000 * t.Scale);
                context.DrawEllipse(via.NetCode == _highlightedNet ? Brushes.Orange : Brushes.Goldenrod, _highlightedItems.Contains(via.Id) ? highlight : null, Map(via.Position, t), radius, radius);
            }
            foreach (var footprint in board.Footprints)
            {
                var selected = SelectedComponent?.ItemId == footprint.Id || _highlightedItems.Contains(footprint.Id);
                // A pad with no copper layers always shows; otherwise one visible layer is enough.
                foreach (var pad in footprint.Pads.Where(item => item.Padstack.CopperLayers.Count == 0 || item.Padstack.CopperLayers.Keys.Any(IsLayerVisible)))
                {
                    // Size comes from the first copper layer's shape, or a 0.5 mm square when
                    // there is none.
                    var size = pad.Padstack.CopperLayers.Values.FirstOrDefault()?.Shape.Size ?? new Vector2L(500_000, 500_000);
                    var center = Map(pad.AbsolutePosition, t);
                    var rect = new Rect(center.X - size.X * t.Scale / 2, center.Y - size.Y * t.Scale / 2, Math.Max(1, size.X * t.Scale), Math.Max(1, size.Y * t.Scale));
                    // Colour follows the footprint's side, not the pad's own layers.
                    context.FillRectangle(Copper(footprint.Side == BoardSide.Back ? LayerId.BCu : LayerId.FCu, pad.NetCode), rect);
                    if (_highlightedItems.Contains(pad.Id)) context.DrawRectangle(highlight, rect);
                }
                var box = FootprintBox(footprint);
                // Normalize is needed because flipping maps the right edge left of the left edge.
                var outline = new Rect(Map(box.Position, t), Map(new Vector2L(box.Right, box.Bottom), t)).Normalize();
                context.DrawRectangle(selected ? highlight : new Pen(dark ? Brushes.Gray : Brushes.DimGray, 0.5), outline);
                // The label sits above the box's top-left corner.
                DrawText(context, footprint.Reference, outline.TopLeft, dark);
            }
        }
        if (_snapshot.Schematic is { } schematic)
        {
            var wirePen = new Pen(dark ? Brushes.LightGreen : Brushes.DarkGreen, 1.5);
            foreach (var wire in schematic.Wires)
                context.DrawLine(_highlightedItems.Contains(wire.Id) ? highlight : wirePen, Map(Sch(wire.Start), t), Map(Sch(wire.End), t));
            // When no schematic components are listed, the set is empty and every symbol is drawn.
            var shown = _components.Where(item => item.Kind == DesignKind.Schematic).Select(item => item.ItemId).ToHashSet();
            foreach (var symbol in schematic.Symbols.Where(item => shown.Count == 0 || shown.Contains(item.Id)))
            {
                var center = Map(Sch(symbol.Position), t);
                // A 5.08 mm square around the anchor, at least 8 px across.
                var half = Math.Max(4, 2_540_000 * t.Scale);
                var rect = new Rect(center.X - half, center.Y - half, 2 * half, 2 * half);
                var selected = SelectedComponent?.ItemId == symbol.Id || _highlightedItems.Contains(symbol.Id);
                context.DrawRectangle(selected ? highlight : new Pen(dark ? Brushes.Khaki : Brushes.Maroon, 1), rect);
                // The label falls back from the component reference to LibName, then LibId.
                var reference = _components.FirstOrDefault(item => item.ItemId == symbol.Id)?.Reference ?? symbol.LibName ?? symbol.LibId;
                DrawText(context, reference, rect.TopLeft, dark);
            }
        }
        // Markers are drawn last so they stay on top.
        foreach (var marker in _markers)
        {
            var point = Map(marker, t);
            context.DrawEllipse(null, highlight, point, 8, 8);
        }
    }

    private static void DrawText(DrawingContext context, string text, Point at, bool dark)
    {
        // Null or empty text draws nothing.
        if (string.IsNullOrEmpty(text)) return;
        // Size 10 text is drawn 12 px above the given point, so it sits over the box edge.
        context.DrawText(new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            Typeface.Default, 10, dark ? Brushes.White : Brushes.Black), new Point(at.X, at.Y - 12));
    }

    /// <summary>A click selects the nearest component of this view within a few pixels.</summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_snapshot is null) return;
        var t = Transform();
        var click = e.GetPosition(this);
        // Only components of the snapshot's kind are candidates, measured from the footprint
        // origin or else the component position. The nearest within 24 px wins.
        var hit = _components.Where(item => item.Kind == _snapshot.Kind)
            .Select(item => (item, distance: Distance(Map(item.Footprint?.Position ?? Position(item), t), click)))
            .Where(pair => pair.distance < 24).OrderBy(pair => pair.distance).Select(pair => pair.item).FirstOrDefault();
        // A miss leaves the current selection as it was.
        if (hit is null) return;
        SelectComponent(hit);
        // The event fires after the selection is already updated.
        ComponentSelected?.Invoke(hit);
    }

    private static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
