/*
 * Lets a person fix board positions for a snapshot's parts, either by clicking a scaled board
 * diagram, by snapping to a board edge, or by accepting a net-based grouping offer, and then save
 * them as a positions request. Each edit to a row or to the rationale goes through UpdateState,
 * which clears the review flag and redraws markers and outlines. Saving is allowed only after
 * Reviewed is set again and Problem is null. Problem validates the request and compares its
 * canonical JSON with the saved one, so an unchanged set is refused. Footprints are parsed once
 * per reference and cached, failures included.
 */
using System.ComponentModel;
using System.Globalization;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.IO;

namespace TorlaVo.Specification;

public sealed class SpecificationComponentPositionEditor : SpecificationViewForm
{
    /// <summary>
    /// The selected row drives both the artwork panel and which marker and outline are drawn as
    /// selected.
    /// </summary>
    private SpecificationComponentPositionRow? _selected;
    private string _rationale;
    private bool _reviewed;
    private string? _saveProblem;
    /// <summary>
    /// Canonical JSON of the saved positions, or null when nothing was saved. Problem compares
    /// against it to detect an unchanged request.
    /// </summary>
    private readonly string? _original;
    private SpecificationGroupingOffer? _grouping;
    private IReadOnlyList<SpecificationComponentPositionMarker> _markers = [];
    private IReadOnlyList<SpecificationComponentPositionOutline> _outlines = [];
    private IReadOnlyList<string> _placementFindings = [];
    /// <summary>
    /// Footprint cache keyed by reference. A null entry records a footprint that failed to parse,
    /// so it is not read again.
    /// </summary>
    private readonly Dictionary<string, Core.Model.Footprint?> _footprints = new();

    public SpecificationComponentPositionEditor(SpecificationSnapshot snapshot, bool canEdit = true)
    {
        // The board outline is required because every diagram projection and placement check
        // depends on it.
        CanEdit = canEdit; Snapshot = snapshot; Review = SpecificationComponentPositionReview.Inspect(snapshot);
        Board = SpecificationBoardSetup.Read(snapshot) ?? throw new ArgumentException("Record the board outline before positioning components.");
        Sketch = SpecificationBoardSketch.Create(Board.Outline);
        // Rows are sorted ordinally by reference. Each row takes the saved position whose PartId
        // matches, and SingleOrDefault throws if two saved positions share a part.
        Rows = [.. SpecificationPartDefinitions.Read(snapshot).OrderBy(static part => part.Identity.Reference, StringComparer.Ordinal).Select(part => new SpecificationComponentPositionRow(
            part, Review.Saved?.Positions.SingleOrDefault(position => position.PartId == part.Identity.PartId)))];
        // Any change reported by a row resets the review and redraws, exactly as a rationale edit
        // does.
        foreach (SpecificationComponentPositionRow row in Rows) row.PropertyChanged += (_, _) => UpdateState();
        _selected = Rows.Count == 0 ? null : Rows[0]; _rationale = Review.Saved?.Rationale ?? ""; _original = Review.Saved is null ? null : Core.Design.Serialization.CanonicalDesignJson.Serialize(Review.Saved); RefreshArtwork(); RefreshMarkers();
    }

