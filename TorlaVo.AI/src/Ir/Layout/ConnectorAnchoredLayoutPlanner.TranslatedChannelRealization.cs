/*
 * Copies planned schematic items for one channel member by shifting their coordinates by a fixed
 * (DeltaX, DeltaY) offset and swapping canonical net names and part references for the member's
 * own, using the lookup maps carried by Member.
 */
using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Ir.Layout;

public sealed partial class ConnectorAnchoredLayoutPlanner
{
    private sealed record TranslatedChannelRealization(
        long DeltaX,
        long DeltaY,
        ChannelMemberRealization Member)
    {
        /// <summary>
        /// Adds the offset componentwise in long arithmetic; for example (10, 5) with DeltaX 100
        /// and DeltaY -20 becomes (110, -15).
        /// </summary>
        private Vector2L Translate(Vector2L p) => new(p.X + DeltaX, p.Y + DeltaY);

        /// <summary>
        /// A net with no entry in the member map is returned unchanged rather than treated as an
        /// error.
        /// </summary>
        private string CanonicalNet(string net) =>
            Member.MemberNetByCanonicalNet.GetValueOrDefault(net, net);

        /// <summary>
        /// The part is looked up with the indexer rather than GetValueOrDefault, so unlike nets
        /// there is no pass-through fallback for an unmapped reference designator.
        /// </summary>
        private PlacedSymbol TranslatePlacedSymbol(PlacedSymbol s) =>
            s with
            {
                Part = Member.MemberPartByCanonicalRef[s.Part.RefDes],
                Position = Translate(s.Position)
            };

        /// <summary>
        /// A null net stays null; only named nets are remapped.
        /// </summary>
        private PlannedWire TranslateWire(PlannedWire w) =>
            w with
            {
                Start = Translate(w.Start),
                End = Translate(w.End),
                Net = w.Net is null ? null : CanonicalNet(w.Net)
            };

        /// <summary>
        /// Only the position is shifted; other fields are copied unchanged by the with expression.
        /// </summary>
        private PlannedJunction TranslateJunction(PlannedJunction j) =>
            j with { Position = Translate(j.Position) };

        private PlannedPowerSymbol TranslatePowerSymbol(PlannedPowerSymbol p) =>
            p with { Net = CanonicalNet(p.Net), At = Translate(p.At) };

        private PlannedBoundaryLabel TranslateBoundary(PlannedBoundaryLabel b) =>
            b with { Net = CanonicalNet(b.Net), At = Translate(b.At) };

        /// <summary>
        /// The flag origin and its rail point move by the same offset, so their relative placement
        /// is preserved.
        /// </summary>
        private PlannedFlagAnchor TranslateFlagAnchor(PlannedFlagAnchor f) =>
            f with
            {
                Net = CanonicalNet(f.Net),
                FlagOrigin = Translate(f.FlagOrigin),
                RailPoint = Translate(f.RailPoint)
            };

        private PlannedLabel TranslateLabel(PlannedLabel l) =>
            l with
            {
                Net = CanonicalNet(l.Net),
                Position = Translate(l.Position)
            };

        private PlannedNoConnect TranslateNoConnect(PlannedNoConnect n) =>
            n with { Position = Translate(n.Position) };
    }
    internal enum ChannelFillOrder
    {
        ByColumn,
        ByRow
    }
}
