/*
 * Validates and edits a held static input level. The editor tracks a level ("none", "high" or
 * "low") and a reason against the original tie. BuildChange wraps Build's result only when
 * something changed, and Validate checks the resolved tie against the kind of the connected net.
 */
using System;
using System.Collections.Generic;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;

namespace TorlaVo.Specification;

/// <summary>Pure validation and wording for static digital input levels.</summary>
public static class SpecificationPinInputTie
{
    public static void Validate(LogicalInputTie? tie, string? netKind, string? noConnectReason)
    {
        if (tie is null)
            return;
        // The reason is required, up to 2000 characters, before the level is checked.
        SpecificationIntake.RequireText(tie.Reason, 2000, "Reason for holding the input at this level");
        if (!tie.IsSupportedForQualification)
            throw new ArgumentException("Choose a supported held input level.");
        // Any level other than "high" requires a ground net. For example, "low" maps to "ground".
        var required = tie.Level == "high" ? "power" : "ground";
        // An open pin fails even when the net kind would match.
        if (netKind != required || noConnectReason is not null)
            throw new ArgumentException($"An input held {tie.Level} must connect to a {required} net. Review its connection or remove the held level.");
    }

    public static string Label(LogicalInputTie? tie) => tie is null ? "" : "Held " + tie.Level + " · " + tie.Reason;
}

/// <summary>Persistent per-terminal static level choice.</summary>
public sealed class SpecificationPinInputTieEditor : SpecificationViewForm
{
    private readonly LogicalInputTie? _original;
    private string _level;
    private string _reason;

    public SpecificationPinInputTieEditor(LogicalInputTie? original = null)
    {
        _original = original;
        _level = original?.Level ?? "none";
        _reason = original?.Reason ?? "";
    }

    public static IReadOnlyList<string> Levels { get; } = ["none", "high", "low"];

    public string Level
    {
        get => _level;
        set { Set(ref _level, value); Changed(nameof(IsHeld)); Changed(nameof(HasChanges)); }
    }

    public string Reason
    {
        get => _reason;
        set { Set(ref _reason, value); Changed(nameof(HasChanges)); }
    }

    public bool IsHeld => Level != "none";
    /// <summary>
    /// The reason counts only while held, so switching to "none" ignores leftover reason text.
    /// </summary>
    public bool HasChanges => Level != (_original?.Level ?? "none") || (IsHeld && Reason != _original?.Reason);

    public LogicalInputTie? Build()
    {
        // When nothing changed, the original tie is returned as-is without re-checking it.
        if (!HasChanges)
            return _original;
        if (Level == "none")
            return null;
        SpecificationIntake.RequireText(Reason, 2000, "Reason for holding the input at this level");
        var tie = new LogicalInputTie(Level, Reason);
        if (!tie.IsSupportedForQualification)
            throw new ArgumentException("Choose a supported held input level.");
        return tie;
    }

    /// <summary>
    /// Null means "no change". A change that wraps null means the held level is removed.
    /// </summary>
    public SpecificationPinInputTieChange? BuildChange() => HasChanges ? new(Build()) : null;
}
