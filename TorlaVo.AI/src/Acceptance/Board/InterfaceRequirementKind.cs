/*
 * Lists the interface requirement kinds: connector, ESD, LED or Unknown.
 */
namespace TorlaVo.AI.Acceptance.Board;

public enum InterfaceRequirementKind
{
    Connector,
    Esd,
    Led,
    Unknown
}
