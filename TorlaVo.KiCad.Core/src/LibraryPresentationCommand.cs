/*
 * Immutable value-equal record grouping a request's account, optional organization and project,
 * component, revision and keys.
 */
using System;

namespace TorlaVo.KiCad.Core;

public sealed record LibraryPresentationCommand(
    string AccountId,
    int? OrganizationId,
    Guid? ProjectId,
    Guid ComponentId,
    Guid RevisionId,
    string ContentKey,
    string IdempotencyKey);
