/*
 * Maps each task access mode to a display label and to three nested permissions: AskForApproval,
 * Automatic and FullAccess allow changes, only Automatic and FullAccess apply them automatically,
 * and only FullAccess runs external tools unattended.
 */
namespace TorlaVo.KiCad.Core.Companion;

public static class CompanionAccessPolicy
{
    /// <summary>
    /// A value outside the four named modes, such as a cast integer, throws instead of getting a
    /// label.
    /// </summary>
    public static string Label(CompanionAccessMode mode) => mode switch
    {
        CompanionAccessMode.ReadOnly => "Read only",
        CompanionAccessMode.AskForApproval => "Ask for approval",
        CompanionAccessMode.Automatic => "Automatic",
        CompanionAccessMode.FullAccess => "Full access",
        _ => throw new PluginException("Choose a supported task access mode.")
    };

    public static bool AllowsChanges(CompanionAccessMode mode) => mode is CompanionAccessMode.AskForApproval or CompanionAccessMode.Automatic or CompanionAccessMode.FullAccess;

    public static bool AllowsAutomaticApply(CompanionAccessMode mode) => mode is CompanionAccessMode.Automatic or CompanionAccessMode.FullAccess;

    public static bool AllowsUnattendedExternalTools(CompanionAccessMode mode) => mode is CompanionAccessMode.FullAccess;
}
