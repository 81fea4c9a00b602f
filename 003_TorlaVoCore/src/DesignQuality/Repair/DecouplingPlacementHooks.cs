using System;
using System.Collections.Generic;
using System.Linq;
using TorlaVo.Core.DesignQuality.Layout;
using TorlaVo.Core.Graph;
using TorlaVo.Core.Graph.Evaluation;
using TorlaVo.Core.Graph.Geometry;
using TorlaVo.Core.Graph.Nets;

namespace TorlaVo.Core.DesignQuality.Repair;

/// <summary>
/// A chosen IC power/ground pin and the decoupling capacitor(s) assigned to it
/// — one entry of the vision model's design-intent manifest.
/// </summary>
/// <param name="Ic">IC reference designator (e.g. <c>"U1"</c>).</param>
/// <param name="Pin">Power/ground pin number on the IC (e.g. <c>"1"</c>).</param>
/// <param name="Caps">Capacitor reference designators assigned to that pin; in
/// practice one per assignment (the nearest-unassigned capacitor per pin is
/// chosen before building these).</param>
public sealed record DecouplingAssignment(
    string Ic,
    string Pin,
    IReadOnlyList<string> Caps)
{
    /// <summary>
    /// The zero-based <c>schematic.json</c> <c>units</c> index of
    /// the IC's schematic symbol instance, when the manifest names one. The
    /// instance is between-siblings-unique within a schematic page
    /// (<c>LayoutChecks.DuplicateReferenceDesignator</c>), so <c>(Ic, Pin, Unit)</c>
    /// pins one exact chip / pin regardless of how <c>Ic</c> or <c>Pin</c> rendering
    /// shifts. Ignored — a <c>(Ic, Pin)</c> match is used unchanged — when the
    /// manifest omits it (resolver and manifests that predate it); it is a
    /// <c>tryPlace</c>-time guard, not part of rendering-anchored assignment recovery.
    /// The value is a manifest promise that the displayed ordinal is the zero-based
    /// unit slot, not a raw UUID or KiCad one-based symbol ordinal.
    /// </summary>
    public int? Unit { get; init; }

    /// <summary>
    /// Unit is left out, so two assignments that differ only in Unit print alike. For example, Ic
    /// "U1", Pin "1" and Caps ["C3", "C4"] give "U1.1 &lt;- C3, C4", and empty Caps give "U1.1
    /// &lt;- ".
    /// </summary>
    public override string ToString() => $"{Ic}.{Pin} <- {string.Join(", ", Caps)}";
}

/// <summary>Thrown by <see cref="DecouplingPlacement.Recover"/> when the
/// manifest omitted <c>assumedRotation</c> and the rendering's orientation
/// cannot be settled from what is rendered alone (several rotations tie on
/// overlap). Repair callers catch it as the definite
/// "<c>ambiguous-orientation-anchors</c>" outcome: they retry with an inferred
/// orientation and downgrade the page to advisory if that resolves it;
/// record-check/score uses the non-repairing
/// <c>DesignQualityEngine.TryRecoverDecouplingAssignments</c> entry point and
/// records advisory evidence instead of throwing.</summary>
public sealed class DecouplingRedrawAttachmentException : Exception
{
    /// <summary>
    /// The base class supplies its generic message, so catchers that key on this type still get a
    /// usable Message.
    /// </summary>
    public DecouplingRedrawAttachmentException()
    {
    }

    /// <summary>
    /// Message-only shape for when there is no underlying exception to chain.
    /// </summary>
    public DecouplingRedrawAttachmentException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying failure as InnerException when an attachment error is rethrown under
    /// this type.
    /// </summary>
    public DecouplingRedrawAttachmentException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

/// <summary>
/// Thrown — and replaces the raw <see cref="GraphRedrawRefusedException"/> from
/// the chosen strategy — when the redrawn page cannot be proven to carry the
/// upstream net wiring the manifest's assignments describe (see
/// <see cref="DecouplingPlacement.BuildRedrawnPageEvidence"/>), or when route-cap
/// continuity cannot be proven against the manifest-described decoupling place / net-add set
/// (see <see cref="DecouplingPlacement.ProveRoutePlaceContinuity"/> /
/// <see cref="DecouplingPlacement.ProveAbstainedRoutePlaceContinuity"/>).
/// Two shapes deliberately share this
/// exception type:
/// (1) proof FAILURE — which is exactly what happens when an automated
/// re-attachment strategy wires the wrong pins; Layer A's
/// <c>manifest-wiring-unproven</c> / <c>manifest-satisfaction-unproven</c> findings (which
/// repair's post-check runs next and which names the actionable workflow
/// outcome) fire on a page with no redrawn source at all, so nothing needs a
/// credit refusal;
/// (2) proof ABSTENTION — attachment and manifest wiring evidence were settled,
/// but heterogeneous/query-time read capacity still hides after-the-redraw
/// credit evidence (e.g. a power net with a Query-time Requirement boundary
/// bundled with a <c>Core</c> one). Raw <c>GraphRedrawRefusedException</c>/
/// <c>GraphRedrawRequiresManualDecisionException</c> are LINE-KEYED and
/// its <c>DiscoveredLines</c> carries NO net context, so it cannot honestly name a
/// NET. The decoupling-specific finding
/// [<see cref="DecouplingEvidenceAbstentionKind.SatisfactionUnproven"/>,
/// <c>decoupling-satisfaction-unproven</c>] and its net-named detail live on the
/// exception at this two-phase abstention sites only. Repair's outer catch wraps
/// it into a loud non-zero exit with that ONE specific diagnostic (NOTE 20) —
/// "the automatic repair cannot prove the result holds", never a raw
/// snapshot dump. [record-check]/score classify the quality-record
/// post-check separately. (Supply continuity remains PRIMARY outside repair's
/// advisory-evidence exception; authority-preconditions proof failures and
/// inline UNSAT power/reference use <see cref="DecouplingRedrawAbstainedException"/>
/// and advisory record-check surfacing instead.)</summary>
public sealed class DecouplingRedrawAbstainedException : Exception
{
    /// <summary>
    /// Message-only shape; Kind stays at its default, as for the general proof-abstention throws.
    /// </summary>
    public DecouplingRedrawAbstainedException(string message) : base(message)
    {
    }

    /// <summary>
    /// A refusal shape with no structured discovered-line evidence — used by the whole-page
    /// UnsatCore-degraded refusal.
    /// </summary>
    public DecouplingRedrawAbstainedException()
    {
    }

    /// <summary>
    /// Keeps the caught exception as InnerException, so the original cause and stack trace survive
    /// the wrap; Kind stays at its default.
    /// </summary>
    public DecouplingRedrawAbstainedException(string message, Exception inner)
        : base(message, inner)
    {
    }

    /// <summary>
    /// Only this constructor sets Kind. Every other constructor leaves it at its type's default
    /// value, so readers cannot tell an unset Kind from one explicitly set to that default.
    /// </summary>
    public DecouplingRedrawAbstainedException(string message, RedrawAbstainKind kind)
        : base(message) => Kind = kind;

    /// <summary>
    /// Snapshot-agnostic kind, set only at the line-evidence → throw-site mapping
    /// (<c>TryRedrawWith</c>, the graph-path refusal/honesty catches, and the UnsatCore
    /// degraded catch). Left at its default at the whole-page UnsatCore-degraded construction and the
    /// general-class proof-abstention constructions.
    /// </summary>
    public RedrawAbstainKind Kind { get; }
}
