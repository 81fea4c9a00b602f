namespace TorlaVo.Core.Power.Requirements;

/// <summary>Where the board draws its input power from.</summary>
public enum PowerSourceKind
{
    /// <summary>
    /// Unknown is zero, so an unset power source reads as Unknown.
    /// </summary>
    Unknown,
    Usb,
    Battery,
    DcJack,
    Adapter,

    /// <summary>A wall supply whose net names neither USB nor a battery.</summary>
    Mains
}
