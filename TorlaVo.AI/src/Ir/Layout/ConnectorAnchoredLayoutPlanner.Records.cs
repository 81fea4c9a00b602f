/*
 * Nested types for the planner's layout passes: a foreign pin hit with a positional deconstructor,
 * measured blocks packed into columns and shelves, and per-instance state for channel and template
 * realization. Every dictionary here uses ordinal comparison, so instance names and signatures
 * match case-sensitively, character for character.
 */
namespace TorlaVo.AI.Ir.Layout;

using Intent;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using Engine;

public sealed partial class ConnectorAnchoredLayoutPlanner
{
    private readonly partial record struct ForeignPinHit : IEquatable<ForeignPinHit>
    {
        /// <summary>
        /// Lets a hit be unpacked positionally into four variables, in the order RefDes, PinKey,
        /// Net, Position.
        /// </summary>
        public void Deconstruct(out string RefDes, out string PinKey, out string Net, out Vector2L Position)
        {
            RefDes = this.RefDes;
            PinKey = this.PinKey;
            Net = this.Net;
            Position = this.Position;
        }
    }

    /// <summary>One designer-declared support-owner sharing relationship: a support partial whose
    /// circuit has a connection referencing instances of two distinct block owners.</summary>
    private readonly record struct SupportOwnerRelationship(
        string SupportInstance,
        string FirstOwnerInstance,
        string SecondOwnerInstance);

    internal readonly record struct MeasuredBlock(
        string Instance,
        IReadOnlyList<DesignPart> Block,
        long Width,
        long Height,
        long YOffset);

    /// <summary>
    /// Width is fixed when the column is created, but Height has a setter and Blocks is a mutable
    /// list, so a column can still change after construction.
    /// </summary>
    internal sealed record PackedColumn(List<MeasuredBlock> Blocks, long Width)
    {
        public long Height { get; set; }
    }

    internal sealed record PackedShelf(List<PackedColumn> Columns, long Height);

    /// <summary>
    /// Relates a member instance to its canonical instance: the canonical parts and nets act as
    /// keys for finding the member's own part or net.
    /// </summary>
    private sealed record ChannelMemberRealization(
        string CanonicalInstance,
        IReadOnlyList<DesignPart> CanonicalParts,
        IReadOnlyDictionary<string, DesignPart> MemberPartByCanonicalRef,
        IReadOnlyDictionary<string, string> MemberNetByCanonicalNet);

    private sealed class ChannelRealizationState
    {
        public Dictionary<string, ChannelMemberRealization> ByInstance { get; } =
            new(StringComparer.Ordinal);

        public Dictionary<string, LayoutFragment> CanonicalFragments { get; } =
            new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Pairs a channel-style member realization with the sibling-template signature it was grouped
    /// under.
    /// </summary>
    private sealed record TemplateMemberRealization(
        string Signature,
        ChannelMemberRealization Member);

    private sealed class TemplateRealizationState
    {
        public TemplateRealizationState(IBlockTemplateStrategy strategy)
        {
            Strategy = strategy;
        }

        public IBlockTemplateStrategy Strategy { get; }

        public Dictionary<string, TemplateMemberRealization> ByInstance { get; } =
            new(StringComparer.Ordinal);

        /// <summary>The realized fragment for each unique sibling-template signature,
        /// cached so one sibling template is strategy-realized ONCE (the others copy it).</summary>
        public Dictionary<string, LayoutFragment> TemplatedFragments { get; } =
            new(StringComparer.Ordinal);
    }
}
