/*
 * Enumerates the two schematic review modes, Seeded and Blind.
 */
namespace TorlaVo.AI.Acceptance.Review;

public enum ReviewMode { Seeded, Blind }
