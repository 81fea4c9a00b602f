/*
 * Builds the schematic for one child sheet from the design parts the partition assigns to it.
 * Parts are ordered by reference designator, and power flags are held back to be placed last.
 * Unsatisfied per-IC decoupling caps are made up front and first tried inside the block layout;
 * the page can grow to a larger size when the block overflows. Parts left outside the block are
 * packed into columns below it, then the decoupling caps and power flags are placed. No-connects
 * are added last. Every step writes to the same Schematic, a shared set of labelled (net, point)
 * pairs, a list of no-connect candidates and a single overflow-warning flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Power.Decoupling;

namespace TorlaVo.AI.Ir.Hierarchy
{
    public static class SheetBuilder
    {
        private const long Grid = 25_400;       // 100 mil
        private const long TextHeight = 12_700; // 50 mil
        private const long GridSnap = 12_700;   // 50 mil
        private const long Margin = 50_800;     // 2 grid cells
        private const long ColumnGap = 101_600; // 4 grid cells
        /// Label clearance reserved inside every edge of the sheet frame.
        private const long LabelAllowance = 16 * Grid; // 406,400
        private const long LabelGapMargin = 1 * Grid;  // 25,400

        /// <summary>
        /// Library id of the symbol used for synthesized decoupling caps; cap merging and cap
        /// placement both do nothing when the library map lacks it.
        /// </summary>
        public const string CapacitorLibId = "Device:C";

        /// <summary>
        /// Rounds a non-negative value up to the next multiple of GridSnap, so 12,701 becomes
        /// 25,400 while 25,400 stays 25,400.
        /// </summary>
        private static long SnapUp(long v) => (v + GridSnap - 1) / GridSnap * GridSnap;

        /// <summary>
        /// The flag is passed by reference through packing and cap placement, so one sheet build
        /// adds at most one overflow warning; the flag is set even when no warning list was given.
        /// </summary>
        private static void WarnOverflow(ICollection<string>? warnings, string sheetName, ref bool overflowWarned)
        {
            if (overflowWarned)
            {
                return;
            }
            overflowWarned = true;
            warnings?.Add($"sheet '{sheetName}' content exceeds the page frame; layout may overflow.");
        }

        /// <summary>
        /// Convenience entry that creates its own UUID session, stamps the current local time and
        /// cannot be cancelled.
        /// </summary>
        public static Schematic Build(
            string sheetName,
            BoardDesign design,
            SheetPartition partition,
            IReadOnlyDictionary<string, NetScope> scopes,
            IReadOnlyDictionary<string, LibSymbol> libs,
            DecouplingPlan decoupling,
            string projectName,
            string rootPath,
            CapRefAllocator? caps = null,
            ICollection<string>? warnings = null) =>
            Build(
                sheetName, design, partition, scopes, libs, decoupling, projectName, rootPath, caps, warnings,
                new SchematicUuidSession(default(Guid?), "compatibility.hierarchy.child-build"),
                DateTimeOffset.Now, CancellationToken.None);

        /// <summary>
        /// Steps run in a fixed order: block layout, which may change the paper; packing of
        /// leftover parts below the block; decoupling caps in a column to the right; a power-flag
        /// row below everything drawn; then no-connects. Each later step measures what the earlier
        /// ones drew.
        /// </summary>
        internal static Schematic Build(
            string sheetName,
            BoardDesign design,
            SheetPartition partition,
            IReadOnlyDictionary<string, NetScope> scopes,
            IReadOnlyDictionary<string, LibSymbol> libs,
            DecouplingPlan decoupling,
            string projectName,
            string rootPath,
            CapRefAllocator? caps,
            ICollection<string>? warnings,
            SchematicUuidSession uuids,
            DateTimeOffset capturedLocalNow,
            CancellationToken cancellationToken)
        {
            // Null or blank arguments fail before anything is allocated; caps and warnings may be
            // null.
            ArgumentException.ThrowIfNullOrWhiteSpace(sheetName);
            ArgumentNullException.ThrowIfNull(design);
            ArgumentNullException.ThrowIfNull(partition);
            ArgumentNullException.ThrowIfNull(scopes);
            ArgumentNullException.ThrowIfNull(libs);
            ArgumentNullException.ThrowIfNull(decoupling);
            ArgumentNullException.ThrowIfNull(uuids);
            // Cancellation is checked once here and again inside each placement loop.
            cancellationToken.ThrowIfCancellationRequested();
            // When no allocator is passed, a new one is made here, so the references it hands out
            // are coordinated only within this call.
            caps ??= new CapRefAllocator(1);
            // The date comes from the captured time rather than the clock, so the same inputs give
            // the same header. A3 is the starting page for every layout attempt.
            var sch = new Schematic
            {
                FormatVersion = 20241209, Generator = "TorlaVo.AI",
                Uuid = uuids.Next("child.schematic"), Paper = "A3", Title = sheetName,
                Date = capturedLocalNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                Revision = "1", Company = "TorlaVo",
            };
            sch.MarkUuidForSerialization();

            // Ordinal ordering by reference designator makes placement order, and therefore
            // positions and UUID order, deterministic.
            var sheetParts = design.Parts
                .Where(p => string.Equals(partition.SheetOf(p.RefDes), sheetName, StringComparison.Ordinal))
                .OrderBy(p => p.RefDes, StringComparer.Ordinal).ToList();
            // Shared by leftover packing and cap placement, so a net gets only one label at a
            // given pin point.
            var placedPoints = new HashSet<(string, Vector2L)>();
            // Power flags are left out of block layout and packing; PlacePowerFlags handles them
            // after all other content exists.
            var blockParts = sheetParts.Where(p => !IsPowerFlag(p)).ToList();
            // One synthesized cap per unsatisfied per-IC item whose target is a block part on this
            // sheet; their references are taken from the allocator here, whichever layout wins.
            var mergeCandidates = BuildMergeCandidates(
                design, partition, sheetName, blockParts, decoupling, libs, caps);
            var extraCaps = mergeCandidates.Select(m => m.Cap).ToList();
            var blockPartsWithCaps = mergeCandidates.Count > 0
                ? [.. blockParts, .. extraCaps]
                : blockParts;
            // Filled by the block layout with rail points where flags can attach; PlacePowerFlags
            // reads it later.
            var flagAnchors = new List<PlannedFlagAnchor>();

            // Each layout attempt resets the paper to this value before it runs.
            string startPaper = sch.Paper;

            bool blockPlaced;
            bool blockPlacedWithCaps = false;
            if (mergeCandidates.Count > 0)
            {
                // The attempt with caps passes no warning list, so a failed try leaves no warnings
                // behind. A contract exception from the page-growth check counts only as a failed
                // try here.
                try
                {
                    blockPlacedWithCaps = TryLayoutBlockWithGrowth(
                        sch, sheetName, blockPartsWithCaps, libs, scopes, startPaper, projectName,
                        rootPath, warnings: null, flagAnchors, uuids, cancellationToken,
                        out var measuredExtent);
                }
                catch (SchematicCompilerContractException)
                {
                    blockPlacedWithCaps = false;
                }
                if (blockPlacedWithCaps)
                {
                    // When the caps fit into the block they count as block parts, so packing below
                    // does not place them a second time.
                    blockParts = blockPartsWithCaps;
                    blockPlaced = true;
                }
                else
                {
                    // Fallback without caps; perIcMerged stays false in this case, so
                    // PlaceDecouplingCaps places the extra caps on their own.
                    blockPlaced = TryLayoutBlockWithGrowth(
                        sch, sheetName, blockParts, libs, scopes, startPaper, projectName, rootPath,
                        warnings, flagAnchors, uuids, cancellationToken, out _);
                }
            }
            else
            {
                blockPlaced = TryLayoutBlockWithGrowth(
                    sch, sheetName, blockParts, libs, scopes, startPaper, projectName, rootPath,
                    warnings, flagAnchors, uuids, cancellationToken, out _);
            }

            // The frame is read after layout because the paper may have grown. The content area is
            // inset by LabelAllowance on every side. Only the left and top edges are snapped to
            // the grid.
            Box2L layoutFrame = SchematicGeometry.Build(sch).SheetFrame;
            long contentLeft = SnapUp(layoutFrame.Position.X + LabelAllowance);
            long contentTop = SnapUp(layoutFrame.Position.Y + LabelAllowance);
            long contentRight = layoutFrame.Right - LabelAllowance;
            long contentBottom = layoutFrame.Bottom - LabelAllowance;

            // The filter is lazy and runs inside PackParts, after blockParts holds its final
            // value.
            var otherParts = sheetParts.Where(p => !IsPowerFlag(p));
            if (blockPlaced)
            {
                // When no block was placed, every non-flag part on the sheet goes through column
                // packing.
                otherParts = otherParts.Where(p => !blockParts.Contains(p));
            }

            // Packing starts one Margin below the lowest symbol or wire already drawn, snapped and
            // clamped to the content bottom, or at the content top when there is no block.
            long capBlockTop = blockPlaced
                ? Math.Min(SnapUp(ContentBottom(sch, contentTop) + Margin), contentBottom)
                : contentTop;
            bool overflowWarned = false;
            var ncCandidates = new List<Vector2L>();
            var leftover = PackParts(
                sch, otherParts, libs, scopes, placedPoints,
                projectName, rootPath,
                contentLeft, capBlockTop, contentRight, contentBottom,
                sheetName, warnings, ref overflowWarned, ncCandidates,
                uuids, cancellationToken);
            // Caps are placed separately unless the attempt with caps succeeded.
            bool perIcMerged = blockPlacedWithCaps && mergeCandidates.Count > 0;
            (long cursorX, long colWidth) = leftover;
            // The cap column sits one ColumnGap right of the last packed column. For example,
            // cursorX 406,400 and colWidth 200,000 give X = 708,000, clamped to contentRight.
            var capCell = new Vector2L(
                Math.Min(cursorX + colWidth + ColumnGap, contentRight),
                capBlockTop);
            PlaceDecouplingCaps(
                sch, sheetName, decoupling, extraCaps, perIcMerged,
                scopes, libs, projectName,
                rootPath,
                ref capCell,
                contentLeft, capBlockTop, contentRight, contentBottom,
                placedPoints, caps, warnings, ref overflowWarned, ncCandidates,
                uuids, cancellationToken);

            // Measured again so the flag row goes below the packed parts and caps as well.
            long flagY = SnapUp(ContentBottom(sch, contentTop) + Margin);
            PlacePowerFlags(
                sch, sheetParts, design, libs, scopes,
                projectName, rootPath,
                contentLeft, flagY, flagAnchors, warnings, uuids, cancellationToken);

            // Runs last, so labels, wires and flags from every earlier step already occupy their
            // points.
            EmitUnboundPinNoConnects(sch, ncCandidates, uuids, cancellationToken);

            return sch;
        }

        /// <summary>
        /// Returns nothing when the capacitor symbol is unavailable. Each item is checked against
        /// both the partition and the block list. Its rail is the target's first non-GND power net,
        /// or else the design-wide fallback from FirstPowerNet.
        /// </summary>
        private static List<(DecouplingItem Item, DesignPart Cap)> BuildMergeCandidates(
            BoardDesign design,
            SheetPartition partition,
            string sheetName,
            IReadOnlyList<DesignPart> blockParts,
            DecouplingPlan decoupling,
            IReadOnlyDictionary<string, LibSymbol> libs,
            CapRefAllocator caps)
        {
            if (!libs.ContainsKey(CapacitorLibId))
            {
                return [];
            }
            var result = new List<(DecouplingItem, DesignPart)>();
            foreach (var item in decoupling.PerIc.Where(i => !i.Satisfied))
            {
                if (!TargetIsOnSheet(item.Target, partition, sheetName)
                    || !blockParts.Any(p => string.Equals(p.RefDes, item.Target, StringComparison.Ordinal)))
                {
                    continue;
                }
                string net = RailForTarget(item.Target, design) ?? FirstPowerNet(design);
                result.Add((item, BuildCapPart(caps, net, item)));
            }
            return result;
        }

        /// <summary>
        /// A two-pin cap with pin 1 on the rail and pin 2 on GND. The value is taken from the item
        /// description, and the footprint is left empty.
        /// </summary>
        private static DesignPart BuildCapPart(CapRefAllocator caps, string rail, DecouplingItem item)
        {
            return new DesignPart
            {
                RefDes = caps.Next(),
                Value = ParseCapValue(item.Description),
                SymbolLibId = CapacitorLibId,
                FootprintLibId = string.Empty,
                BlockInstance = "DECOUPLING",
                PinNets = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["1"] = rail,
                    ["2"] = "GND",
                },
            };
        }

        /// <summary>
        /// Does nothing unless the retry on the grown page overflowed again. In that case it
        /// throws, because SmallestPageFitting had judged the first measured extent to fit that
        /// page.
        /// </summary>
        internal static void EnsureGrowthPremiseHeld(
            string sheetName, string grown, Box2L extent, BlockLayoutOutcome retry, Box2L retryExtent)
        {
            if (retry != BlockLayoutOutcome.FrameOverflow)
            {
                return;
            }
            throw new SchematicCompilerContractException(string.Create(CultureInfo.InvariantCulture,
                $"Sheet '{sheetName}': the page ladder grew to {grown} because SmallestPageFitting " +
                $"proved a {extent.Size.X} x {extent.Size.Y} IU extent fits its frame, but the re-laid " +
                $"block overflowed that page anyway (it measured " +
                $"{retryExtent.Size.X} x {retryExtent.Size.Y} IU). The aimed-growth premise is " +
                $"that a block's extent does not depend on the frame it is laid in; either that is no " +
                $"longer true, or SmallestPageFitting and SheetBlockLayout.FitsFrame have drifted apart. " +
                $"Fix the ladder — do not ship a sheet that grids behind a warning blaming a page size " +
                $"that fit."));
        }

        /// <summary>
        /// Copies a library symbol into the sheet once per id; an entry already present is kept as
        /// is.
        /// </summary>
        private static void EnsureLibSymbol(Schematic sch, string libId, LibSymbol libSym)
        {
            if (!sch.LibSymbols.ContainsKey(libId))
            {
                sch.LibSymbols[libId] = SchematicCompiler.CloneWithName(libSym, libId);
            }
        }

        /// <summary>
        /// Lowest Y reached by any symbol box or wire endpoint. Symbols whose box has zero width
        /// and height are ignored, and labels are not counted. Returns the fallback when nothing
        /// qualifies.
        /// </summary>
        private static long ContentBottom(Schematic sch, long fallback)
        {
            long bottom = long.MinValue;
            SchematicGeometry geometry = SchematicGeometry.Build(sch);
            foreach (var sym in sch.Symbols)
            {
                Box2L box = geometry.SymbolFullBox(sym);
                if (box.Size.X == 0 && box.Size.Y == 0)
                {
                    continue;
                }
                bottom = Math.Max(bottom, box.Bottom);
            }
            foreach (var wire in sch.Wires)
            {
                bottom = Math.Max(bottom, Math.Max(wire.Start.Y, wire.End.Y));
            }
            return bottom == long.MinValue ? fallback : bottom;
        }

        /// <summary>
        /// Fills columns top to bottom inside the content box. A column wraps when the next box
        /// would pass the bottom, and the returned pair describes only the last column.
        /// </summary>
        private static (long cursorX, long colWidth) PackParts(
            Schematic sch, IEnumerable<DesignPart> parts,
            IReadOnlyDictionary<string, LibSymbol> libs,
            IReadOnlyDictionary<string, NetScope> scopes,
            HashSet<(string, Vector2L)> placedPoints,
            string projectName, string rootPath,
            long contentLeft, long contentTop, long contentRight, long contentBottom,
            string sheetName,
            ICollection<string>? warnings,
            ref bool overflowWarned,
            List<Vector2L> ncCandidates,
            SchematicUuidSession uuids,
            CancellationToken cancellationToken)
        {
            // colMaxLabel tracks the widest net name in the current column, because labels hang
            // outside the symbol boxes.
            long cursorX = contentLeft, cursorY = contentTop;
            long colW = 0;
            long colMaxLabel = 0;

            foreach (var part in parts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Parts whose symbol is missing from the library map are skipped with a warning
                // and take no space.
                if (!libs.TryGetValue(part.SymbolLibId, out var libSym))
                {
                    warnings?.Add($"Symbol '{part.SymbolLibId}' for {part.RefDes} not resolved; omitted from sheet '{sheetName}'.");
                    continue;
                }
                (Vector2L boxOffset, Vector2L symSize) = MeasureFullBox(part, libSym, projectName);

                // Column wrap: the column is not empty and this box would cross the content bottom edge.
                if (cursorY != contentTop && cursorY + symSize.Y > contentBottom)
                {
                    // The gap to the next column is the larger of ColumnGap and the widest label
                    // snapped plus one snap. With a 150,000 widest label the gap is 152,400 +
                    // 12,700 = 165,100.
                    long nextStride = Math.Max(ColumnGap, SnapUp(colMaxLabel) + GridSnap);
                    cursorX += colW + nextStride;
                    cursorY = contentTop;
                    colW = 0; colMaxLabel = 0;
                }

                // A box that would pass the right edge triggers the single overflow warning and
                // restarts at contentLeft without changing Y.
                if (cursorX + symSize.X > contentRight)
                {
                    WarnOverflow(warnings, sheetName, ref overflowWarned);
                    cursorX = contentLeft;
                }

                // The box offset was measured with the symbol at the origin, so subtracting it
                // places the box's top-left corner at the cursor. Snapping up can shift it by less
                // than one GridSnap.
                var pos = new Vector2L(SnapUp(cursorX - boxOffset.X), SnapUp(cursorY - boxOffset.Y));

                EnsureLibSymbol(sch, part.SymbolLibId, libSym);
                var schSym = PartRealizer.Realize(sch, part, libSym, pos, 0, MirrorDirection.None, rootPath, projectName, uuids);
                PlaceScopedLabels(sch, schSym, part.PinNets, scopes, placedPoints, ncCandidates, uuids);

                // The next row starts below this box plus Margin, snapped to the grid.
                cursorY = cursorY + SnapUp(symSize.Y + Margin);
                colW = Math.Max(colW, symSize.X);
                colMaxLabel = Math.Max(colMaxLabel, WidestOutgoingLabelWidth(part));
            }
            return (cursorX, colW);
        }

        /// <summary>
        /// Realizes the part at the origin in a scratch schematic, without a UUID session, and
        /// returns its full box. The box position is then the offset from the symbol origin. The
        /// target sheet is not touched.
        /// </summary>
        private static (Vector2L boxOffset, Vector2L symSize) MeasureFullBox(
            DesignPart part, LibSymbol libSym, string projectName)
        {
            var tmp = new Schematic();
            EnsureLibSymbol(tmp, part.SymbolLibId, libSym);
            var tmpSym = PartRealizer.Realize(tmp, part, libSym, new Vector2L(0, 0), 0, MirrorDirection.None, "/", projectName);
            Box2L box = SchematicGeometry.Build(tmp).SymbolFullBox(tmpSym);
            return (box.Position, box.Size);
        }

        /// <summary>
        /// Width of the longest net name at TextHeight, or 0 for a part with no pin nets.
        /// </summary>
        private static long WidestOutgoingLabelWidth(DesignPart part)
        {
            return part.PinNets.Values
                .Select(net => SchematicItemOperations.MeasureStrokeTextWidth(net, TextHeight))
                .DefaultIfEmpty(0)
                .Max();
        }

        /// Emits a scoped label at every connected pin of <paramref name="schSym"/>; the
        /// unconnected pins of non-power symbols become no-connect candidates.
        private static void PlaceScopedLabels(
            Schematic sch, SchSymbol schSym,
            IReadOnlyDictionary<string, string> pinNets,
            IReadOnlyDictionary<string, NetScope> scopes,
            HashSet<(string, Vector2L)> placedPoints,
            List<Vector2L> ncCandidates,
            SchematicUuidSession uuids)
        {
            IReadOnlyList<QualityPin> pins = SchematicGeometry.Build(sch).Pins(schSym);
            // Pins of power symbols are never turned into no-connects, even when no net matches
            // them.
            bool isPowerSymbol = schSym.LibId.StartsWith("power:", StringComparison.Ordinal);
            foreach (QualityPin pin in pins)
            {
                string? net = ResolveNet(pinNets, pin);
                if (net is null)
                {
                    if (!isPowerSymbol)
                    {
                        ncCandidates.Add(pin.World);
                    }
                }
                else if (placedPoints.Add((net, pin.World)))
                {
                    // Reached only when the (net, point) pair is new; a repeat pair adds no second
                    // label.
                    AddScopedLabel(sch, net, pin.World, pin.OutwardDir, scopes, uuids);
                }
            }
        }

        /// <summary>
        /// Adds a no-connect at each candidate pin point not already occupied by a wire end,
        /// junction, label, no-connect or power symbol.
        /// </summary>
        private static void EmitUnboundPinNoConnects(
            Schematic sch,
            List<Vector2L> candidates,
            SchematicUuidSession uuids,
            CancellationToken cancellationToken)
        {
            if (candidates.Count == 0)
            {
                return;
            }
            // Every point that already carries a connection or marker is collected before any
            // no-connect is added.
            var occupied = new HashSet<Vector2L>();
            foreach (SchWire wire in sch.Wires)
            {
                occupied.Add(wire.Start);
                occupied.Add(wire.End);
            }
            foreach (SchJunction junction in sch.Junctions)
            {
                occupied.Add(junction.Position);
            }
            foreach (SchLabel label in sch.Labels)
            {
                occupied.Add(label.Position);
            }
            foreach (SchGlobalLabel label in sch.GlobalLabels)
            {
                occupied.Add(label.Position);
            }
            foreach (SchHierarchicalLabel label in sch.HierarchicalLabels)
            {
                occupied.Add(label.Position);
            }
            foreach (SchNoConnect nc in sch.NoConnects)
            {
                occupied.Add(nc.Position);
            }
            foreach (SchSymbol power in sch.Symbols.Where(s => s.LibId.StartsWith("power:", StringComparison.Ordinal)))
            {
                occupied.Add(power.Position);
            }
            // Adding to the occupied set both skips occupied points and drops repeated candidates,
            // so each point gets at most one no-connect.
            foreach (Vector2L point in candidates.Where(occupied.Add))
            {
                cancellationToken.ThrowIfCancellationRequested();
                sch.NoConnects.Add(new SchNoConnect
                {
                    Id = uuids.Next("child.no-connect"),
                    HasExplicitUuid = true,
                    Position = point,
                });
            }
        }

        /// KiCad prefixes auto-generated power flags with '#', regardless of library path.
        internal static bool IsPowerFlag(DesignPart part)
            => part.RefDes.StartsWith('#') || string.Equals(part.Value, "PWR_FLAG", StringComparison.Ordinal);

        /// <summary>
        /// Every call of this overload builds a new UUID session of its own.
        /// </summary>
        internal static void AddScopedLabel(
            Schematic sch, string net, Vector2L at, Vector2L outward,
            IReadOnlyDictionary<string, NetScope> scopes) =>
            AddScopedLabel(sch, net, at, outward, scopes,
                new SchematicUuidSession(default(Guid?), "compatibility.hierarchy.scoped-label"));

        /// <summary>
        /// Converts the pin's outward direction into orientation and justification, then adds the
        /// label at that pose.
        /// </summary>
        internal static void AddScopedLabel(
            Schematic sch, string net, Vector2L at, Vector2L outward,
            IReadOnlyDictionary<string, NetScope> scopes, SchematicUuidSession uuids)
        {
            (double orientation, TextJustifyH justifyH, TextJustifyV justifyV) =
                OutwardJustification(outward);
            AddScopedLabelAtPose(
                sch, net, at, orientation, justifyH, justifyV, scopes, uuids);
        }

        internal static void AddScopedLabelAtPose(
            Schematic sch, string net, Vector2L at,
            double orientation, TextJustifyH justifyH, TextJustifyV justifyV,
            IReadOnlyDictionary<string, NetScope> scopes) =>
            AddScopedLabelAtPose(
                sch, net, at, orientation, justifyH, justifyV, scopes,
                new SchematicUuidSession(default(Guid?), "compatibility.hierarchy.scoped-label-pose"));

        internal static void AddScopedLabelAtPose(
            Schematic sch, string net, Vector2L at,
            double orientation, TextJustifyH justifyH, TextJustifyV justifyV,
            IReadOnlyDictionary<string, NetScope> scopes, SchematicUuidSession uuids)
        {
            ArgumentNullException.ThrowIfNull(uuids);
            // Nets missing from the scope map are treated as local. Power nets become
            // bidirectional global labels, cross-sheet nets become input hierarchical labels, and
            // all other nets become local labels.
            NetKind kind = scopes.TryGetValue(net, out NetScope scope)
                ? scope.Kind
                : NetKind.Local;
            switch (kind)
            {
                case NetKind.Power:
                    sch.GlobalLabels.Add(new SchGlobalLabel
                    {
                        Id = uuids.Next("child.global-label"), HasExplicitUuid = true,
                        Name = net, Shape = LabelShape.Bidirectional, Position = at,
                        Orientation = orientation, JustifyH = justifyH, JustifyV = justifyV,
                        TextHeight = TextHeight, TextWidth = TextHeight,
                    });
                    break;
                case NetKind.CrossSheet:
                    sch.HierarchicalLabels.Add(new SchHierarchicalLabel
                    {
                        Id = uuids.Next("child.hierarchical-label"), HasExplicitUuid = true,
                        Name = net, Shape = LabelShape.Input, Position = at,
                        Orientation = orientation, JustifyH = justifyH, JustifyV = justifyV,
                        TextHeight = TextHeight, TextWidth = TextHeight,
                    });
                    break;
                default:
                    sch.Labels.Add(new SchLabel
                    {
                        Id = uuids.Next("child.local-label"), HasExplicitUuid = true,
                        Name = net, Position = at,
                        Orientation = orientation, JustifyH = justifyH, JustifyV = justifyV,
                        TextHeight = TextHeight, TextWidth = TextHeight,
                    });
                    break;
            }
        }

        /// <summary>
        /// Orientation is always 0. X is tested before Y, so a diagonal such as (1, 1) is treated
        /// as rightward, and a zero vector gets the same pose as a leftward one.
        /// </summary>
        private static (double Orientation, TextJustifyH JustifyH, TextJustifyV JustifyV) OutwardJustification(Vector2L outward)
        {
            if (outward.X > 0)
            {
                return (0, TextJustifyH.Left, TextJustifyV.Bottom);
            }
            if (outward.X < 0)
            {
                return (0, TextJustifyH.Right, TextJustifyV.Bottom);
            }
            if (outward.Y > 0)
            {
                return (0, TextJustifyH.Left, TextJustifyV.Top);
            }
            if (outward.Y < 0)
            {
                return (0, TextJustifyH.Left, TextJustifyV.Center);
            }
            return (0, TextJustifyH.Right, TextJustifyV.Bottom);
        }

        /// <summary>
        /// Places power flags on their rails: at the anchor recorded during block layout when one
        /// exists for the rail, otherwise in a row starting at (<paramref name="rowX"/>, <paramref name="rowY"/>).
        /// </summary>
        private static void PlacePowerFlags(
            Schematic sch,
            List<DesignPart> sheetParts,
            BoardDesign design,
            IReadOnlyDictionary<string, LibSymbol> libs,
            IReadOnlyDictionary<string, NetScope> scopes,
            string projectName, string rootPath,
            long rowX, long rowY,
            IReadOnlyList<PlannedFlagAnchor> flagAnchors,
            ICollection<string>? warnings,
            SchematicUuidSession uuids,
            CancellationToken cancellationToken)
        {
            // Flags are handled in reference order, so the fallback row is laid out
            // deterministically.
            var flags = sheetParts.Where(IsPowerFlag)
                .OrderBy(p => p.RefDes, StringComparer.Ordinal).ToList();
            if (flags.Count == 0)
            {
                return;
            }
            // Nets touched by the sheet's non-flag parts; a flag on any other rail is skipped.
            var localNets = new HashSet<string>(sheetParts.Where(p => !IsPowerFlag(p))
                .SelectMany(p => p.PinNets.Values), StringComparer.Ordinal);
            var pwrNets = SchematicCompiler.ComputePowerOutputNets(design, libs);
            Dictionary<string, PlannedFlagAnchor> anchorByNet = new(StringComparer.Ordinal);
            foreach (PlannedFlagAnchor anchor in flagAnchors)
            {
                // Only the first anchor recorded for each net is used.
                anchorByNet.TryAdd(anchor.Net, anchor);
            }
            // The flag symbol counts as available when it is in the library map or was already
            // copied into the sheet.
            var flagSymBuilt = libs.ContainsKey("power:PWR_FLAG") || sch.LibSymbols.ContainsKey("power:PWR_FLAG");
            // DrawPowerFlag needs a list; without a caller list its warnings go to a throwaway
            // one.
            var warn = warnings ?? [];
            long cursorX = rowX;
            foreach (DesignPart flag in flags)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Takes the flag's first pin net, or GND when the flag has no pin nets.
                string net = flag.PinNets.Values.FirstOrDefault() ?? "GND";
                // Skip checks run in order: rail unused on this sheet, rail already driven by a
                // power-output pin, flag symbol unavailable. Each skip adds its own warning.
                if (!localNets.Contains(net))
                {
                    warnings?.Add($"PWR_FLAG {flag.RefDes} skipped on '{sch.Title}': rail '{net}' is not used by any part on this sheet.");
                    continue;
                }
                if (pwrNets.Contains(net))
                {
                    warnings?.Add($"PWR_FLAG {flag.RefDes} skipped on '{sch.Title}': rail '{net}' is driven by a power-output pin.");
                    continue;
                }
                if (!flagSymBuilt)
                {
                    warnings?.Add($"PWR_FLAG symbol not harvested; rail '{net}' left undriven on '{sch.Title}'.");
                    continue;
                }

                if (libs.TryGetValue("power:PWR_FLAG", out LibSymbol? flagLib))
                {
                    EnsureLibSymbol(sch, "power:PWR_FLAG", flagLib);
                }

                if (anchorByNet.TryGetValue(net, out PlannedFlagAnchor anchor))
                {
                    // The count before drawing lets the code find the flag symbol this draw added
                    // among the symbols that follow.
                    int symbolsBefore = sch.Symbols.Count;
                    SchematicCompiler.DrawPowerFlagOnRail(
                        sch, flag, anchor.FlagOrigin, anchor.Orientation, anchor.RailPoint,
                        "power:PWR_FLAG", rootPath,
                        projectName, uuids);
                    SchSymbol? placedFlag = sch.Symbols.Skip(symbolsBefore)
                        .FirstOrDefault(s => s.LibId == "power:PWR_FLAG");
                    if (placedFlag is not null)
                    {
                        // Checks that the drawn flag really lands on the anchored rail; a mismatch
                        // is reported but the flag stays.
                        FlagAnchorRailFinding? faultyAnchor =
                            FlagAnchorRailGuard.Check(sch, placedFlag, anchor.Net);
                        if (faultyAnchor is not null && warnings is not null)
                        {
                            warnings.Add(
                                $"PWR_FLAG {flag.RefDes} on '{sch.Title}' was anchored to rail '{faultyAnchor.Net}' " +
                                $"but drawn on '{faultyAnchor.ActualNet ?? "no net"}'.");
                        }
                    }
                }
                else
                {
                    // No anchor for this rail, so the flag goes into the row at the cursor.
                    string powerLibId = "power:" + net;
                    if (libs.TryGetValue(powerLibId, out LibSymbol? powerSym))
                    {
                        EnsureLibSymbol(sch, powerLibId, powerSym);
                    }
                    // Records whether a rail-named power symbol is available; when it is not, the
                    // label the fallback draw adds is rescoped afterwards.
                    bool geometrySymbolBuilt = libs.ContainsKey(powerLibId)
                        || sch.LibSymbols.ContainsKey(powerLibId);
                    // Labels added after this count belong to the flag about to be drawn.
                    int labelsBefore = sch.Labels.Count;
                    SchematicCompiler.DrawPowerFlag(
                        sch, flag, new Vector2L(SnapUp(cursorX), rowY), "power:PWR_FLAG",
                        libs, rootPath, projectName, warn, false, uuids);
                    if (!geometrySymbolBuilt)
                    {
                        RescopeFallbackFlagLabel(sch, net, scopes, labelsBefore, uuids);
                    }
                    // Each fallback flag moves the row 203,200 to the right, which is eight
                    // 100-mil grid cells.
                    cursorX = SnapUp(cursorX + 203_200);
                }
            }
        }

        /// Re-emits the local label a fallback flag drew for <paramref name="rail"/> with the
        /// rail's own scope (global for power rails, hierarchical for cross-sheet rails).
        private static void RescopeFallbackFlagLabel(
            Schematic sch, string rail,
            IReadOnlyDictionary<string, NetScope> scopes, int labelsBefore,
            SchematicUuidSession uuids)
        {
            // Rails that are local or missing from the scope map keep the label that was drawn.
            if (!scopes.TryGetValue(rail, out NetScope scope) || scope.Kind == NetKind.Local)
            {
                return;
            }
            // Searches backward through the labels added since labelsBefore and replaces only the
            // newest one matching the rail. The upward direction (0, 1) gives a left- and
            // top-justified pose.
            for (int at = sch.Labels.Count - 1; at >= labelsBefore; at--)
            {
                if (string.Equals(sch.Labels[at].Name, rail, StringComparison.Ordinal))
                {
                    Vector2L position = sch.Labels[at].Position;
                    sch.Labels.RemoveAt(at);
                    AddScopedLabel(
                        sch, rail, position, new Vector2L(0, 1), scopes, uuids);
                    return;
                }
            }
        }

        /// <summary>
        /// Lays out the block on the starting page. On frame overflow it retries once on the
        /// smallest larger page that fits the measured extent. Outcomes other than Placed return
        /// false. extent always holds the first attempt's measurement.
        /// </summary>
        private static bool TryLayoutBlockWithGrowth(
            Schematic sch,
            string sheetName,
            IReadOnlyList<DesignPart> parts,
            IReadOnlyDictionary<string, LibSymbol> libs,
            IReadOnlyDictionary<string, NetScope> scopes,
            string startPaper,
            string projectName,
            string rootPath,
            ICollection<string>? warnings,
            List<PlannedFlagAnchor> flagAnchors,
            SchematicUuidSession uuids,
            CancellationToken cancellationToken,
            out Box2L extent)
        {
            cancellationToken.ThrowIfCancellationRequested();
            sch.Paper = startPaper;
            // Cleared before each attempt so anchors from a failed layout are never used for
            // flags.
            flagAnchors.Clear();
            var outcome = SheetBlockLayout.Layout(
                sch, sheetName, parts, libs, scopes,
                SchematicGeometry.Build(sch).SheetFrame,
                projectName, rootPath, warnings, flagAnchors, uuids, cancellationToken, out extent);
            bool placed = outcome == BlockLayoutOutcome.Placed;

            // When no larger page fits, grownPaper is null and the result stays false.
            if (outcome == BlockLayoutOutcome.FrameOverflow)
            {
                string? grownPaper = SmallestPageFitting(sch, extent, startPaper);
                if (grownPaper is not null)
                {
                    sch.Paper = grownPaper;
                    flagAnchors.Clear();
                    Box2L retryExtent;
                    var retry = SheetBlockLayout.Layout(
                        sch, sheetName, parts, libs, scopes,
                        SchematicGeometry.Build(sch).SheetFrame,
                        projectName, rootPath, warnings, flagAnchors, uuids, cancellationToken, out retryExtent);
                    // Throws when the grown page overflows too, instead of falling back in
                    // silence.
                    EnsureGrowthPremiseHeld(sheetName, grownPaper, extent, retry, retryExtent);
                    placed = retry == BlockLayoutOutcome.Placed;
                }
            }

            // On failure the paper goes back to the start page. Only frame overflow adds a
            // warning; other failed outcomes add none.
            if (!placed)
            {
                sch.Paper = startPaper;
                if (outcome == BlockLayoutOutcome.FrameOverflow && warnings is not null)
                {
                    warnings.Add(string.Create(CultureInfo.InvariantCulture,
                        $"Sheet '{sheetName}': block layout ({extent.Size.X} x {extent.Size.Y} IU) exceeds the " +
                        $"usable frame of every page up to A0; using grid fallback on {startPaper}."));
                }
            }
            return placed;
        }

        /// <summary>
        /// Walks the legacy page list, skipping ISO-sized entries. It ignores entries up to and
        /// including afterPaper and returns the first later page whose frame fits the extent. When
        /// afterPaper is not reached among the non-ISO entries, nothing fits and null is returned.
        /// The finally block restores the paper whatever the result.
        /// </summary>
        private static string? SmallestPageFitting(Schematic sch, Box2L extent, string? afterPaper)
        {
            string originalPaper = sch.Paper;
            try
            {
                bool passedStart = false;
                foreach ((string name, bool isoSizing) in SchematicCompiler.LegacyAutosizePages)
                {
                    if (isoSizing)
                    {
                        continue;
                    }
                    if (!passedStart)
                    {
                        passedStart = string.Equals(name, afterPaper, StringComparison.Ordinal);
                        continue;
                    }
                    sch.Paper = name;
                    if (SheetBlockLayout.FitsFrame(extent, SchematicGeometry.Build(sch).SheetFrame))
                    {
                        return name;
                    }
                }
                return null;
            }
            finally
            {
                sch.Paper = originalPaper;
            }
        }

        /// <summary>
        /// Per-IC caps are placed here only when they were not merged into the block. Per-rail caps
        /// are made only on a sheet named exactly "Power", each taking a new reference from the
        /// allocator.
        /// </summary>
        private static void PlaceDecouplingCaps(
            Schematic sch,
            string sheetName,
            DecouplingPlan decoupling,
            IReadOnlyList<DesignPart> perIcCaps,
            bool perIcMerged,
            IReadOnlyDictionary<string, NetScope> scopes,
            IReadOnlyDictionary<string, LibSymbol> libs,
            string projectName,
            string rootPath,
            ref Vector2L capCell,
            long contentLeft, long contentTop, long contentRight, long contentBottom,
            HashSet<(string, Vector2L)> placedPoints,
            CapRefAllocator caps,
            ICollection<string>? warnings,
            ref bool overflowWarned,
            List<Vector2L> ncCandidates,
            SchematicUuidSession uuids,
            CancellationToken cancellationToken)
        {
            if (!libs.TryGetValue(CapacitorLibId, out LibSymbol capLib))
            {
                return;
            }

            if (!perIcMerged)
            {
                foreach (DesignPart capPart in perIcCaps)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    PlaceCap(sch, capLib, capPart, ref capCell, contentLeft, contentTop, contentRight, contentBottom,
                        scopes, projectName, rootPath, placedPoints, sheetName, warnings, ref overflowWarned, ncCandidates,
                        uuids);
                }
            }

            foreach (DecouplingItem item in decoupling.PerRail.Where(i => !i.Satisfied))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!string.Equals(sheetName, "Power", StringComparison.Ordinal))
                {
                    continue;
                }
                // For per-rail items the target is used directly as the rail net.
                var capPart = BuildCapPart(caps, item.Target, item);
                PlaceCap(sch, capLib, capPart, ref capCell, contentLeft, contentTop, contentRight, contentBottom,
                    scopes, projectName, rootPath, placedPoints, sheetName, warnings, ref overflowWarned, ncCandidates,
                    uuids);
            }
        }

        /// <summary>
        /// Stacks caps down one column using the same bottom-wrap and right-edge rules as
        /// PackParts. capCell is passed by reference, so each cap continues where the previous one
        /// ended.
        /// </summary>
        private static void PlaceCap(
            Schematic sch, LibSymbol capLib, DesignPart cap,
            ref Vector2L capCell,
            long contentLeft, long contentTop, long contentRight, long contentBottom,
            IReadOnlyDictionary<string, NetScope> scopes, string projectName, string rootPath,
            HashSet<(string, Vector2L)> placedPoints,
            string sheetName,
            ICollection<string>? warnings,
            ref bool overflowWarned,
            List<Vector2L> ncCandidates,
            SchematicUuidSession uuids)
        {
            (Vector2L capBoxOffset, Vector2L capSize) = MeasureFullBox(cap, capLib, projectName);
            if (capCell.Y != contentTop && capCell.Y + capSize.Y > contentBottom)
            {
                // The cap column wraps by this cap's snapped width plus ColumnGap; label widths
                // are not considered here.
                capCell = new Vector2L(capCell.X + SnapUp(capSize.X) + ColumnGap, contentTop);
            }
            if (capCell.X + capSize.X > contentRight)
            {
                WarnOverflow(warnings, sheetName, ref overflowWarned);
                capCell = new Vector2L(contentLeft, capCell.Y);
            }
            // Puts the cap box's top-left corner at the cell, in the same way as packed parts.
            var capPos = new Vector2L(SnapUp(capCell.X - capBoxOffset.X), SnapUp(capCell.Y - capBoxOffset.Y));
            EnsureLibSymbol(sch, CapacitorLibId, capLib);
            var capSym = PartRealizer.Realize(sch, cap, capLib, capPos, 0, MirrorDirection.None, rootPath, projectName, uuids);
            PlaceScopedLabels(sch, capSym, cap.PinNets, scopes, placedPoints, ncCandidates, uuids);
            capCell = new Vector2L(capCell.X, capCell.Y + SnapUp(capSize.Y + Margin));
        }

        /// <summary>
        /// The pin name is tried before the pin number. Synthesized caps key their nets by "1" and
        /// "2", so they match by number when the names do not.
        /// </summary>
        private static string? ResolveNet(IReadOnlyDictionary<string, string> pinNets, QualityPin pin)
        {
            if (!string.IsNullOrEmpty(pin.PinName) && pinNets.TryGetValue(pin.PinName, out string? byName))
            {
                return byName;
            }
            if (!string.IsNullOrEmpty(pin.PinNumber) && pinNets.TryGetValue(pin.PinNumber, out string? byNumber))
            {
                return byNumber;
            }
            return null;
        }

        private static bool TargetIsOnSheet(string target, SheetPartition partition, string sheetName)
        {
            return partition.PartsOn(sheetName)
                .Any(refDes => string.Equals(refDes, target, StringComparison.Ordinal));
        }

        /// <summary>
        /// Returns the first of the target's pin nets that is a design power net and does not
        /// contain "GND" in any case. The result depends on the order of the PinNets values, and it
        /// is null when the part or such a net is missing.
        /// </summary>
        private static string? RailForTarget(string target, BoardDesign design)
        {
            DesignPart? part = design.Parts
                .FirstOrDefault(p => string.Equals(p.RefDes, target, StringComparison.Ordinal));
            if (part is null)
            {
                return null;
            }
            var powerNets = new HashSet<string>(design.PowerNets, StringComparer.Ordinal);
            return part.PinNets.Values
                .FirstOrDefault(net => powerNets.Contains(net) && !net.Contains("GND", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Prefers the first non-GND power net, then any power net, then "VCC" when the design
        /// lists none.
        /// </summary>
        private static string FirstPowerNet(BoardDesign design)
        {
            return design.PowerNets.FirstOrDefault(n => !n.Contains("GND", StringComparison.OrdinalIgnoreCase))
                ?? design.PowerNets.FirstOrDefault()
                ?? "VCC";
        }

        /// <summary>
        /// Returns the first token that starts with a digit and contains an F in either case. "10uF
        /// X7R" gives "10uF", but "100 nF" gives the default, because "100" has no F and "nF" does
        /// not start with a digit.
        /// </summary>
        private static string ParseCapValue(string description)
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                return "100nF";
            }
            foreach (string token in description.Split(new[] { ' ', ',', ';', '(', ')' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (token.Length > 0 && char.IsDigit(token[0])
                    && (token.Contains('F', StringComparison.OrdinalIgnoreCase)
                        || token.Contains("uF", StringComparison.OrdinalIgnoreCase)))
                {
                    return token;
                }
            }
            return "100nF";
        }
    }
}
