using System.Globalization;
using System.Runtime.InteropServices;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.Ir.Placement;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Logging;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Change;

public sealed partial class LocalAdditionComposer : IChangeComposer
{
    // One search. Owns the projection, the forced poses and how many of its wires,
    // junctions, labels and notation are the original's and therefore not emitted.
    private sealed partial class Composition
    {
        // True when every ground pin sits straight below every other pin of the part.
        private bool GroundHangs(DesignPart design, List<string> groundPins, Vector2L at, double orientation)
        {
            List<Vector2L> ground = [.. groundPins.Select(p => _projection.Geometry.PinPosition(design, p, at, orientation, MirrorDirection.None))];
            // A pin at the same spot as a ground pin is not counted among the others.
            List<Vector2L> others = [.. _projection.Geometry.AllPinPositions(design, at, orientation, MirrorDirection.None).Where(p => !ground.Contains(p))];
            // False when the part has no ground pin or no other pin. Every other pin must share
            // the ground pin's X, so with pins at (0,0) and (0,100) and ground at (0,200) this
            // holds, but an extra pin at (50,0) breaks it.
            return ground.Count > 0 && others.Count > 0
                && ground.TrueForAll(g => others.TrueForAll(o => g.Y > o.Y && g.X == o.X));
        }

        // The pins this edge asks of its owner, or null when some of them are missing (a
        // further addition supplies those by its own rule).
        private List<(Vector2L World, string MemberPin)>? OwnerTargets(AdmittedEdge edge)
        {
            List<(Vector2L World, string MemberPin)> targets = [];
            foreach (TerminalPair pair in edge.TerminalMap)
            {
                if (_placed.ContainsKey(edge.Edge.Owner))
                    targets.Add((TerminalWorld(TerminalRef.New(edge.Edge.Owner, pair.OwnerPin)), pair.MemberPin));
                else
                {
                    // An owner not placed in this search is looked up on the sheet by its
                    // reference in this occurrence; one unresolved pin discards the whole target
                    // list.
                    SchSymbol? owner = _sheet.Symbols.FirstOrDefault(s => DocumentPlanProjection.ReferenceIn(s, _occurrence.Path) == edge.Edge.Owner);
                    if (owner != null && DocumentPinGeometry.TryPin(_sheet, owner, pair.OwnerPin, out DocumentPin resolved))
                        targets.Add((resolved.World, pair.MemberPin));
                    else return null;
                }
            }
            return targets;
        }
        // ---- placement-region search ---------------------------------------------------------

        // How many admitted edges lead from this part up to a part that is no member.
        private int Depth(string reference)
        {
            int depth = 0;
            string current = reference;
            HashSet<string> seen = new(StringComparer.Ordinal);
            // The seen set stops a cycle of edges. Only the first admitted edge per member is
            // followed. If A is a member of B, B of C, and C of nothing, A's depth is 2.
            while (seen.Add(current))
            {
                AdmittedEdge? edge = _graph.Admitted.FirstOrDefault(e => e.Edge.Member == current);
                if (edge == null) break;
                depth++;
                current = edge.Edge.Owner;
            }
            return depth;
        }

        // Wires every connection of this part's terminals; false when one can be neither
        // wired nor labelled.
        private bool WireTerminalsOf(string reference)
        {
            foreach (Connection connection in _batch.Connections)
            {
                (TerminalRef? from, TerminalRef? to) = EndsOf(connection, reference);
                if (from == null) continue;

                TerminalRef ours = from;
                string tag = _parts[reference].PinNets[ours.PinNumber];
                Vector2L pin = TerminalWorld(ours);
                // Cluster legs are skipped whatever the far end.
                if (_clusterLegs.Contains((reference, ours.PinNumber))) continue;
                if (to == null)
                {
                    // A cluster ground is taken as already handled and needs no tie by name.
                    if (_clusterGrounds.Contains((reference, ours.PinNumber)) || TieToNamedNet(tag, pin, reference)) continue;
                    return false;
                }
                // A far end that is new but not placed yet is skipped without failing.
                if (to.IsNew && !_placed.ContainsKey(to.Reference)) continue;
                // Under human rules any same-net pin of a placed part may serve as the far end;
                // otherwise only the connection's own terminal is tried.
                if (_humanRules
                    ? !WireToNearest(tag, pin, reference, TerminalWorld(to))
                    : !LocalClusterWirer.TryWirePair(_projection.Plan, _projection.Geometry, tag, pin, TerminalWorld(to),
                        LocalClusterWirer.FeedRouteSearch.FewestCrossings))
                {
                    if (LabelFallback(tag, pin, reference)) continue;
                    return false;
                }
            }
            return true;
        }

