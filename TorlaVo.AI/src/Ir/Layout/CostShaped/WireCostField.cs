using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout.CostShaped;

/// <summary>
/// THE geometry arbiter of the shaped router: a grid laid over the whole scene whose
/// score of a net is the paradigm's one probe, <b>E(net, c)</b> — the cost of any
/// elementary move of that net's wire. The search, corridor generation and the
/// behaviour layer all read THIS: none keeps its own image of what is blocked, so the
/// hard keep-outs (foreign label text, foreign symbol geometry, foreign committed wires)
/// AND the soft field live where every consumer sees them at once.
///
/// <para>Bounded, primitive-only: committed wire paths, label-text boxes, symbol
/// bodies, pin stubs and anchor points — no schematic ASTs are traversed. A net's OWN
/// pins and labels read as free for it.</para>
/// </summary>
public sealed class WireCostField
{
    public const string ForeignNet = "<foreign>";
    public const string FixedNet = "<fixed>";
    private readonly WireCostTerms _terms;
    private readonly string? _owner;
    private readonly List<Box2L> _bodies = [];
    /// <summary>Each symbol's refdes/value GLYPH region from its text offsets — present
    /// for EVERY symbol, movable or not (a locked resistor's refdes sits beside its
    /// chip and a fresh wire must not open through it).</summary>
    private readonly List<Box2L> _symbolText = [];
    /// <summary>Fixed label text RUNS — foreign to every net.</summary>
    private readonly List<Box2L> _glyphs = [];
    private readonly List<(Box2L Box, string Net)> _movingGlyphs = [];
    private readonly Dictionary<GridCell, string> _movingAnchors = [];
    private readonly Dictionary<GridCell, string> _pins = [];
    private readonly HashSet<GridCell> _points = [];
    private readonly Dictionary<GridCell, List<(string Net, bool Horizontal, bool Endpoint)>> _wires = [];
    private readonly List<ReservedCorridor> _corridors;
    private readonly Box2L? _allowed;
    private const string MixedAnchor = "\0mixed";

    private WireCostField(WireCostTerms terms, string? owner,
        IReadOnlyList<ReservedCorridor> corridors, Box2L bounds, Box2L? allowed)
    {
        _terms = terms; _owner = owner; _corridors = [.. corridors];
        Bounds = bounds; _allowed = allowed;
    }

    /// <summary>The grid's bounds — scene extent plus margin, grown to contain every
    /// <see cref="Commit"/>ted path (strays, like power legs, extend it). It only
    /// grows, so a consumer read mid-scan sees a consistent field.</summary>
    public Box2L Bounds { get; private set; }

