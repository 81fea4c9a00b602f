namespace TorlaVo.Core.DesignQuality.Repair;

/// <summary>Why a decoupling redraw abstained, independent of the snapshot it ran on.</summary>
public enum RedrawAbstainKind
{
    /// <summary>No specific reason was recorded (the whole-page and general proof abstentions).</summary>
    Unspecified,

    /// <summary>The line evidence for an assignment refused it.</summary>
    LineEvidenceRefusal,

    /// <summary>The graph path refused the redraw.</summary>
    GraphRefusal,

    /// <summary>The graph path could not show the redraw without hiding a change.</summary>
    HonestyCheck,

    /// <summary>The placement solver's unsatisfiable core was degraded.</summary>
    UnsatCoreDegraded
}