        // A terminal with no far end is tied to its net by name: through a power symbol when
        // the sheet already draws that rail, through a global label when one names the net,
        // and through a local label otherwise.
        private bool TieToNamedNet(string net, Vector2L pin, string reference)
        {
            SchSymbol? power = _sheet.Symbols.FirstOrDefault(s => string.Equals(s.Value, net, StringComparison.Ordinal)
                && DocumentPlanProjection.IsPowerSymbol(_sheet, s) && DocumentPinGeometry.TryResolve(_sheet, s, out _));
            Vector2L outward = Outward(reference, pin);
            if (power != null)
            {
                string alias = "power:" + net;
                // A sheet symbol with a different library id is registered under the alias for
                // rendering. The match above already required TryResolve to succeed, so the saved
                // definition is non-null.
                if (!string.Equals(power.LibId, alias, StringComparison.Ordinal))
                {
                    DocumentPinGeometry.TryResolve(_sheet, power, out LibSymbol? saved);
                    _loaded[alias] = saved!;
                    _powerAliases[alias] = power.LibId;
                }
                // Ground is decided by name alone, case-insensitively, so "AGND" and "vss" both
                // count.
                bool ground = net.Contains("GND", StringComparison.OrdinalIgnoreCase)
                    || net.Contains("VSS", StringComparison.OrdinalIgnoreCase);
                // A ground symbol facing negative Y, or any other rail facing positive Y, is
                // turned sideways instead: +X when the pin is at or right of the body centre, -X
                // otherwise.
                if (ground && outward.Y < 0 || !ground && outward.Y > 0)
                    outward = new Vector2L(pin.X >= BodyCentreX(reference) ? 1 : -1, 0);
                _projection.Plan.PowerSymbols.Add(new PlannedPowerSymbol(net, pin, outward, PowerOrientation(net, outward)));
                return true;
            }

            SchGlobalLabel? label = _sheet.GlobalLabels.FirstOrDefault(g => string.Equals(g.Name, net, StringComparison.Ordinal));
            if (label != null)
            {
                _projection.Plan.BoundaryLabels.Add(new PlannedBoundaryLabel(net, pin, LabelOrientation(outward).Orientation, label.Shape));
                return true;
            }
            AddLabel(net, pin, reference);
            return true;
        }

        private void AddLabel(string net, Vector2L pin, string reference)
        {
            (double angle, TextJustifyH justify) = LabelOrientation(Outward(reference, pin));
            _projection.Plan.Labels.Add(new PlannedLabel(net, pin, angle, justify, TextJustifyV.Center));
        }

        // Tries the far terminal and every other placed part's pin on the same net, nearest first.
        private bool WireToNearest(string tag, Vector2L pin, string reference, Vector2L terminal)
        {
            // The far terminal goes first. Distinct keeps the first copy and the sort is stable,
            // so on equal distance the far terminal is tried before other pins. The first
            // successful wire ends the search.
            List<Vector2L> feeds = [terminal, .. _placed.Keys
                .Where(r => r != reference && _parts.ContainsKey(r))
                .SelectMany(r => _parts[r].PinNets.Where(n => n.Value == tag)
                    .Select(n => TerminalWorld(TerminalRef.New(r, n.Key))))];
            return feeds.Distinct().OrderBy(t => Manhattan(pin, t))
                .Any(t => LocalClusterWirer.TryWirePair(_projection.Plan, _projection.Geometry, tag, pin, t,
                    LocalClusterWirer.FeedRouteSearch.FewestCrossings));
        }

