/*
 * Turns checklist-panel UI events into calls on the panel's own methods or into raised request
 * events such as run, fix, cancel and float. Guard flags (_updating, _refreshingResultRows,
 * _running, _resultsStale) are checked before acting, so programmatic list refreshes and
 * disallowed states do nothing. It also condenses native KiCad ERC/DRC summaries into their counts
 * line and declares the private records and state holder that carry drafts, issue rows, run
 * progress, issue resolution and locate selections.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LiveMarkdown.Avalonia;
using Markdig;
using TorlaVo.KiCad.Core.Checklists;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorlaVo.KiCad;

/// <summary>Schematic quality-control checklist workflow.</summary>
public sealed partial class ChecklistPanel : UserControl
{
    /// <summary>
    /// Matches only ERC or DRC evidence with no rule id and no targets whose description starts
    /// with counts, e.g. "3 errors, 1 warnings, 0 exclusions; ignored checks: ...".
    /// </summary>
    private static bool IsNativeCountEvidence(CheckEvidence evidence)
    {
        return (evidence.Source == "KiCad ERC" || evidence.Source == "KiCad DRC") &&
               evidence.RuleId is null &&
               evidence.Targets.Count == 0 &&
               !string.IsNullOrEmpty(evidence.Description) &&
               Regex.IsMatch(
                   evidence.Description!,
                   @"^\d+ errors, \d+ warnings, \d+ exclusions; ignored checks:",
                   RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Show the counts line for the common native-marker summary instead of
    /// the generic "reported findings" text.
    /// </summary>
    private static string DisplaySummary(CheckResult result)
    {
        // Only the first matching evidence item is used when several exist.
        CheckEvidence? batch = result.Evidence.FirstOrDefault(IsNativeCountEvidence);
        // The original summary is kept unless a counts item exists and the summary is exactly one
        // of the two generic native strings.
        if (batch is null ||
            (result.Summary != "Native ERC reported findings." &&
             result.Summary != "Native DRC reported findings."))
        {
            return result.Summary;
        }

        // The regex match guarantees a ';' is present, so IndexOf never returns -1 here.
        string description = batch.Description!;
        // Keeps the text before the first semicolon, e.g. "3 errors, 1 warnings, 0 exclusions".
        return description[..description.IndexOf(';')];
    }

    private static string Humanize(string value)
    {
        // Example: "_net_class" becomes " net class" and then "net class" after Trim.
        string clean = value.Replace('_', ' ').Trim();
        // Only the first character is capitalised, giving "Net class", and input made only of
        // underscores or spaces returns an empty string.
        return clean.Length == 0 ? clean : char.ToUpperInvariant(clean[0]) + clean[1..];
    }

    void OnProjectSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        SelectProject();
    }

    void OnHeaderNameChanged(object? sender, TextChangedEventArgs e)
    {
        ChangeHeader();
    }

    void OnHeaderDescriptionChanged(object? sender, TextChangedEventArgs e)
    {
        ChangeHeader();
    }

    /// <summary>
    /// The name scope is ignored, and row construction is left to BuildCheckRow.
    /// </summary>
    Control CreateCheckRow(CheckDefinition check, INameScope scope)
    {
        return BuildCheckRow(check);
    }

    void OnCheckSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Selection changes made while _updating is set do not reload the editor.
        if (!_updating && _checks.SelectedItem is CheckDefinition check) EditCheck(check, "static");
    }

    Control CreateResultRow(CheckResult result, INameScope scope)
    {
        return BuildResultRow(result);
    }

    void OnResultSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // While result rows are being rebuilt, selection changes are ignored; otherwise a null is
        // passed when nothing is selected.
        if (!_refreshingResultRows) ShowResult(_results.SelectedItem as CheckResult, true);
    }

    void OnRunClick(object? sender, RoutedEventArgs e)
    {
        // Running needs no run in progress, a loaded definition and a TaskId.
        if (!_running && _definition is not null && TaskId is not null) RunRequested?.Invoke(Clone(_definition));
    }

    void OnFixClick(object? sender, RoutedEventArgs e)
    {
        // Fixes are offered only for current results with at least one selected fix, and never
        // during a run.
        if (!_running && !_resultsStale && SelectedFixes.Count > 0) FixRequested?.Invoke(SelectedFixes);
    }

    void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        CancelRequested?.Invoke();
    }

    /// <summary>
    /// The handler is async void, so exceptions thrown by SaveAsync are not returned to the caller.
    /// </summary>
    async void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        await SaveAsync();
    }

    async void OnReloadClick(object? sender, RoutedEventArgs e)
    {
        await ReloadAsync(false);
    }

    /// <summary>
    /// This path differs from the plain reload only by passing true.
    /// </summary>
    async void OnReloadForcedClick(object? sender, RoutedEventArgs e)
    {
        await ReloadAsync(true);
    }

    void OnFloatClick(object? sender, RoutedEventArgs e)
    {
        FloatRequested?.Invoke();
    }

    /// <summary>
    /// A check counts as being edited when its Id equals _editingId.
    /// </summary>
    bool IsEditingCheck(CheckDefinition check) => check.Id == _editingId;

    /// <summary>Complete panel state for a checklist draft.</summary>
    private sealed record DraftState(
        ChecklistDefinition? Definition,
        StoredChecklist? Stored,
        bool IsDirty,
        IReadOnlyList<CheckResult> Results,
        bool ResultsStale,
        CheckEditorDraft Editor);

    /// <summary>Editor-field state.</summary>
    private sealed record CheckEditorDraft(
        string? EditingId,
        string Id,
        string Title,
        string Category,
        string Severity,
        string Kind,
        string Runner,
        string Parameters,
        string Instructions,
        string Inputs);


    /// <summary>One issue row with its index in the result evidence.</summary>
    private sealed record IssueRow(CheckEvidence Evidence, int Index);

    /// <summary>One row of run progress.</summary>
    private sealed record RunCheckRow(string Title, string Status, string Outcome, bool IsActive);

    /// <summary>
    /// This is a mutable class rather than a record, so each issue's request, resolution, fix,
    /// expansion, pending and error fields can be changed in place.
    /// </summary>
    private sealed class IssueResolutionState
    {
        public ChecklistIssueResolutionRequest? Request { get; set; }
        public ChecklistIssueResolution? Resolution { get; set; }
        public ChecklistIssueResolution? DisplayedResolution { get; set; }
        public ChecklistIssueFixRequest? FixRequest { get; set; }
        public string? FixReportHash { get; set; }
        public bool Expanded { get; set; }
        public bool Pending { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>A user selection of evidence to locate.</summary>
    private sealed partial record LocateSelection(
        string CheckId,
        int? IssueIndex,
        CheckEvidence Evidence,
        CrossProbeTarget? Target);
}
