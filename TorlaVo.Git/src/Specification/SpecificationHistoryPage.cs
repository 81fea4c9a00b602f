/*
 * Immutable record grouping a draft commit id, a read-only list of checkpoints and a continuation
 * value.
 */
using System.Collections.Generic;
using TorlaVo.Specification;

namespace TorlaVo.Git.Specification;

public sealed record SpecificationHistoryPage( string DraftCommit, IReadOnlyList<SpecificationCheckpoint> Entries, SpecificationHistoryContinuation Continuation );