    public SpecificationSnapshot Snapshot { get; }
    public SpecificationComponentPositionReview Review { get; }
    public SpecificationBoardSetup Board { get; }
    public SpecificationBoardSketch Sketch { get; }
    public bool CanEdit { get; }
    public SpecificationComponentArtwork? Artwork { get; private set; }
    public IReadOnlyList<SpecificationComponentPositionRow> Rows { get; }
    public SpecificationComponentPositionRow? Selected
    {
        get => _selected;
        // Null, the current row, and rows from outside this editor are ignored, so the selection
        // always points into Rows.
        set { if (value is not null && !ReferenceEquals(value, _selected) && Rows.Contains(value)) { Set(ref _selected, value); RefreshArtwork(); RefreshMarkers(); } }
    }
    public string Rationale { get => _rationale; set { if (_rationale != value) { Set(ref _rationale, value); UpdateState(); } } }
    /// <summary>
    /// The setter always assigns; CanSave is re-raised because it depends on this flag.
    /// </summary>
    public bool Reviewed { get => _reviewed; set { Set(ref _reviewed, value); Changed(nameof(CanSave)); } }
    public bool CanSave => CanEdit && Reviewed && Problem is null;
    public int FixedCount => Rows.Count(row => row.IsFixed);
    public string Summary => $"{FixedCount} fixed positions · {Rows.Count - FixedCount} components available for automatic placement";
    public IReadOnlyList<SpecificationComponentPositionMarker> Markers => _markers;
    public IReadOnlyList<SpecificationComponentPositionOutline> Outlines => _outlines;
    public IReadOnlyList<string> PlacementFindings => _placementFindings;

    private void RefreshMarkers()
    {
        // Only fixed rows whose coordinates parse get a marker; TryCoordinates runs a second time
        // to read the values.
        _markers = [.. Rows.Where(row => row.IsFixed && row.TryCoordinates(out _, out _, out _))
            .Select(row => { row.TryCoordinates(out decimal x, out decimal y, out decimal rotation); (double U, double V) projected = Project(x, y);
                return new SpecificationComponentPositionMarker(row, projected.U, projected.V, (double)rotation, ReferenceEquals(row, Selected)); })];
        // Outlines are redrawn with the markers, so the placement findings stay in step with every
        // edit.
        Changed(nameof(Markers)); RefreshOutlines();
    }

    private void RefreshOutlines()
    {
        List<SpecificationComponentPositionOutline> drawn = []; List<SpecificationPlacedBody> bodies = [];
        foreach (SpecificationComponentPositionRow row in Rows)
        {
            // A row is skipped if it is unfixed, if its coordinates do not parse, if its footprint
            // cannot be read, or if the placed outline is empty. Such a row is left out of the
            // findings too.
            if (!row.IsFixed || !row.TryCoordinates(out decimal x, out decimal y, out decimal rotation)) continue;
            Core.Model.Footprint? footprint = CachedFootprint(row); if (footprint is null) continue;
            IReadOnlyList<SpecificationBoardPoint> outline = SpecificationPlacedFootprint.Outline(footprint, x, y, rotation, row.Side); if (outline.Count == 0) continue;
            bodies.Add(new SpecificationPlacedBody(row.Reference, outline));
            // Outline corners become a space-separated "u,v" list in diagram coordinates.
            string points = string.Join(" ", outline.Select(corner => { var p = Project(corner.X, corner.Y); return Format((decimal)p.U) + "," + Format((decimal)p.V); }));
            drawn.Add(new SpecificationComponentPositionOutline(row.Reference, points, ReferenceEquals(row, Selected), row.Side));
        }
        _outlines = drawn; _placementFindings = SpecificationPlacedFootprint.Findings(Board.Outline, bodies);
        Changed(nameof(Outlines)); Changed(nameof(PlacementFindings));
    }

    private Core.Model.Footprint? CachedFootprint(SpecificationComponentPositionRow row)
    {
        if (_footprints.TryGetValue(row.Reference, out Core.Model.Footprint? parsed)) return parsed;
        // Only these three parse failures are swallowed and cached as null.
        Core.Model.Footprint? loaded = null; try { loaded = ReadFootprint(row); } catch (Exception exception) when (exception is InvalidDataException or KeyNotFoundException or FormatException) { }
        _footprints[row.Reference] = loaded; return loaded;
    }

