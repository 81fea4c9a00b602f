/*
 * Immutable positional record holding five values, compared by value rather than by reference.
 */
using System;

namespace TorlaVo.KiCad.Core;

public sealed record ComponentIndexRequestResponse(
    int SchemaVersion,
    Guid ProjectId,
    Guid JobId,
    long AcceptedGeneration,
    ComponentIndexStatus Status);
