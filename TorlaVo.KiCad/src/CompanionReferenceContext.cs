/*
 * Keeps one task's reference names as a case-insensitive frozen set, resolves typed text to the
 * stored spelling, and forwards navigation requests with this task's id attached.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad;

/// <summary>
/// Holds the reference set of one task and routes navigation to a reference of that task.
/// </summary>
public sealed class CompanionReferenceContext
{
    private readonly FrozenSet<string> _references;
    private readonly Action<Guid, string, DesignKind?> _navigate;

    public CompanionReferenceContext(
        Guid taskId,
        IReadOnlySet<string> references,
        Action<Guid, string, DesignKind?> navigate)
    {
        TaskId = taskId;
        // The set is copied once at construction. With OrdinalIgnoreCase, "R1" and "r1" match each
        // other, and names that differ only by case become one entry.
        _references = references.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
        _navigate = navigate;
    }

    public Guid TaskId { get; }

    public IReadOnlySet<string> References => _references;

    /// <summary>
    /// On a hit, this returns the set's stored spelling: a query of "u3" yields "U3" when "U3" was
    /// stored.
    /// </summary>
    internal bool TryGetReference(string text, out string reference) =>
        _references.TryGetValue(text, out reference!);

    /// <summary>
    /// The reference is passed on without checking that it belongs to the set.
    /// </summary>
    internal void Navigate(string reference, DesignKind? kind) => _navigate(TaskId, reference, kind);
}
