/*
 * Immutable record tying a commit and its parent to a design revision.
 */
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Git.Specification;

public sealed record SpecificationCheckpoint( string CommitId, string ParentCommitId, long Revision, DesignRevisionHash RevisionHash, bool WasNoOp );
