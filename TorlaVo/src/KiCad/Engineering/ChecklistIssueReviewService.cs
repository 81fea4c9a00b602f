/*
 * Turns one KiCad DRC or ERC finding into review geometry. Each Create overload checks the finding
 * with Applies, indexes saved items by UUID through Unique, and intersects the evidence targets
 * with them in Contributors. The clicked item must be among those contributors. Each contributor
 * then becomes marker paths through BoardPaths or SchematicPaths. Build derives the title,
 * measured label, span role, at most one span, the bounds and a note, using Closest and Project
 * when two contributors are marked.
 */
using System.Text.RegularExpressions;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.KiCad.Core.Checklists;

namespace TorlaVo.KiCad.Engineering;

/// <summary>
/// Builds the review payload of one native KiCad checklist item over the saved design: the
/// reported contributors found exactly once in the saved board or sheet, one marker per contributor
/// (centreline, anchor or outline, never a full contour), the measured span between two
/// contributors, and a focus region around the markers.
/// </summary>
public static class ChecklistIssueReviewService
{
  /// <summary>
  /// Captures a value such as "0.12 mm" from "actual 0.12 mm"; the 50 ms timeout bounds matching on
  /// long descriptions.
  /// </summary>
  static readonly Regex Actual = new("actual (?<value>[0-9]*\\.?[0-9]+ ?mm)", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));

  /// <summary>
  /// Null unless the evidence is a non-excluded KiCad DRC rule finding that targets the clicked
  /// item and the clicked item is one of its saved contributors.
  /// </summary>
  public static ChecklistIssueReview? Create(Board board, CheckEvidence evidence, CrossProbeTarget clicked)
  {
    if (!Applies(evidence, clicked, "KiCad DRC")) return null;
    var items = Unique(BoardItems(board));
    // Board targets are matched by item UUID and by footprint UUID.
    var ids = Contributors(evidence, items.Keys, target => [target.BoardItemUuid, target.FootprintUuid]);
    // The clicked item's own UUID is preferred; its footprint UUID is used when that is missing or
    // unparsable.
    var clickedId = Id(clicked.BoardItemUuid) is var item && item != Guid.Empty ? item : Id(clicked.FootprintUuid);
    if (!ids.Contains(clickedId)) return null;
    // One contributor can yield several paths, such as a via's copper marker and its drill.
    var paths = ids.SelectMany(id => BoardPaths(items[id])).ToList();
    // The layer is named only when every contributing track lies on the same one.
    var layers = ids.Select(id => items[id]).Where(value => value is Track or TrackArc).Select(value => ((LayeredBoardItem)value).Layer).Distinct().ToArray();
    // No tracks, or tracks on different layers, leave the layer null.
    LayerId? layer = layers.Length == 1 ? layers[0] : null;
    // A non-empty descriptor name from the board is preferred over the standard name from
    // LayerNameMap; the name is empty without a layer.
    var layerName = layer is { } named ? board.LayerDescriptors.TryGetValue(named, out var descriptor) && descriptor.Name.Length > 0 ? descriptor.Name : LayerNameMap.GetLayerName(named) : "";
    return Build(DesignKind.Board, evidence, clickedId, ids, layer, layerName, "", paths);
  }

  /// <summary>
  /// Null unless the evidence is a non-excluded KiCad ERC rule finding that targets the clicked
  /// item and the clicked item is one of its contributors on the displayed sheet.
  /// </summary>
  public static ChecklistIssueReview? Create(Schematic schematic, CheckEvidence evidence, CrossProbeTarget clicked, string sheetKey)
  {
    if (!Applies(evidence, clicked, "KiCad ERC")) return null;
    var items = Unique(SchematicItems(schematic));
    var ids = Contributors(evidence, items.Keys, target => [target.SymbolUuid, target.BoardItemUuid]);
    var clickedId = Id(clicked.SymbolUuid) is var item && item != Guid.Empty ? item : Id(clicked.BoardItemUuid);
    if (!ids.Contains(clickedId)) return null;
    // Schematic geometry supplies the world positions of symbol pins.
    var geometry = SchematicGeometry.Build(schematic);
    // All targets are passed so a symbol can find the pin numbers reported for it.
    var paths = ids.SelectMany(id => SchematicPaths(items[id], geometry, evidence.Targets)).ToList();
    return Build(DesignKind.Schematic, evidence, clickedId, ids, null, "", sheetKey, paths);
  }

  /// <summary>
  /// The source must match, the finding must not be excluded, it must have a rule id, and the
  /// clicked target must be one of its targets.
  /// </summary>
  static bool Applies(CheckEvidence evidence, CrossProbeTarget clicked, string source) =>
    evidence.Source == source && !evidence.Excluded && !string.IsNullOrEmpty(evidence.RuleId) && evidence.Targets.Contains(clicked);

  /// <summary>
  /// Guid.Empty stands for a missing or unparsable UUID.
  /// </summary>
  static Guid Id(string? value) => Guid.TryParse(value, out var id) ? id : Guid.Empty;

  /// <summary>A UUID shared by several saved items is ambiguous and is left out.</summary>
  static Dictionary<Guid, T> Unique<T>(IEnumerable<(Guid Id, T Item)> items) =>
    items.GroupBy(value => value.Id).Where(group => group.Count() == 1).ToDictionary(group => group.Key, group => group.Single().Item);

  /// <summary>
  /// Ids keep their first-appearance order in the targets, appear once, and are restricted to saved
  /// UUIDs.
  /// </summary>
  static Guid[] Contributors(CheckEvidence evidence, IEnumerable<Guid> saved, Func<CrossProbeTarget, string?[]> uuids)
  {
    var known = saved.ToHashSet();
    return evidence.Targets.SelectMany(uuids).Select(Id).Where(known.Contains).Distinct().ToArray();
  }

  /// <summary>
  /// Footprints are yielded both as board items and through their child items, so a UUID shared
  /// between any of these is dropped by Unique.
  /// </summary>
  static IEnumerable<(Guid, BoardItem)> BoardItems(Board board)
  {
    foreach (IEnumerable<BoardItem> collection in new IEnumerable<BoardItem>[] { board.Tracks, board.Arcs, board.Vias, board.Zones, board.Shapes, board.Texts, board.TextBoxes, board.Dimensions, board.Images, board.Barcodes, board.Tables, board.Points, board.Targets, board.Generators, board.Groups, board.Footprints })
      foreach (var item in collection) yield return (item.Id, item);
    foreach (var footprint in board.Footprints)
      foreach (var item in footprint.Pads.Concat<BoardItem>(footprint.Zones).Concat(footprint.Graphics).Concat(footprint.PropertyTexts))
        yield return (item.Id, item);
  }

  static IEnumerable<(Guid, SchematicItem)> SchematicItems(Schematic schematic) =>
    schematic.Symbols.Concat<SchematicItem>(schematic.Wires).Concat(schematic.Buses).Concat(schematic.BusEntries).Concat(schematic.Junctions)
      .Concat(schematic.NoConnects).Concat(schematic.Labels).Concat(schematic.GlobalLabels).Concat(schematic.HierarchicalLabels)
      .Concat(schematic.DirectiveLabels).Concat(schematic.Sheets).Select(item => (item.Id, item));

  static IEnumerable<ChecklistIssuePath> BoardPaths(BoardItem item)
  {
    switch (item)
    {
      case Track track:
        yield return new(track.Id, [track.Start, track.End], false, track.Width, ChecklistIssueGeometryRole.Item);
        break;
      case TrackArc arc:
        yield return new(arc.Id, [arc.Start, arc.Mid, arc.End], false, arc.Width, ChecklistIssueGeometryRole.Item);
        break;
      case Via via:
        // The via marker is as wide as its primary copper shape's X size, or 0 without copper
        // properties.
        yield return new(via.Id, [via.Position], false, via.Padstack.GetPrimaryCopperProps()?.Shape.Size.X ?? 0, ChecklistIssueGeometryRole.Item);
        // A drill marker is added only for a positive drill size; Build leaves Drill markers out
        // of span measurement.
        if (via.Padstack.Drill.Size.X > 0) yield return new(via.Id, [via.Position], false, via.Padstack.Drill.Size.X, ChecklistIssueGeometryRole.Drill);
        break;
      case Pad pad:
        var size = pad.Padstack.GetPrimaryCopperProps()?.Shape.Size ?? Vector2L.Zero;
        // The narrower pad side is the marker width, so the marker stays inside the pad.
        yield return new(pad.Id, [pad.AbsolutePosition], false, Math.Min(size.X, size.Y), ChecklistIssueGeometryRole.Pin);
        if (pad.Padstack.Drill.Size.X > 0) yield return new(pad.Id, [pad.AbsolutePosition], false, pad.Padstack.Drill.Size.X, ChecklistIssueGeometryRole.Drill);
        break;
      case Zone zone:
        // Empty outlines are skipped, and each remaining outline becomes a closed zero-width path.
        foreach (var outline in zone.Outlines.Where(outline => outline.Count > 0))
          yield return new(zone.Id, outline.ToArray(), true, 0, ChecklistIssueGeometryRole.Item);
        break;
      case Footprint footprint:
        // A footprint marks only its anchor, as Context, which Build leaves out of span
        // measurement.
        yield return new(footprint.Id, [footprint.Position], false, 0, ChecklistIssueGeometryRole.Context);
        break;
    }
  }

  /// <summary>
  /// A symbol named with a pin number is marked at that pin; otherwise at its anchor.
  /// </summary>
  static IEnumerable<ChecklistIssuePath> SchematicPaths(SchematicItem item, SchematicGeometry geometry, IReadOnlyList<CrossProbeTarget> targets)
  {
    switch (item)
    {
      case SchSymbol symbol:
        // Collects the pin numbers reported for this particular symbol.
        var numbers = targets.Where(target => Id(target.SymbolUuid) == symbol.Id && !string.IsNullOrEmpty(target.PinNumber)).Select(target => target.PinNumber).ToHashSet();
        var pins = geometry.Pins(symbol).Where(pin => numbers.Contains(pin.PinNumber)).ToArray();
        // When reported pins are found, the anchor becomes Context so any span is measured from
        // the pins.
        yield return new(symbol.Id, [symbol.Position], false, 0, pins.Length > 0 ? ChecklistIssueGeometryRole.Context : ChecklistIssueGeometryRole.Item);
        foreach (QualityPin pin in pins) yield return new(symbol.Id, [pin.World], false, 0, ChecklistIssueGeometryRole.Pin);
        break;
      case SchWire wire:
        yield return new(wire.Id, [wire.Start, wire.End], false, wire.StrokeWidth, ChecklistIssueGeometryRole.Item);
        break;
      case SchBus bus:
        yield return new(bus.Id, [bus.Start, bus.End], false, 0, ChecklistIssueGeometryRole.Item);
        break;
      case SchBusEntry entry:
        yield return new(entry.Id, [entry.Position, entry.Position + entry.Size], false, 0, ChecklistIssueGeometryRole.Item);
        break;
      case SchJunction junction:
        yield return new(junction.Id, [junction.Position], false, 0, ChecklistIssueGeometryRole.Item);
        break;
      case SchNoConnect noConnect:
        yield return new(noConnect.Id, [noConnect.Position], false, 0, ChecklistIssueGeometryRole.Item);
        break;
      case SchLabelBase label:
        yield return new(label.Id, [label.Position], false, 0, ChecklistIssueGeometryRole.Item);
        break;
      case SchSheet sheet:
        // The four sheet corners form a closed Context outline.
        yield return new(sheet.Id, [sheet.Position, sheet.Position + new Vector2L(sheet.Size.X, 0), sheet.Position + sheet.Size, sheet.Position + new Vector2L(0, sheet.Size.Y)], true, 0, ChecklistIssueGeometryRole.Context);
        break;
    }
  }

  static ChecklistIssueReview Build(DesignKind kind, CheckEvidence evidence, Guid clickedId, Guid[] ids, LayerId? layer, string layerName, string sheetPath, List<ChecklistIssuePath> paths)
  {
    // Applies guarantees a non-empty rule id, so title[0] exists; for example "track_width"
    // becomes "Track width".
    var title = evidence.RuleId.Replace('_', ' ');
    title = char.ToUpperInvariant(title[0]) + title[1..];
    var spans = new List<ChecklistIssueSpan>();
    var rule = evidence.RuleId;
    // Descriptions over 4096 characters skip the regex, and the label falls back to the title.
    var measured = evidence.Description.Length <= 4096 && Actual.Match(evidence.Description) is { Success: true } match ? "actual " + match.Groups["value"].Value : title;
    // The substring tests are ordinal and checked in order, so a rule containing both "hole" and
    // "width" is a Gap; anything unmatched is a Relation.
    var role = rule.Contains("clearance") || rule.Contains("hole") || rule.Contains("overlap") || rule.Contains("short") ? ChecklistIssueSpanRole.Gap
      : rule.Contains("width") || rule.Contains("annular") || rule.Contains("diameter") ? ChecklistIssueSpanRole.Width : ChecklistIssueSpanRole.Relation;
    // Two contributors: the shortest span between their markers. One track under a width rule:
    // the span across it at its middle.
    var marked = paths.Where(path => path.Role != ChecklistIssueGeometryRole.Drill && path.Role != ChecklistIssueGeometryRole.Context).GroupBy(path => path.ItemId).ToArray();
    // A span is drawn only when exactly two contributors have measurable markers.
    if (marked.Length == 2)
    {
      var (start, end, startWidth, endWidth) = Closest(marked[0].ToArray(), marked[1].ToArray());
      // A gap is measured between the items' edges, so it is trimmed by half of each marker width.
      var length = start.DistanceTo(end);
      // Overlapping markers keep the centre-to-centre span. For example, widths 200 and 300 at
      // distance 1000 move the ends 100 and 150 inward, giving a 750 span.
      if (role == ChecklistIssueSpanRole.Gap && length > (startWidth + endWidth) / 2.0)
      {
        // Moves from by half the width along the unit direction toward to.
        Vector2L Toward(Vector2L from, Vector2L to, long width) =>
          from + new Vector2L((long)Math.Round((to.X - from.X) * width / 2.0 / length), (long)Math.Round((to.Y - from.Y) * width / 2.0 / length));
        (start, end) = (Toward(start, end, startWidth), Toward(end, start, endWidth));
      }
      spans.Add(new(start, end, measured, role));
    }
    else if (marked.Length == 1 && role == ChecklistIssueSpanRole.Width && marked[0].First() is { Points.Count: 2, Width: > 0 } line)
    {
      Vector2L a = line.Points[0], b = line.Points[1];
      var length = a.DistanceTo(b);
      // A zero-length track has no direction and gets no span.
      if (length > 0)
      {
        var middle = new Vector2L((a.X + b.X) / 2, (a.Y + b.Y) / 2);
        // The normal has half the width as its length. For a track from (0,0) to (1000,0) with
        // width 200, the middle is (500,0) and the normal is (0,100), giving a span from
        // (500,-100) to (500,100).
        var normal = new Vector2L((long)Math.Round(-(b.Y - a.Y) * line.Width / 2 / length), (long)Math.Round((b.X - a.X) * line.Width / 2 / length));
        spans.Add(new(middle - normal, middle + normal, measured, role));
      }
    }
    // Bounds stay null when there are no points; each point is inflated by half its marker width.
    Box2L? bounds = null;
    foreach (var path in paths)
      foreach (var point in path.Points)
      {
        var box = new Box2L(point, Vector2L.Zero).Inflate(path.Width / 2);
        bounds = bounds is { } current ? current.Union(box) : box;
      }
    var note = "Markers show the saved items' centrelines, anchors and outlines, not their complete copper, mask or pad contours.";
    if (evidence.OmittedItemCount > 0) note += $" The native report omitted {evidence.OmittedItemCount} further item(s).";
    // More reported item descriptions than matched contributors means some reported items were not
    // found exactly once in the saved design.
    if (evidence.ItemDescriptions.Count > ids.Length) note += " Some reported items are not in this saved design.";
    return new ChecklistIssueReview(kind, rule, title, evidence.Description, clickedId, ids, layer, layerName, sheetPath, paths, spans, bounds, note);
  }

  /// <summary>
  /// The closest pair of points between two groups of markers, each point taken against the other
  /// group's segments (or lone points), with the widths of the two markers they lie on.
  /// </summary>
  static (Vector2L, Vector2L, long, long) Closest(ChecklistIssuePath[] first, ChecklistIssuePath[] second)
  {
    (Vector2L, Vector2L, long, long) best = (first[0].Points[0], second[0].Points[0], first[0].Width, second[0].Width);
    var distance = double.MaxValue;
    // Each group's points are tested against the other group's segments; swap keeps the result
    // ordered as first-group point, then second-group point.
    foreach (var (from, to, swap) in new[] { (first, second, false), (second, first, true) })
      foreach (var (point, width) in from.SelectMany(path => path.Points.Select(point => (point, path.Width))))
        foreach (var path in to)
          for (int index = 0; index < path.Points.Count; index++)
          {
            var a = path.Points[index];
            // A closed path with more than two points wraps its last point to the first. The last
            // point of an open path forms a degenerate segment, so lone points are still measured.
            var b = index + 1 < path.Points.Count ? path.Points[index + 1] : path.Closed && path.Points.Count > 2 ? path.Points[0] : a;
            var nearest = Project(point, a, b);
            var length = point.DistanceTo(nearest);
            // Strict comparison keeps the earliest pair on ties.
            if (length < distance) { distance = length; best = swap ? (nearest, point, path.Width, width) : (point, nearest, width, path.Width); }
          }
    return best;
  }

  static Vector2L Project(Vector2L point, Vector2L a, Vector2L b)
  {
    double dx = b.X - a.X, dy = b.Y - a.Y, squared = dx * dx + dy * dy;
    if (squared == 0) return a;
    // The projection parameter is clamped to the segment. For example, (5,5) onto (0,0)-(10,0)
    // gives (5,0), while (-3,2) clamps to (0,0).
    var t = Math.Clamp(((point.X - a.X) * dx + (point.Y - a.Y) * dy) / squared, 0, 1);
    return new Vector2L(a.X + (long)Math.Round(t * dx), a.Y + (long)Math.Round(t * dy));
  }
}
