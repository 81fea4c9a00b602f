/*
 * Holds one image pair's details: which side is human, source sheets, swap and duplicate links,
 * image hashes.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TorlaVo.Core.DesignQuality.Judging;

/// <summary>
/// Positional record whose equality compares all nine fields by value.
/// </summary>
public sealed record JudgePrivatePairRecord(
    string PairId,
    bool AIsHuman,
    string CircuitId,
    string GeneratedSheetName,
    string HumanSheetPath,
    string DuplicateOf,
    bool Swapped,
    string ImageASha256,
    string ImageBSha256);
