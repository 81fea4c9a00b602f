/*
 * Places a batch of new parts on an existing sheet occurrence, wires their terminals and ties, and
 * yields a change patch, or null or a refusal when no acceptable layout is found. Run loads
 * library symbols, builds the plan projection and resolved nets, binds new pins to nets, and
 * records how many plan items existed beforehand. It then collects obstacles, places parts one
 * pose at a time, wires pairs of existing parts, adds no-connect markers and renders. Each pose
 * snapshots the counts of the plan lists, obstacles and texts, so a rejected pose is undone by
 * truncating back to those counts. RequireObligations separately checks required placement
 * obligations on the patched sheet.
 */
using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.Ir.Placement;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Change;

public sealed partial class LocalAdditionComposer
{
    /// <summary>
    /// Only ledger obligations whose member is a new part are checked, and the patch is applied
    /// only if at least one of them is required. Any required obligation measured with a status
    /// other than the default value counts as unmet, and all of their ledger lines are joined with
    /// "; " into the refusal.
    /// </summary>
    private static void RequireObligations(ChangeSnapshot snapshot, string path, ChangePatch patch,
        TorlaVo.AI.Ir.Placement.PlacementRelationGraph graph, ChangeBatch batch)
    {
        var added = batch.NewParts.Select(p => p.Reference).ToHashSet(StringComparer.Ordinal);
        var obligations = graph.Ledger.Where(o => added.Contains(o.Edge.Edge.Member)).ToList();
        if (!obligations.Any(o => o.Required))
        {
            return;
        }
        var sheet = ChangePatchApplier.Apply(snapshot, patch).Result.FindOccurrence(path).Sheet;
        var unmet = IntentLocalityMeasure.Measure(sheet, path, obligations)
            .Where(o => o.Obligation.Required && o.Status != default).ToList();
        if (unmet.Count > 0)
        {
            throw new ChangeComposeRefusedException(UnableReason.PlacementIntentNotMet,
                string.Join("; ", unmet.Select(o => o.LedgerLine)));
        }
    }

    private static readonly bool[] TextSides = [ false, true ];

    private sealed partial class Composition
    {
        public bool ClusterPlaced { get; private set; }
        private readonly ChangeSnapshot _snapshot;
        private readonly SheetOccurrence _occurrence;
        private readonly ChangeBatch _batch;
        private readonly ChangeScope _scope;
        private readonly TorlaVo.AI.Ir.Placement.PlacementRelationGraph _graph;
        private readonly SchematicUuidSession _uuids;
        private readonly bool _strictTies;
        private readonly bool _humanRules;
        /// <summary>
        /// New parts keyed by reference; Bind writes pin nets into these instances, so the same
        /// objects feed the projection.
        /// </summary>
        private readonly Dictionary<string, DesignPart> _parts = new(StringComparer.Ordinal);
        private readonly Schematic _sheet;
        /// <summary>
        /// Library symbols by name: the sheet's own definitions are loaded first, so a new part's
        /// definition is used only when its lib id is not already present.
        /// </summary>
        private readonly Dictionary<string, LibSymbol> _loaded = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _powerAliases = new(StringComparer.Ordinal);
        /// <summary>
        /// Boxes a new pose must avoid; _texts holds the subset that are text, checked separately
        /// against wires.
        /// </summary>
        private readonly List<Box2L> _obstacles = [];
        private readonly List<Box2L> _texts = [];
        private readonly Dictionary<string, PlacedSymbol> _placed = new(StringComparer.Ordinal);
        private readonly Dictionary<string, (Box2L Body, Box2L Reach)> _reserved = new(StringComparer.Ordinal);
        private Dictionary<string, (Vector2L At, double Orientation)>? _forced;
        private DocumentPlanProjection? _projection;
        private SchematicGeometry _sheetGeometry = null!;
        /// <summary>
        /// Counts poses across all parts of the composition, so CompositionPoseBudget caps the
        /// whole run, not a single part.
        /// </summary>
        private int _posesTried;
        private List<(string Member, string Pin)> _clusterGrounds = [];
        private List<(string TerminalA, string TerminalB)> _clusterLegs = [];
        private List<AdmittedEdge> _clusterCaps = [];
        private BatchNets? _nets;
        /// <summary>
        /// The _fixed counts record how many plan items came from the existing sheet, before
        /// anything is added.
        /// </summary>
        private int _fixedWires;
        private int _fixedJunctions;
        private int _fixedLabels;
        private int _fixedBoundary;
        private int _fixedPower;
        private int _fixedNoConnects;

