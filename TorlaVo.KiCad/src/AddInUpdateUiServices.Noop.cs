using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

public sealed partial class AddInUpdateUiServices
{
    /// <summary>
    /// Services that reach no update server and install nothing: every check, download and
    /// installation fails with a message, until the window is given the real services.
    /// </summary>
    public static AddInUpdateUiServices CreateNoop() => new()
    {
        Check = (_, _, _, _) => Task.FromException<AddInRelease>(new PluginException("Add-in update checks are not configured.")),
        Download = (_, _, _, _, _) => Task.FromException<VerifiedAddInPackage>(new PluginException("Add-in update downloads are not configured.")),
        InstallationBlocker = (_, _) => Task.FromResult<string?>("Automatic installation is not configured."),
        PrepareInstallation = (_, _, _, _, _) => Task.FromException<AddInInstallLaunch>(new PluginException("Automatic installation is not configured.")),
    };
}
