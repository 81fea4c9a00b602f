/*
 * Classifies a gate finding as either advisory or blocking.
 */
namespace TorlaVo.AI.Acceptance;

public enum GateFindingDisposition
{
    Advisory,
    Blocking
}