    /// <summary>
    /// Builds the field of a scene from its already-placed plan and its reserved corridor
    /// set. <paramref name="owner"/> identifies this scene's own corridors.
    /// <paramref name="allowed"/> confines the field to a sub-box of the scene (bounded
    /// interchange local search: outside reads FOREIGN).
    /// </summary>
    public static WireCostField Build(
        SchematicLayoutPlan plan, IPinGeometry geom,
        IReadOnlyList<ReservedCorridor> corridors, WireCostTerms terms,
        string? owner = null, Box2L? allowed = null, bool ownLabelsMove = false)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(geom);
        ArgumentNullException.ThrowIfNull(corridors);
        ArgumentNullException.ThrowIfNull(terms);
        // The bounds contain every symbol, label run, corridor, wire end and power
        // point of the scene, plus a margin.
        var extras = new List<Box2L>();
        var points = new List<Vector2L>();
        foreach (var s in plan.Symbols) extras.Add(geom.SymbolBox(s.Part, s.Position, s.Orientation, s.Mirror));
        foreach (var l in plan.Labels) extras.Add(LabelGlyphBox(l));
        extras.AddRange(corridors.Select(c => c.Bounds));
        points.AddRange(plan.Wires.SelectMany(w => new[] { w.Start, w.End }));
        points.AddRange(plan.PowerSymbols.Select(p => p.At));
        // 101 600 is the same margin that Commit strips and re-adds. The two must match, or Bounds
        // will drift with each commit.
        var field = new WireCostField(terms, owner, corridors, Extent(extras, points, 101_600L), allowed);
        foreach (var s in plan.Symbols)
        {
            var box = geom.SymbolBox(s.Part, s.Position, s.Orientation, s.Mirror);
            field._bodies.Add(box);
            field._symbolText.Add(TextGlyphBox(s.Part.RefDes, s.Position + s.Text.ReferenceOffset));
            if (!s.HideValue && !string.IsNullOrEmpty(s.Part.Value))
                field._symbolText.Add(TextGlyphBox(s.Part.Value, s.Position + s.Text.ValueOffset));
            // Every pin of the SYMBOL, net or not (a 3-pin module's third pin is in
            // PinSpec but in no net — and the parent stub-extension then runs a real
            // wire straight across it): assigned points read THEIR OWN net (their
            // per-pin wires land on exactly this point — "my pin" must mean my
            // terminal), the rest read FOREIGN until the generation loop claims each.
            var known = new HashSet<Vector2L>();
            foreach (var (pin, net) in s.Part.PinNets)
            {
                var at = geom.PinPosition(s.Part, pin, s.Position, s.Orientation, s.Mirror);
                known.Add(at);
                // Assigned pins overwrite, while unassigned pins use TryAdd below. Where an
                // assigned pin and an unassigned one share a cell, the net wins whatever the
                // order.
                field._pins[GridCell.Of(at)] = net;
            }
            foreach (var at in geom.AllPinPositions(s.Part, s.Position, s.Orientation, s.Mirror))
                if (!known.Contains(at)) field._pins.TryAdd(GridCell.Of(at), ForeignNet);
        }
        foreach (var l in plan.Labels)
            if (!ownLabelsMove)
            {
                // A label no search member may move (pinned orphans): foreign text,
                // exactly as before float-label search existed.
                field._glyphs.Add(LabelGlyphBox(l));
                field._points.Add(GridCell.Of(l.Position));
            }
            else
            {
                // A MOVING member's own label: a DIFFERENT net's wire through its text
                // run still pays, while the label's OWN net's wires may pass through
                // its run and anchor. An anchor shared by several nets reads as mixed.
                field._movingGlyphs.Add((LabelGlyphBox(l), l.Net));
                var cell = GridCell.Of(l.Position);
                // The first label claims the cell. A later label of a different net turns it into
                // MixedAnchor, which equals no real net name, so the anchor blocks every net in
                // Price.
                if (!field._movingAnchors.TryAdd(cell, l.Net) && field._movingAnchors[cell] != l.Net)
                    field._movingAnchors[cell] = MixedAnchor;
            }
        foreach (var pw in plan.PowerSymbols) field._points.Add(GridCell.Of(pw.At));
        var wireNets = InferWireNets(plan, field._pins);
        for (var i = 0; i < plan.Wires.Count; i++)
        {
            var w = plan.Wires[i];
            // An explicit tag wins, then the inferred net, then FixedNet, which no routed net
            // matches, so such wires block along their axis and cost a crossing across it.
            field.Commit(w.Net ?? (wireNets.TryGetValue(i, out var inferred) ? inferred : FixedNet), w.Start, w.End);
        }
        return field;
    }

    /// <summary>Infers an untagged wire's net: wires touching one another form a run,
    /// and a run whose ends land on the pins of exactly one net adopts that net.</summary>
    private static Dictionary<int, string> InferWireNets(SchematicLayoutPlan plan, Dictionary<GridCell, string> pins)
    {
        int n = plan.Wires.Count;
        var parent = Enumerable.Range(0, n).ToArray();
        // Union-find with path halving: each step points a node at its grandparent, so later Find
        // calls on the same run take fewer hops.
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
        for (var i = 0; i < n; i++)
            for (var j = i + 1; j < n; j++)
            {
                var a = plan.Wires[i];
                var b = plan.Wires[j];
                // Two wires join when an end of either lies on the other, including a T-junction
                // on an interior point. The pass compares every pair, so it costs O(n²) in the
                // wire count.
                if (OnSegment(a.Start, b) || OnSegment(a.End, b) || OnSegment(b.Start, a) || OnSegment(b.End, a))
                    parent[Find(i)] = Find(j);
            }
        var componentNets = new Dictionary<int, HashSet<string>>();
        for (var i = 0; i < n; i++)
            foreach (var p in new[] { plan.Wires[i].Start, plan.Wires[i].End })
                if (pins.TryGetValue(GridCell.Of(p), out var net) && net != ForeignNet)
                {
                    var root = Find(i);
                    if (!componentNets.TryGetValue(root, out var set))
                        componentNets[root] = set = [];
                    set.Add(net);
                }
        var result = new Dictionary<int, string>();
        for (var i = 0; i < n; i++)
            if (plan.Wires[i].Net == null && componentNets.TryGetValue(Find(i), out var set) && set.Count == 1)
                result[i] = set.First();
        return result;
    }

    private static bool OnSegment(Vector2L p, PlannedWire w)
    {
        if (w.Start.X == w.End.X)
            return p.X == w.Start.X
                && p.Y >= Math.Min(w.Start.Y, w.End.Y)
                && p.Y <= Math.Max(w.Start.Y, w.End.Y);
        return w.Start.Y == w.End.Y
            && p.Y == w.Start.Y
            && p.X >= Math.Min(w.Start.X, w.End.X)
            && p.X <= Math.Max(w.Start.X, w.End.X);
    }

    /// <summary>A label's occupied text run (net name), anchored at its point like the
    /// drawing: horizontal from the connection point per orientation, vertical beside
    /// it. The width mirrors the geometry arbiter's own deliberately conservative
    /// stroke-free measure.</summary>
    public static Box2L LabelGlyphBox(PlannedLabel l)
    {
        ArgumentNullException.ThrowIfNull(l);
        const long h = 12_700L;
        // Width is 0.8 of the height per character plus one height of padding, with at least one
        // character. For example, a 5-character net gives 5·12 700·0.8 + 12 700 = 63 500.
        var width = (long)(Math.Max(1, l.Net.Length) * h * 0.8) + h;
        var glyph = h + h / 2;
        var p = l.Position;
        // The run lies ALONG the orientation's own axis (Dispatch.Labels.cs):
        //   0: to the RIGHT of the anchor, baseline at it (vertically centred);
        //  90: ABOVE it — the READER's up axis is world -y (the global rotate90
        //      in SchematicLayout.Build: increasing angle = screen clockwise);
        // 180: to the LEFT; 270: below it.
        var norm = ((int)Math.Round(l.Orientation) % 360 + 360) % 360;
        // The justification offset a shifts the run back along its axis; Centre moves it back by
        // half its width.
        var a = l.JustifyH == TextJustifyH.Center ? -width / 2
            : l.JustifyH == TextJustifyH.Right ? -width : 0L;
        return norm switch
        {
            0 => new Box2L(new(p.X + a, p.Y - glyph), new(width, glyph)),
            180 => new Box2L(new(p.X - a - width, p.Y - glyph), new(width, glyph)),
            90 => new Box2L(new(p.X - glyph, p.Y - a - width), new(glyph, width)),
            _ => new Box2L(new(p.X - glyph, p.Y + a), new(glyph, width)),
        };
    }

    public static Box2L TextGlyphBox(string text, Vector2L centre)
    {
        ArgumentNullException.ThrowIfNull(text);
        const long h = 12_700L;
        var width = (long)(Math.Max(1, text.Length) * h * 0.8) + h;
        var glyph = h + h / 2;
        // Symbol text is centred on its anchor in both axes, unlike labels, which extend from
        // their anchor.
        return new(new(centre.X - width / 2, centre.Y - glyph / 2), new(width, glyph));
    }

    /// <summary>Commits a wire path as a net's own: the bounds grow to contain it, and
    /// every cell ON the path records the net, the path's orientation and whether the
    /// cell is one of its endpoints.</summary>
    public void Commit(string net, Vector2L a, Vector2L b)
    {
        ArgumentNullException.ThrowIfNull(net);
        const long margin = 101_600L;
        // This strips the margin added last time before re-extending, so repeated commits do not
        // stack margins. Bounds stay the union of everything seen plus one 101 600 margin, and
        // they only grow.
        var box = new Box2L(new(Bounds.Position.X + margin, Bounds.Position.Y + margin),
            new(Bounds.Size.X - 2 * margin, Bounds.Size.Y - 2 * margin));
        Bounds = Extent([box], [a, b], margin);
        // A zero-length or vertical wire with equal Y counts as horizontal here.
        var horizontal = a.Y == b.Y;
        // Walk the path cell by cell (paths are straight and non-diagonal): a
        // neighbouring committed wire must know which of a net's cells are
        // endpoints ("attached to mine") and which are interiors ("through a
        // foreign wire: a crossing").
        var ca = GridCell.Of(a);
        var cb = GridCell.Of(b);
        // The step count is the larger axis delta. For a straight path one delta is zero, so the
        // walk visits n+1 cells including both ends. A diagonal input would be walked as a
        // staircase-free diagonal, not along either axis.
        var n = Math.Max(Math.Abs(cb.X - ca.X), Math.Abs(cb.Y - ca.Y));
        var sx = Math.Sign(cb.X - ca.X);
        var sy = Math.Sign(cb.Y - ca.Y);
        for (var i = 0; i <= n; i++)
            (_wires.TryGetValue(new(ca.X + sx * i, ca.Y + sy * i), out var list)
                ? list : _wires[new(ca.X + sx * i, ca.Y + sy * i)] = [])
                .Add((net, horizontal, i == 0 || i == n));
    }

    /// <summary>True iff the cell holds a wire of <paramref name="net"/> that
    /// PASSES THROUGH it rather than ending there — the geometry of a connection:
    /// endpoints meeting at a joint and stubs landing on a pin are not crossings.</summary>
    public bool IsWireInterior(GridCell c, string net) =>
        _wires.TryGetValue(c, out var list) && list.Any(w => w.Net == net && !w.Endpoint);

    /// <summary>True iff any label's or symbol's TEXT box covers the cell — the w5
    /// violation an endpoint may never permit (a stub landing inside foreign glyphs).</summary>
    public bool IsText(GridCell c) =>
        _glyphs.Any(g => g.Contains(c.World)) || _movingGlyphs.Any(g => g.Box.Contains(c.World))
        || _symbolText.Any(g => g.Contains(c.World));
    public bool IsFree(string net, GridCell c, bool horizontal)
    {
        // Label text RUNS and symbol bodies are rigid: a cell is free for a net when
        // a move into it along the wire's own axis may be made, ignoring the grid bounds.
        return Price(net, c, dir: horizontal ? 0 : 1, s_noGoals, bounded: false) >= 0;
    }

    /// <summary>
    /// <b>E(net, c)</b> for entering <paramref name="next"/> along direction
    /// <paramref name="dir"/> (the search's own 0..3 = +x +y -x -y): a cost in cost units
    /// by the terms above, or <b>-1</b> for a move no wire may make — outside the grid,
    /// onto a foreign pin, anchor, symbol body or label text, or along/onto a foreign
    /// committed wire.
    /// </summary>
    public int StepCost(string net, GridCell next, int dir, IReadOnlySet<GridCell> goals)
    {
        ArgumentNullException.ThrowIfNull(net);
        ArgumentNullException.ThrowIfNull(goals);
        return Price(net, next, dir, goals, true);
    }

    private int Price(string net, GridCell next, int dir, IReadOnlySet<GridCell> goals, bool bounded)
    {
        var world = next.World;
        if (bounded && !Bounds.Contains(world)) return -1;
        // Goals bypass the geometry: that is what lets a physically isolated pin be
        // REACHED.
        if (goals.Contains(next)) return _terms.Step;
        if (_allowed is { } box && !box.Contains(world)) return -1;
        if (_pins.TryGetValue(next, out var pinNet) && pinNet != net) return -1;
        // Power points and fixed-label anchors block every net, including the label's own. Only
        // moving-label anchors are free for their own net.
        if (_points.Contains(next) || _movingAnchors.TryGetValue(next, out var anchorNet) && anchorNet != net
            || _bodies.Any(b => b.Contains(world)) || _glyphs.Any(b => b.Contains(world))
            || _movingGlyphs.Any(b => b.Net != net && b.Box.Contains(world))) return -1;
        var horizontal = GridCell.IsHorizontal(dir);
        var cost = _terms.Step;
        if (_wires.TryGetValue(next, out var existing))
            foreach (var (otherNet, otherHorizontal, endpoint) in existing)
            {
                if (otherNet == net) continue; // my own path
                // A foreign wire blocks a move along its own axis, since that would overlap it,
                // and also blocks when the cell is its end. Only a perpendicular pass through its
                // interior is allowed, at a crossing cost for each such wire.
                if (endpoint || otherHorizontal == horizontal) return -1;
                cost += _terms.Crossing; // perpendicular crossing of a foreign wire
            }
        // The soft field: a symbol's own reference/value text pays the crossing; the
        // ring around a symbol body or its text pays the under-field term.
        if (_symbolText.Any(g => g.Contains(world))) cost += _terms.Crossing;
        else if (_bodies.Any(b => Grown(b, 12_700L).Contains(world))
            || _symbolText.Any(g => Grown(g, 12_700L).Contains(world)))
            cost += _terms.UnderField;
        // Label TEXT: the ring around a label's run steers wires away, so corridors
        // and runs open away from balloons.
        if (_terms.NearText > 0)
        {
            if (_glyphs.Any(g => Grown(g, 12_700L).Contains(world))
                || _movingGlyphs.Any(g => g.Net != net && Grown(g.Box, 12_700L).Contains(world)))
                cost += _terms.NearText;
        }
        // A foreign wire running parallel in a neighbouring cell across the move is a hug.
        var side = horizontal ? new GridCell(next.X, next.Y + 1) : new GridCell(next.X + 1, next.Y);
        var otherSide = horizontal ? new GridCell(next.X, next.Y - 1) : new GridCell(next.X - 1, next.Y);
        if (HasForeignParallel(side, net, horizontal) || HasForeignParallel(otherSide, net, horizontal))
            cost += _terms.Hug;
        // Reserved corridors: the owner's own are discounted, everyone else's pay the
        // under-field term.
        foreach (var corridor in _corridors.Where(c => c.Bounds.Contains(world)))
            cost = corridor.Owner == _owner
                ? Math.Max(1, cost - _terms.CorridorDiscount)
                : cost + _terms.UnderField;
        return cost;
    }

    private static Box2L Extent(List<Box2L> boxes, List<Vector2L> points, long margin)
    {
        // With nothing to contain, the result is a box of twice the margin centred on the origin,
        // so the grid is never empty.
        if (boxes.Count == 0 && points.Count == 0)
            return new(new(-margin, -margin), new(2 * margin, 2 * margin));
        long l = long.MaxValue, t = long.MaxValue, r = long.MinValue, b = long.MinValue;
        foreach (var box in boxes)
        {
            l = Math.Min(l, box.Position.X); t = Math.Min(t, box.Position.Y);
            r = Math.Max(r, box.Right); b = Math.Max(b, box.Bottom);
        }
        foreach (var p in points)
        {
            l = Math.Min(l, p.X); t = Math.Min(t, p.Y);
            r = Math.Max(r, p.X); b = Math.Max(b, p.Y);
        }
        return new(new(l - margin, t - margin), new(r - l + 2 * margin, b - t + 2 * margin));
    }

    private static Box2L Grown(Box2L b, long m) => new(new(b.Position.X - m, b.Position.Y - m), new(b.Size.X + 2 * m, b.Size.Y + 2 * m));

    /// <summary>True iff the cell holds a foreign wire running in the given
    /// orientation.</summary>
    private bool HasForeignParallel(GridCell c, string net, bool horizontal) =>
        _wires.TryGetValue(c, out var list) && list.Any(w => w.Net != net && w.Horizontal == horizontal);

    private static readonly HashSet<GridCell> s_noGoals = [];
}
