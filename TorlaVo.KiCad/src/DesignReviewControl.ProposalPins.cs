using Avalonia.Controls;
using TorlaVo.Core.Geometry;
using TorlaVo.KiCad.Engineering;
using TorlaVo.Simulation;

namespace TorlaVo.KiCad;

public sealed partial class DesignReviewControl : Control
{
    /// <summary>Marks the changed pins of a proposal when this view shows the matching snapshot; false when none can be shown.</summary>
    public bool ShowProposalPinChanges(IReadOnlyList<ProposalPinElectricalTypeChange> changes, ProposalPinElectricalTypeChange selected,
        string contentHash, bool after, Box2L? bounds)
    {
        _markers.Clear();
        if (_snapshot?.ContentHash != contentHash) { InvalidateVisual(); return false; }
        var selectedPin = after ? selected.AfterPinPosition : selected.BeforePinPosition;
        foreach (var change in changes)
            if ((after ? change.AfterPinPosition : change.BeforePinPosition) is { } pin) _markers.Add(pin);
        if (bounds is { } box) FrameBox(box); else InvalidateVisual();
        return selectedPin is not null;
    }
}
