/*
 * Builds human-readable lists of policy differences between two snapshots of an organization or
 * project library policy document. Each rule is rendered to display text for its value and its
 * mode, and a change is recorded only when either rendered string differs, so the comparison
 * happens on the text shown rather than on the raw settings. The organization and project paths
 * share the same seven rules. Only the organization path adds the cached-authorization age.
 */
using System.Globalization;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

public static class LibraryPolicyHistoryPresentation
{
    /// <summary>
    /// The result keeps the order of the calls below and is empty when nothing renders differently.
    /// </summary>
    public static IReadOnlyList<LibraryPolicyHistoryChange> OrganizationChanges(OrganizationLibraryPolicyDocument before, OrganizationLibraryPolicyDocument after)
    {
        var changes = new List<LibraryPolicyHistoryChange>();
        Add(changes, "Review status field", before.ReviewFieldRequirement, after.ReviewFieldRequirement);
        Add(changes, "Minimum review for new placement", before.PlacementReviewMinimum, after.PlacementReviewMinimum);
        Add(changes, "Minimum review for release", before.ReleaseReviewMinimum, after.ReleaseReviewMinimum);
        Add(changes, "Separation of review and approval", before.SeparationOfDuties, after.SeparationOfDuties);
        Add(changes, "New placement while offline", before.OfflineNewPlacement, after.OfflineNewPlacement);
        Add(changes, "Lifecycle statuses restricted for placement", before.PlacementLifecycleRestrictions, after.PlacementLifecycleRestrictions);
        Add(changes, "Lifecycle statuses restricted for release", before.ReleaseLifecycleRestrictions, after.ReleaseLifecycleRestrictions);
        // This rule has no mode, so both sides carry the fixed mode text "Organization setting".
        // For example, 3600 changing to 7200 is shown as "3600 seconds" becoming "7200 seconds",
        // with the number written in invariant-culture digits.
        if (before.MaximumCachedAuthorizationAgeSeconds != after.MaximumCachedAuthorizationAgeSeconds)
        {
            changes.Add(new("Maximum age of cached authorization", before.MaximumCachedAuthorizationAgeSeconds.ToString(CultureInfo.InvariantCulture) + " seconds", "Organization setting", after.MaximumCachedAuthorizationAgeSeconds.ToString(CultureInfo.InvariantCulture) + " seconds", "Organization setting"));
        }
        return changes.AsReadOnly();
    }

    public static IReadOnlyList<LibraryPolicyHistoryChange> ProjectChanges(ProjectLibraryPolicyDocument before, ProjectLibraryPolicyDocument after)
    {
        var changes = new List<LibraryPolicyHistoryChange>();
        Add(changes, "Review status field", before.ReviewFieldRequirement, after.ReviewFieldRequirement);
        Add(changes, "Minimum review for new placement", before.PlacementReviewMinimum, after.PlacementReviewMinimum);
        Add(changes, "Minimum review for release", before.ReleaseReviewMinimum, after.ReleaseReviewMinimum);
        Add(changes, "Separation of review and approval", before.SeparationOfDuties, after.SeparationOfDuties);
        Add(changes, "New placement while offline", before.OfflineNewPlacement, after.OfflineNewPlacement);
        Add(changes, "Lifecycle statuses restricted for placement", before.PlacementLifecycleRestrictions, after.PlacementLifecycleRestrictions);
        Add(changes, "Lifecycle statuses restricted for release", before.ReleaseLifecycleRestrictions, after.ReleaseLifecycleRestrictions);
        return changes.AsReadOnly();
    }

    /// <summary>
    /// Organization settings always carry a value and a mode, and both are rendered for each side.
    /// </summary>
    static void Add<T>(List<LibraryPolicyHistoryChange> changes, string rule, LibraryPolicySetting<T> before, LibraryPolicySetting<T> after) => Add(changes, new(rule, Value(before.Value), Mode(before.Mode), Value(after.Value), Mode(after.Mode)));

    /// <summary>
    /// A null project entry means the rule is inherited. It is shown as "Inherited organization
    /// value" together with the mode "Inherit".
    /// </summary>
    static void Add<T>(List<LibraryPolicyHistoryChange> changes, string rule, LibraryProjectPolicyValue<T>? before, LibraryProjectPolicyValue<T>? after)
        => Add(changes, new(rule, before is null ? "Inherited organization value" : Value(before.Value), ProjectMode(before), after is null ? "Inherited organization value" : Value(after.Value), ProjectMode(after)));

    static void Add(List<LibraryPolicyHistoryChange> changes, LibraryPolicyHistoryChange change)
    {
        // Comparing rendered text means that differences which display identically are dropped.
        // For example, reordered or duplicated lifecycle statuses produce the same string, so they
        // count as no change.
        if (change.BeforeValue != change.AfterValue || change.BeforeMode != change.AfterMode) changes.Add(change);
    }

    /// <summary>
    /// A non-null entry counts as "Disabled" when IsDisabled is set, and as "Custom override" in
    /// every other case.
    /// </summary>
    static string ProjectMode<T>(LibraryProjectPolicyValue<T>? value) => value is null ? "Inherit" : value.IsDisabled ? "Disabled" : "Custom override";

    /// <summary>
    /// An undefined enum value throws instead of rendering, so it stops the whole comparison.
    /// </summary>
    static string Mode(LibraryPolicyMode mode) => mode switch
    {
        LibraryPolicyMode.Always => "Always",
        LibraryPolicyMode.OverrideInProject => "Override in project",
        LibraryPolicyMode.Recommended => "Recommended",
        LibraryPolicyMode.Disabled => "Disabled",
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    static string Value<T>(T? value)
    {
        // Status arrays are de-duplicated and sorted by enum order before joining. An empty array
        // shows "None", so [EndOfLife, LastTimeBuy, EndOfLife] renders the same as [LastTimeBuy,
        // EndOfLife].
        if (value is LibraryLifecycleStatus[] statuses) return statuses.Length is 0 ? "None" : string.Join(", ", statuses.Distinct().Order().Select(status => Display(status)));
        return Display(value);
    }

    /// <summary>
    /// Values not listed here fall back to ToString, and null becomes an empty string.
    /// </summary>
    static string Display(object? value) => value switch
    {
        LibrarySeparationOfDuties.RequireDistinctActors => "Require different people",
        LibraryOfflinePlacementPolicy.RequireOnlineValidation => "Require online validation",
        LibraryOfflinePlacementPolicy.AllowCachedPolicy => "Allow verified cached policy",
        LibraryLifecycleStatus.NotRecommendedForNewDesigns => "Not recommended for new designs",
        LibraryLifecycleStatus.LastTimeBuy => "Last time buy",
        LibraryLifecycleStatus.EndOfLife => "End of life",
        LibraryLifecycleStatus.NotApplicable => "Not applicable",
        var other => other?.ToString() ?? ""
    };
}
