/*
 * Holds a readiness verdict for one revision, with the content key and validator version it rests
 * on.
 */
using System;

namespace TorlaVo.KiCad.Core;

public sealed record LibraryRevisionReadinessEvidence(
    Guid RevisionId,
    string ContentKey,
    string ValidatorVersion,
    string EngineeringFingerprint,
    bool IsReady);
