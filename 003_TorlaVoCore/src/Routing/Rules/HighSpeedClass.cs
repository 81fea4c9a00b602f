/*
 * High-speed signal classes of a net, each with a fixed number.
 */
namespace TorlaVo.Core.Routing.Rules;

/// <summary>
/// High-speed signal classes of a net.
/// </summary>
public enum HighSpeedClass
{
    /// <summary>
    /// The explicit values run from None at 0 to AntennaFeed at 10, so adding a member elsewhere
    /// does not renumber the others.
    /// </summary>
    None                 = 0,
    GeneralDigital       = 1,
    Clock                = 2,
    HighSpeedSingleEnded = 3,
    Differential         = 4,
    DDR                  = 5,
    PCIe                 = 6,
    USB                  = 7,
    Ethernet             = 8,
    RF                   = 9,
    AntennaFeed          = 10,
}
