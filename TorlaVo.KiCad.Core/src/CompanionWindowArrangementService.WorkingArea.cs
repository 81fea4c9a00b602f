namespace TorlaVo.KiCad.Core;

public partial interface ICompanionWindowArrangementService
{
    /// <summary>
    /// The work area (the monitor less its taskbars) of the monitor holding, or nearest to, the
    /// window; null where window arrangement is not supported.
    /// </summary>
    WindowPixelRect? WorkingAreaContaining(nint handle);
}

public sealed partial class CompanionWindowArrangementService
{
    public WindowPixelRect? WorkingAreaContaining(nint handle) =>
        _platform.IsSupported ? _platform.GetMonitor(handle).WorkArea : null;
}