        // A connection that cannot be wired is carried by a local label instead: named nets
        // only, and only on the root sheet.
        private bool LabelFallback(string tag, Vector2L pin, string reference)
        {
            // Unnamed nets ("__…", "Net-(…") and any sheet with a parent occurrence fail here,
            // which fails the whole part.
            if (tag.StartsWith("__", StringComparison.Ordinal) || tag.StartsWith("Net-(", StringComparison.Ordinal) || _occurrence.Parent != null)
                return false;
            AddLabel(tag, pin, reference);
            return true;
        }

        // Straight-line distance, rounded.
        private static long Distance(Vector2L a, Vector2L b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            // (3,4) gives 5; (1,1) gives 1.41, rounded to 1.
            return (long)Math.Round(Math.Sqrt(dx * dx + dy * dy));
        }

        // Two components, a segment each way from their shared corner.
        private static long Manhattan(Vector2L a, Vector2L b) => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y);

        // ---- assembly ------------------------------------------------------------------------

        private ChangePatch Render(CancellationToken cancellationToken)
        {
            SchematicLayoutPlan newPlan = _projection.Plan;
            SchematicLayoutPlan onlyNew = new();
            onlyNew.Symbols.AddRange(_placed.Values);
            // The plan held the original's items first, and the search only appended; skipping
            // those counts leaves just the new items.
            onlyNew.Wires.AddRange(newPlan.Wires.Skip(_fixedWires));
            onlyNew.Junctions.AddRange(newPlan.Junctions.Skip(_fixedJunctions));
            onlyNew.Labels.AddRange(newPlan.Labels.Skip(_fixedLabels));
            onlyNew.BoundaryLabels.AddRange(newPlan.BoundaryLabels.Skip(_fixedBoundary));
            onlyNew.PowerSymbols.AddRange(newPlan.PowerSymbols.Skip(_fixedPower));
            onlyNew.NoConnects.AddRange(newPlan.NoConnects.Skip(_fixedNoConnects));

            Schematic scratch = new() { Uuid = _sheet.Uuid };
            List<string> diagnostics = [];
            SchematicCompiler.RenderPlan(scratch, onlyNew, _loaded, _occurrence.Path, ProjectName(),
                diagnostics, [], _uuids, cancellationToken);

            // A power symbol placed under a `power:` alias reads the definition the sheet
            // already draws: it takes that symbol's library id instead of adding a second one.
            foreach (SchSymbol symbol in scratch.Symbols.Where(s => _powerAliases.ContainsKey(s.LibId)))
                symbol.LibId = _powerAliases[symbol.LibId];

            // Each new `#PWR` reference is numbered past every `#PWR` already used in any
            // file, and every other occurrence of this sheet gets its own instance of each
            // new symbol.
            RenumberPowerReferences(scratch);
            // This must follow the renumbering, because the copies are cloned from the instances
            // and carry whatever reference those hold at the time.
            AddOtherOccurrenceInstances(scratch);

            string path = _occurrence.Path;
            List<ChangeOperation> operations = [];
            // This runs after the alias rewrite, so a reused power symbol resolves to the sheet's
            // own library id and no second definition is added. Ids the sheet already holds, or
            // that were never loaded, get no operation.
            foreach (string libId in scratch.Symbols.Select(s => s.LibId).Distinct(StringComparer.Ordinal)
                         .Where(id => !_sheet.LibSymbols.ContainsKey(id) && _loaded.ContainsKey(id)))
                operations.Add(new AddLibSymbolOp(_sheet.Uuid, path, libId, _loaded[libId]));

            bool fileAware = _sheet.FileOrderedItems.Count > 0;
            foreach (SchematicItem item in scratch.AllItems())
                operations.Add(new AddItemOp(item.Id, item, path, null, true, fileAware));
            return new ChangePatch([.. operations]);
        }

