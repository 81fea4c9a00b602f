using System;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad.AI;

/// <summary>
/// Value equality covers every member; unset CreatedAt stays default(DateTimeOffset).
/// </summary>
public sealed partial record CompanionProposal(
    Guid Id,
    Guid TaskId,
    DesignProposal Design,
    long AccessRevision = 0,
    bool RequiresUserReview = false,
    DateTimeOffset CreatedAt = default,
    long Sequence = 0);