        public Composition(ChangeSnapshot snapshot, SheetOccurrence occurrence, ChangeBatch batch, ChangeScope scope,
            TorlaVo.AI.Ir.Placement.PlacementRelationGraph graph, SchematicUuidSession uuids, bool strictTies, bool humanRules = false)
        {
            _uuids = uuids;
            _strictTies = strictTies;
            _humanRules = humanRules;
            _snapshot = snapshot;
            _occurrence = occurrence;
            _batch = batch;
            _scope = scope;
            _graph = graph;
            _sheet = occurrence.Sheet;
        }

        public ChangePatch? Run(CancellationToken cancellationToken)
        {
            foreach (var (name, definition) in _sheet.LibSymbols)
            {
                _loaded[name] = definition;
            }
            var created = new List<(DesignPart Part, LibSymbol Definition)>();
            foreach (var part in _batch.NewParts)
            {
                var design = new DesignPart
                {
                    RefDes = part.Reference,
                    Value = part.Value,
                    SymbolLibId = part.LibIdAsWritten,
                    FootprintLibId = part.Footprint,
                    BlockInstance = part.BlockId ?? part.Reference
                };
                _parts[part.Reference] = design;
                // TryAdd keeps an existing definition under the same lib id, and the next line
                // pairs the part with whichever definition is stored.
                _loaded.TryAdd(part.LibIdAsWritten, part.Definition);
                created.Add((design, _loaded[part.LibIdAsWritten]));
            }

            _projection = DocumentPlanProjection.Build(_snapshot, _occurrence, created);
            _nets = BatchNets.Resolve(_snapshot, _occurrence, _projection.PinNets, _batch);
            // Needs both _nets and _parts, so it must follow the projection and net resolution.
            BindPinNets();
            var plan = _projection.Plan;
            _fixedWires = plan.Wires.Count;
            _fixedJunctions = plan.Junctions.Count;
            _fixedLabels = plan.Labels.Count;
            _fixedBoundary = plan.BoundaryLabels.Count;
            _fixedPower = plan.PowerSymbols.Count;
            _fixedNoConnects = plan.NoConnects.Count;
            CollectObstacles();
            if (_humanRules)
            {
                PlaceCrystalCluster(cancellationToken);
            }
            // Parts go in Depth order, with ties kept in batch order.
            foreach (var part in _batch.NewParts.OrderBy(p => Depth(p.Reference)).ThenBy(p => _batch.NewParts.IndexOf(p)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A part may already be placed by the crystal cluster or as a dependent placed by
                // PlaceDependents during an earlier part's pose.
                if (_placed.ContainsKey(part.Reference))
                {
                    continue;
                }
                if (!PlaceAndWire(part))
                {
                    // A part that no required obligation names, as member or owner, fails quietly
                    // with null; otherwise the refusal lists each obligation's class and key.
                    var over = _graph.Ledger.Where(o => o.Required &&
                        (o.Edge.Edge.Member == part.Reference || o.Edge.Edge.Owner == part.Reference)).ToList();
                    if (over.Count > 0)
                    {
                        throw new ChangeComposeRefusedException(UnableReason.PlacementIntentNotMet,
                            "no slot holds " + string.Join(", ", over.Select(o => o.Edge.Edge.Class + " " + o.Edge.Edge.Key)));
                    }
                    return null;
                }
            }
            if (!WireExistingPairs())
            {
                return null;
            }
            // No-connect markers are added only after all placement and wiring, at the terminals'
            // world positions.
            foreach (var marked in _batch.NoConnects)
            {
                plan.NoConnects.Add(new PlannedNoConnect(TerminalWorld(marked)));
            }
            return Render(cancellationToken);
        }

        // A wire between two parts that already exist: routed, or run as a pair of net
        // labels when no route is found.
        private bool WireExistingPairs()
        {
            // Only connections whose terminal and other end both exist and are not new; pairs
            // touching a new part are wired while placing it.
            foreach (var connection in _batch.Connections.Where(c =>
                {
                    if (!c.Terminal.IsNew)
                    {
                        var other = c.Other;
                        return other is not null && !other.IsNew;
                    }
                    return false;
                }))
            {
                var at = connection.Terminal;
                var other = connection.Other;
                // With no existing net, a synthetic name such as "__pair__/R1.2" stands in, which
                // the fallback below refuses to label.
                var net = _nets!.OfExisting(at.SymbolId!.Value, at.PinNumber) ?? "__pair__/" + at.Reference + "." + at.PinNumber;
                var a = TerminalWorld(at);
                var b = TerminalWorld(other);
                if (!LocalClusterWirer.TryWirePair(_projection!.Plan, _projection.Geometry, net, a, b,
                    LocalClusterWirer.FeedRouteSearch.FewestCrossings, false))
                {
                    // A made-up or generated net name can't be labelled, and on a child
                    // sheet the parent owns the name.
                    if (net.StartsWith("__", StringComparison.Ordinal)
                        || net.StartsWith("Net-(", StringComparison.Ordinal)
                        || _occurrence.Parent is not null)
                    {
                        return false;
                    }
                    // Two labels carrying the same net name, at 0 orientation, left and bottom
                    // justified, one on each terminal, join the pair by name, for example "VCC" at
                    // a and at b.
                    _projection.Plan.Labels.Add(new PlannedLabel(net, a, 0, TextJustifyH.Left, TextJustifyV.Bottom));
                    _projection.Plan.Labels.Add(new PlannedLabel(net, b, 0, TextJustifyH.Left, TextJustifyV.Bottom));
                }
            }
            return true;
        }

        private void BindPinNets()
        {
            // Both ends of every connection are considered, and only new terminals are kept.
            foreach (var terminal in _batch.Connections.SelectMany(c => new[] { c.Terminal, c.Other })
                .OfType<TerminalRef>().Where(t => t.IsNew))
            {
                var net = _nets!.OfNew(terminal.Reference, terminal.PinNumber);
                if (net is not null)
                {
                    Bind(terminal, net);
                }
            }
            foreach (var terminal in _batch.IntendedOpen.Where(t => t.IsNew))
            {
                // An intended-open pin gets OpenTag plus "Ref.Pin", so no two open pins share a
                // tag.
                Bind(terminal, OpenTag + terminal.Reference + "." + terminal.PinNumber);
            }
        }

        private void Bind(TerminalRef terminal, string tag)
        {
            // Terminals of existing parts, or references outside the batch, are ignored.
            if (terminal.IsNew && _parts.TryGetValue(terminal.Reference, out var part))
            {
                part.PinNets[terminal.PinNumber] = tag;
            }
        }

        private void CollectObstacles()
        {
            var plan = _projection!.Plan;
            foreach (var symbol in plan.Symbols)
            {
                _obstacles.Add(_projection.Geometry.SymbolBox(symbol.Part, symbol.Position, symbol.Orientation, symbol.Mirror));
            }
            // Power symbols get a 50800 margin, while junctions and no-connects get 12700.
            _obstacles.AddRange(plan.PowerSymbols.Select(p => Around(p.At, 50800)));
            _obstacles.AddRange(plan.Labels.Select(l => TextRun(l.Position, l.Orientation, TextWidth(l.Net))));
            // Boundary labels are widened by 25400 beyond their text width.
            _obstacles.AddRange(plan.BoundaryLabels.Select(l => TextRun(l.At, l.Orientation, TextWidth(l.Net) + 25400)));
            _obstacles.AddRange(plan.Wires.Select(w => Segment(w.Start, w.End)));
            _obstacles.AddRange(plan.Junctions.Select(j => Around(j.Position, 12700)));
            _obstacles.AddRange(plan.NoConnects.Select(n => Around(n.Position, 12700)));
            // Sheet texts and visible non-empty fields of existing symbols go into both _obstacles
            // and _texts, so wires are also kept clear of them.
            _obstacles.AddRange(_sheet.Texts.Select(t => Around(t.Position, TextWidth(t.Value))));
            _texts.AddRange(_sheet.Texts.Select(t => Around(t.Position, TextWidth(t.Value))));
            _obstacles.AddRange(_sheet.Sheets.Select(s => Normalized(s.Position, s.Position + s.Size)));
            var ownFieldBoxes = _sheet.Symbols.SelectMany(s => s.Fields)
                .Where(f => !f.IsHidden && !string.IsNullOrEmpty(f.Value))
                .Select(f => FieldBox(f.Position, f.Orientation, TextWidth(f.Value))).ToList();
            _obstacles.AddRange(ownFieldBoxes);
            _texts.AddRange(ownFieldBoxes);
        }

        /// <summary>
        /// Tries poses for a new part until its terminals wire cleanly and its dependents
        /// find room; every rejected pose is rolled back.
        /// </summary>
        private bool PlaceAndWire(NewPart part)
        {
            var design = _parts[part.Reference];
            var plan = _projection!.Plan;
            // A part that hangs off another new part gets six tries; any other part takes
            // the search's per-obligation count.
            var tries = _graph.Admitted.Any(e => e.Edge.Member == part.Reference && _batch.NewParts.Any(n => n.Reference == e.Edge.Owner))
                ? 6
                : Math.Max(1, _scope.Search.CandidatesPerObligation);
            foreach (var (at, orientation, above, bodyBox) in Poses(part, design))
            {
                if (++_posesTried > CompositionPoseBudget)
                {
                    return false;
                }
                var symbol = new PlacedSymbol(design, at, orientation, MirrorDirection.None, TextFor(design, at, orientation, above), false);
                // Counts taken before the pose; rollback truncates each list back to them.
                var s = plan.Symbols.Count;
                var w = plan.Wires.Count;
                var j = plan.Junctions.Count;
                var l = plan.Labels.Count;
                var b = plan.BoundaryLabels.Count;
                var p = plan.PowerSymbols.Count;
                var o = _obstacles.Count;
                var t = _texts.Count;
                // Keys placed before this pose; any key added afterwards, including dependents, is
                // removed on rollback.
                var occupied = _placed.Keys.ToList();
                plan.Symbols.Add(symbol);
                _placed[part.Reference] = symbol;
                _reserved[part.Reference] = (bodyBox, Reach(design, at, orientation, above));
                // The body box is an obstacle only while dependents look for room, then removed so
                // TiesClear's fixed obstacle count excludes it.
                _obstacles.Add(bodyBox);
                var roomy = DependentsHaveRoom(part.Reference);
                _obstacles.RemoveAt(_obstacles.Count - 1);
                if (!roomy)
                {
                    plan.Symbols.RemoveAt(plan.Symbols.Count - 1);
                    _placed.Remove(part.Reference);
                    _reserved.Remove(part.Reference);
                    continue;
                }
                // A tie that crosses another net's wire (or lands in its label) joins that
                // net instead of its own -- as wrong as crossing it without joining.
                if (WireTerminalsOf(part.Reference) && TiesClear(p, l, b, o, OwnText(design, at, orientation, above)) && !FourWayJunction(w))
                {
                    // Strict ties also demand upright power symbols and wires clear of the part's
                    // own text, and human rules additionally forbid wire crossings.
                    if (!_strictTies || (PowerUpright(p) && WiresClearOfText(w, OwnText(design, at, orientation, above)) && (!_humanRules || !WiresCross(w))))
                    {
                        _texts.Add(OwnText(design, at, orientation, above));
                        _obstacles.Add(bodyBox);
                        // Wires, power symbols and labels drawn for this pose become obstacles for
                        // the dependents and the parts placed later.
                        _obstacles.AddRange(Drawn(w, p, l, b));
                        if (PlaceDependents(part.Reference))
                        {
                            return true;
                        }
                    }
                }
                // This rollback also runs when dependents fail, so their symbols, wires and
                // reservations go too.
                Truncate(plan.Symbols, s);
                foreach (var key in _placed.Keys.Except(occupied, StringComparer.Ordinal).ToList())
                {
                    _placed.Remove(key);
                    _reserved.Remove(key);
                }
                Truncate(_obstacles, o);
                Truncate(_texts, t);
                Truncate(plan.Wires, w);
                Truncate(plan.Junctions, j);
                Truncate(plan.Labels, l);
                Truncate(plan.BoundaryLabels, b);
                Truncate(plan.PowerSymbols, p);
                if (--tries == 0)
                {
                    return false; // every candidate crossed something; better refused than wrong
                }
            }
            return false;
        }

        /// <summary>
        /// Under strict ties, no power symbol or label added for this pose may overlap the
        /// part's own text or anything that was on the sheet before the pose was tried.
        /// </summary>
        private bool TiesClear(int power, int labels, int boundary, int fixedObstacles, Box2L ownText)
        {
            var plan = _projection!.Plan;
            // Only ties added since the pose began are tested; label boxes are shrunk by 6350 so
            // that boxes which merely touch do not count as overlapping.
            var ties = plan.PowerSymbols.Skip(power).Select(p => PowerBox(p.At, p.HostToSymbolDir, TextWidth(p.Net)))
                .Concat(plan.Labels.Skip(labels).Select(l => Deflate(TextRun(l.Position, l.Orientation, TextWidth(l.Net)), 6350)))
                .Concat(plan.BoundaryLabels.Skip(boundary).Select(l => Deflate(TextRun(l.At, l.Orientation, TextWidth(l.Net) + 25400), 6350)));
            // Without strict ties every pose passes; otherwise each tie is checked against the
            // part's own text and only the obstacles that existed before the pose.
            return !_strictTies || ties.All(tie => !Intersects(ownText, tie) && !_obstacles.Take(fixedObstacles).Any(o => Intersects(o, tie)));
        }

        /// <summary>
        /// Box around reference and value text: padded 12700 above and below, as wide as the wider
        /// string.
        /// </summary>
        private Box2L OwnText(DesignPart part, Vector2L at, double orientation, bool above)
        {
            var t = TextFor(part, at, orientation, above);
            var width = Math.Max(TextWidth(part.RefDes), TextWidth(part.Value));
            var r = at + t.ReferenceOffset;
            var v = at + t.ValueOffset;
            var bottom = Math.Min(r.Y, v.Y) - 12700;
            var top = Math.Max(r.Y, v.Y) + 12700;
            // Above the body the box is centred on the leftmost X; for example r=(1000,2000),
            // v=(1000,-2000) and width 30000 give X from -14000 and Y from -14700 with height
            // 29400.
            return new Box2L(new Vector2L(above ? Math.Min(r.X, v.X) - width / 2 : Math.Min(r.X, v.X), bottom), new Vector2L(width, top - bottom));
        }
    }
}