    public string? Problem
    {
        get
        {
            if (_saveProblem is not null) return _saveProblem;
            // Validation failures come back as messages rather than exceptions. A request
            // identical to the saved one counts as a problem, so saving needs a real change.
            try { SpecificationComponentPositions request = Request(); request.ValidateEdit(Snapshot); return Core.Design.Serialization.CanonicalDesignJson.Serialize(request) == _original ? "Component positions have not changed." : null; }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException) { return exception.Message; }
        }
    }

    public SpecificationComponentPositions Build()
    { if (!CanSave) throw new InvalidOperationException("Review the component positions before saving. " + Problem); return Request(); }

    /// <summary>
    /// A save failure reported from outside stays in Problem until the next edit, and the person
    /// has to review again.
    /// </summary>
    public void ReportProblem(string message) { _saveProblem = message; Reviewed = false; Changed(nameof(Problem)); }

    public void PositionSelected(double diagramX, double diagramY)
    {
        // Clicks outside the 400 by 280 diagram, or with non-finite values, are ignored. Transform
        // keeps the board inside this area.
        if (!CanEdit || Selected is null || !double.IsFinite(diagramX) || !double.IsFinite(diagramY) || diagramX < 0 || diagramX > 400 || diagramY < 0 || diagramY > 280) return;
        (decimal minimumX, decimal minimumY, double scale, double offsetX, double offsetY) = Transform();
        // This inverts Project. For a board spanning 100 by 50 starting at the origin, scale is
        // 3.28 and the offsets are 36 and 58, so a click at (200,140) becomes (50,25). The result
        // is rounded to 3 decimals.
        decimal x = decimal.Round((decimal)((diagramX - offsetX) / scale) + minimumX, 3); decimal y = decimal.Round((decimal)((diagramY - offsetY) / scale) + minimumY, 3);
        Selected.X = Format(x); Selected.Y = Format(y); Selected.IsFixed = true;
    }

    public IReadOnlyList<SpecificationConnectorOption> OfferSelectedEdges(decimal insetMm)
    {
        if (Selected is null) return [];
        // Read failures give an empty list, so the edge choice simply shows nothing.
        try { return SpecificationConnectorPlacement.Offer(Board.Outline, ReadFootprint(Selected), insetMm); }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or KeyNotFoundException) { return []; }
    }

    private Core.Model.Footprint ReadFootprint(SpecificationComponentPositionRow row)
    { Core.Model.Footprint footprint = KicadModParser.Parse(new System.Text.UTF8Encoding(false, true).GetString(Snapshot.ExportFiles()[row.Definition.FootprintArtifact.RelativePath])); footprint.LibraryId = row.Definition.Identity.Footprint; return footprint; }

    public string? DeriveSelectedFromEdge(SpecificationBoardEdge edge, decimal insetMm)
    {
        // Returns null on success, otherwise a message to show.
        if (!CanEdit) return "This review is read-only."; if (Selected is null) return "Choose a component first.";
        try
        {
            SpecificationConnectorAnchor anchor = SpecificationConnectorPlacement.Derive(Board.Outline, ReadFootprint(Selected), edge, insetMm);
            // An edge-derived position is always put on the top side.
            Selected.X = Format(anchor.X); Selected.Y = Format(anchor.Y); Selected.Rotation = Format(anchor.Rotation); Selected.Side = "top"; Selected.IsFixed = true;
            // A purpose the person already wrote is kept; only an empty one takes the anchor's
            // explanation.
            if (Selected.Purpose.Length == 0) Selected.Purpose = anchor.Explanation; RefreshMarkers(); return null;
        } catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or InvalidDataException) { return exception.Message; }
    }

    /// <summary>
    /// Single throws unless the artwork has exactly one drawing keyed "footprint".
    /// </summary>
    private void RefreshArtwork() { Artwork = Selected is null ? null : SpecificationComponentArtwork.Read(Snapshot, Selected.Definition); if (Artwork is not null) Artwork.SelectedDrawing = Artwork.Drawings.Single(drawing => drawing.Key == "footprint"); Changed(nameof(Artwork)); }
    /// <summary>
    /// Only fixed rows are sent. Unfixed ones are left for automatic placement. The outline comes
    /// from the snapshot's board setup.
    /// </summary>
    private SpecificationComponentPositions Request() => new("torlavo.specification.component-positions", "v1",
        Snapshot.Root.PhysicalDesignPlan.BoardSetup.Outline, [.. Rows.Where(row => row.IsFixed).Select(row => row.Build())], Rationale);

    private void UpdateState() { _saveProblem = null; Reviewed = false; Changed(nameof(Problem)); Changed(nameof(CanSave)); Changed(nameof(FixedCount)); Changed(nameof(Summary)); RefreshMarkers(); }
    private (double U, double V) Project(decimal x, decimal y) { (decimal minimumX, decimal minimumY, double scale, double offsetX, double offsetY) = Transform(); return ((double)(x - minimumX) * scale + offsetX, (double)(y - minimumY) * scale + offsetY); }
    private (decimal MinimumX, decimal MinimumY, double Scale, double OffsetX, double OffsetY) Transform()
    {
        (decimal minimumX, decimal minimumY, decimal width, decimal height) = SpecificationOutlineGeometry.Bounds(Board.Outline);
        // The board is fitted into 328 by 208 at its aspect ratio and centred, which leaves at
        // least 36 units of margin on each side of the 400 by 280 diagram.
        double scale = Math.Min(328 / (double)width, 208 / (double)height); return (minimumX, minimumY, scale, (400 - ((double)width * scale)) / 2, (280 - ((double)height * scale)) / 2);
    }
    /// <summary>
    /// Writes up to six decimals with trailing zeros dropped and no culture-specific separator, so
    /// 12.500 becomes "12.5".
    /// </summary>
    internal static string Format(decimal value) => value.ToString("0.######", CultureInfo.InvariantCulture);
    public string GroupingSummary => _grouping?.Summary ?? "";
    public IReadOnlyList<SpecificationGroupingRefusal> GroupingRefusals => _grouping?.Refusals ?? [];
    public bool HasGrouping => _grouping is not null;
    /// <summary>
    /// There must be at least one placement to apply; an offer made only of refusals cannot be
    /// applied.
    /// </summary>
    public bool CanApplyGrouping => CanEdit && _grouping is { Placements.Count: > 0 };

    public void MeasureGrouping(decimal clearanceMm = 0.5m)
    { _grouping = OfferGrouping(clearanceMm); NotifyGrouping(); }

    public int ApplyMeasuredGrouping()
    { if (_grouping is null) return 0; int applied = ApplyGrouping(_grouping); _grouping = null; NotifyGrouping(); return applied; }

    public void DiscardGrouping() { _grouping = null; NotifyGrouping(); }

    private void NotifyGrouping()
    { Changed(nameof(GroupingSummary)); Changed(nameof(GroupingRefusals)); Changed(nameof(HasGrouping)); Changed(nameof(CanApplyGrouping)); }

    public SpecificationGroupingOffer OfferGrouping(decimal clearanceMm = 0.5m)
    {
        Dictionary<string, IReadOnlyCollection<string>> nets = NetsByReference();
        List<SpecificationGroupingAnchor> anchors = []; List<SpecificationGroupingPart> movable = []; List<SpecificationGroupingRefusal> refusals = [];
        foreach (SpecificationComponentPositionRow row in Rows)
        {
            IReadOnlyCollection<string> rowNets = nets.GetValueOrDefault(row.Reference) ?? Array.Empty<string>();
            Core.Model.Footprint? footprint = CachedFootprint(row);
            // Fixed rows with readable coordinates and a footprint become anchors carrying their
            // placed body. Other fixed rows are skipped and are neither moved nor refused.
            if (row.IsFixed && row.TryCoordinates(out decimal x, out decimal y, out decimal rotation) && footprint is not null)
            {
                IReadOnlyList<SpecificationBoardPoint> body = SpecificationPlacedFootprint.Outline(footprint, x, y, rotation, row.Side);
                anchors.Add(new SpecificationGroupingAnchor(row.Reference, x, y, body, rowNets));
                continue;
            }
            if (row.IsFixed) continue;
            if (footprint is null) { refusals.Add(new SpecificationGroupingRefusal(row.Reference, "Its footprint could not be read, so the room it needs is unknown.")); continue; }
            // The room a part needs is the bounding box of its outline placed at the origin
            // without rotation.
            IReadOnlyList<SpecificationBoardPoint> room = SpecificationPlacedFootprint.Outline(footprint, 0, 0, 0, row.Side);
            if (room.Count == 0) { refusals.Add(new SpecificationGroupingRefusal(row.Reference, "Its footprint has neither a courtyard nor pads to measure.")); continue; }
            movable.Add(new SpecificationGroupingPart(row.Reference, room.Max(static point => point.X) - room.Min(static point => point.X), room.Max(static point => point.Y) - room.Min(static point => point.Y), rowNets));
        }
        SpecificationGroupingOffer offer = SpecificationComponentGrouping.Offer(Board.Outline, anchors, movable, clearanceMm);
        // The offer's refusals are kept. When this method refuses parts itself, both lists are
        // merged and sorted ordinally by reference.
        if (refusals.Count == 0) return offer;
        IReadOnlyList<SpecificationGroupingPlacement> placements = offer.Placements;
        List<SpecificationGroupingRefusal> all = [.. offer.Refusals, .. refusals];
        return new(placements, all.OrderBy(static refusal => refusal.Reference, StringComparer.Ordinal).ToArray());
    }

    public int ApplyGrouping(SpecificationGroupingOffer offer)
    {
        ArgumentNullException.ThrowIfNull(offer);
        // The review can be shown read-only; accepting it must not touch an edit the person cannot
        // save.
        if (!CanEdit) // The review can be shown read-only; accepting it must not touch an edit the person cannot save.
            return 0;
        int applied = 0;
        foreach (SpecificationGroupingPlacement placement in offer.Placements)
        {
            // SingleOrDefault throws if two rows share a reference.
            SpecificationComponentPositionRow? row = Rows.SingleOrDefault(candidate => candidate.Reference == placement.Reference);
            if (row is null) continue; // The offer was measured against rows that might since have changed; never invent one.
            // Coordinates are written with the invariant culture so that row parsing does not
            // depend on the locale.
            row.X = placement.X.ToString(System.Globalization.CultureInfo.InvariantCulture);
            row.Y = placement.Y.ToString(System.Globalization.CultureInfo.InvariantCulture);
            row.IsFixed = true; applied++;
        }
        return applied;
    }

    private Dictionary<string, IReadOnlyCollection<string>> NetsByReference()
    {
        LogicalDesignGraph graph = Snapshot.Root.LogicalDesignGraph;
        // Maps each pin id to its part id as a string; if an id repeats, the first pin wins.
        Dictionary<StableDesignId, string> partOfPin = graph.Pins.GroupBy(pin => pin.Id.Value).ToDictionary(group => group.Key, group => group.First().PartId.Value.ToString());
        Dictionary<string, string> referenceOfPart = Rows.GroupBy(row => row.Definition.Identity.PartId.Value.ToString(), StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.First().Reference, StringComparer.Ordinal);
        Dictionary<string, HashSet<string>> found = new(StringComparer.Ordinal);
        foreach (LogicalNet net in graph.Nets) foreach (StableDesignId endpoint in net.EndpointIds)
        {
            // An endpoint is skipped when it is not a known pin or when its part has no row. A
            // part with no resolved endpoints gets no entry, and OfferGrouping then uses an empty
            // net set.
            if (!partOfPin.TryGetValue(endpoint, out string? part) || !referenceOfPart.TryGetValue(part, out string? reference)) continue;
            if (!found.TryGetValue(reference, out HashSet<string>? names)) found[reference] = names = new(StringComparer.Ordinal);
            // Each reference collects its net names once; the ordinal comparer treats names
            // differing only in case as separate nets.
            names.Add(net.Name);
        }
        return found.ToDictionary(pair => pair.Key, pair => (IReadOnlyCollection<string>)pair.Value, StringComparer.Ordinal);
    }
}