        // New power symbols are numbered one past the highest `#PWR` number seen anywhere
        // in the project's files.
        private void RenumberPowerReferences(Schematic scratch)
        {
            // Every reference counts, on the symbol and on each of its instances in every file;
            // anything not shaped like `#PWR` plus an integer counts as 0, so a project with none
            // starts at #PWR01. With #PWR07 the highest, two new symbols become #PWR08 and #PWR09.
            int ceiling = _snapshot.Files.SelectMany(f => f.Symbols).SelectMany(s => s.Instances.Select(i => i.Reference).Append(s.Reference))
                .Select(PowerNumber).DefaultIfEmpty(0).Max();
            foreach (SchSymbol symbol in scratch.Symbols.Where(s => s.Reference.StartsWith("#PWR", StringComparison.Ordinal)))
            {
                // "D2" pads to at least two digits: 3 gives "03", 120 stays "120".
                string reference = "#PWR" + (++ceiling).ToString("D2", CultureInfo.InvariantCulture);
                SchField? visible = symbol.Fields.FirstOrDefault(f => f.Name == "Reference");
                if (visible != null) visible.Value = reference;
                foreach (SchSymbolInstance instance in symbol.Instances) instance.Reference = reference;
            }
        }

        // Every other occurrence of this sheet gets a copy of each new symbol's instance.
        private void AddOtherOccurrenceInstances(Schematic scratch)
        {
            // Only other occurrences of this same sheet object are covered, and only symbols that
            // already hold an instance under this occurrence's path get copies.
            foreach (SheetOccurrence other in _snapshot.Occurrences.Where(o => ReferenceEquals(o.Sheet, _sheet) && o.Path != _occurrence.Path))
                foreach ((SchSymbol symbol, SchSymbolInstance instance) in scratch.Symbols
                    .Select(s => (Symbol: s, Instance: s.Instances.FirstOrDefault(i => i.Path == _occurrence.Path)))
                    .Where(pair => pair.Instance != null)
                    .Select(pair => (pair.Symbol, pair.Instance!)))
                {
                    SchSymbolInstance copy = instance.Clone();
                    copy.Path = other.Path;
                    symbol.Instances.Add(copy);
                }
        }

        // A power symbol's component number, 0 for an ordinary reference.
        private static int PowerNumber(string reference)
            => reference.StartsWith("#PWR", StringComparison.Ordinal) && int.TryParse(reference.AsSpan(4),
                   NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) ? number : 0;

        // The project the new symbols are instanced under - the one their own parts already name.
        private string ProjectName()
            => _sheet.Symbols.SelectMany(s => s.Instances).Select(i => i.ProjectName)
                .FirstOrDefault(n => !string.IsNullOrEmpty(n)) ?? Path.GetFileNameWithoutExtension(_snapshot.Root.SourceFilePath);

        // ---- candidate generation ------------------------------------------------------------

        // An explicit pose alone, else the forced pose alone, else the seeds (under human
        // rules) followed by growing rings around the anchor in every orientation.
        private IEnumerable<(Vector2L Position, double Orientation)> Candidates(NewPart part)
        {
            if (part.Pose is { } pose) { yield return (pose.Position, pose.Orientation); yield break; }
            if (_forced is not null)
            {
                // Once poses are forced, a part without one gets no candidates at all.
                if (_forced.TryGetValue(part.Reference, out (Vector2L, double) fixedPose)) yield return fixedPose;
                yield break;
            }
            if (_humanRules)
                foreach ((Vector2L, double) seed in Seeds(part)) yield return seed;
            Vector2L anchor = Snap(AnchorOf(part));
            double[] orientations = [0, 90, 180, 270];
            // A required obligation on this part bounds the rings by its threshold.
            int rings = MaxRings;
            Obligation? obliged = _graph.Ledger.FirstOrDefault(o => o.Required && o.Edge.Edge.Member == part.Reference);
            if (obliged != null)
            {
                long threshold = IntentLocalityMeasure.Threshold(obliged.Edge.Edge.Class);
                // A threshold of 254000 gives 10 + 4 = 14 rings, never more than MaxRings.
                rings = Math.Min(MaxRings, (int)(threshold / 25400) + 4);
            }
            // Within a ring, nearer offsets come first, then ties break by Y and then X. Each
            // offset is tried in all four orientations before moving on.
            for (int ring = 1; ring <= rings; ring++)
                foreach (TorlaVo.Core.Geometry.Vector2L offset in Ring(ring).OrderBy(o => o.X * o.X + o.Y * o.Y).ThenBy(o => o.Y).ThenBy(o => o.X))
                    foreach (double orientation in orientations) yield return (anchor + offset, orientation);
        }
    }
}
