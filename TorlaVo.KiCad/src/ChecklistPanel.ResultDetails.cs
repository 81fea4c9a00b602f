/*
 * Builds the checklist panel's result rows and the detail view for one selected check result, and
 * tracks which design reference is currently selected. BuildResultRow makes a list row with a fix
 * checkbox. ShowResult rebuilds _resultDetails, picks an initial LocateSelection from the result's
 * first target, and raises TargetSelected. Evidence cards and locate buttons carry LocateIssue and
 * LocateSelection tags, so a button click can walk the logical tree and restyle every tagged
 * control through UpdateSelectedLocate and UpdateSelectedIssue. RestoreLocateSelection maps an
 * earlier selection onto a new result list, matching evidence by value through SameIssue rather
 * than by reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using TorlaVo.KiCad.Core.Checklists;

namespace TorlaVo.KiCad;

public sealed partial class ChecklistPanel : UserControl
{
    private Control BuildResultRow(CheckResult result)
    {
        // A null result yields an empty placeholder TextBlock instead of a row.
        if (result is null) return new TextBlock();
        var row = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 10, Margin = new(6, 7) };
        // A result can be selected for a fix only when it has a finding, no required inputs are
        // missing and the results are not stale; _running only disables the box and does not
        // change the tooltip reason.
        bool eligible = result.HasFinding && result.MissingInputs.Count == 0 && !_resultsStale;
        var fix = new CheckBox
        {
            Name = "ChecklistFix_" + result.CheckId,
            Content = "Fix",
            FontSize = 12,
            IsChecked = _fixChecks.Contains(result.CheckId),
            IsEnabled = eligible && !_running,
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(fix, "Prepare AI fix for " + ResultTitle(result));
        // The tooltip shows the first blocking reason in a fixed order: staleness, then missing
        // inputs, then no finding. For example, a stale result that also lacks inputs shows the
        // recheck message.
        ToolTip.SetTip(fix, eligible
            ? "Select this finding for an AI fix proposal. Application follows task Access."
            : _resultsStale
                ? "Recheck the design before preparing fixes."
                : result.MissingInputs.Count > 0
                    ? "Provide required inputs before proposing a fix: " + string.Join(", ", result.MissingInputs)
                    : "Only failed checks can be selected for a fix.");
        fix.IsCheckedChanged += (_, _) =>
        {
            // The handler uses the eligibility captured when the row was built, so an ineligible
            // row never adds its id; any uncheck removes it. RefreshControls then lets the
            // controls that depend on _fixChecks update.
            if (fix.IsChecked == true && eligible) _fixChecks.Add(result.CheckId); else _fixChecks.Remove(result.CheckId);
            RefreshControls();
        };
        row.Children.Add(fix);
        var details = new StackPanel { Spacing = 4 };
        details.Children.Add(new TextBlock { Text = ResultTitle(result), FontSize = 13, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        var outcome = Text(OutcomeLabel(result.Outcome), 11);
        outcome.Foreground = OutcomeBrush(result.Outcome);
        details.Children.Add(outcome);
        string summary = DisplaySummary(result);
        var summaryText = Text(summary, 12);
        // The summary is clipped to two lines here, and the tooltip carries the full text.
        summaryText.MaxLines = 2;
        summaryText.TextTrimming = TextTrimming.CharacterEllipsis;
        ToolTip.SetTip(summaryText, summary);
        details.Children.Add(summaryText);
        if (result.MissingInputs.Count > 0)
            details.Children.Add(Text($"{result.MissingInputs.Count} required input(s) · select to view", 11));
        Grid.SetColumn(details, 1);
        row.Children.Add(details);
        // Only the bottom edge is drawn, which serves as a separator between rows.
        return new Border
        {
            BorderBrush = Brush.Parse("#CBD5D8"),
            BorderThickness = new(0, 0, 0, 1),
            Child = row
        };
    }

    /// <summary>
    /// With navigate false this acts as an in-place refresh: the current selection, the sources
    /// expander state and the scroll offset are kept.
    /// </summary>
    private void ShowResult(CheckResult? result, bool navigate = true)
    {
        // The offset is read before the children are cleared so that it can be restored after the
        // rebuild.
        var scrollOffset = _resultEvidence.Offset;
        _resultDetails.Children.Clear();
        if (result is null)
        {
            if (navigate) ClearSelectedTarget();
            _issueResult = null;
            _resultSources.IsExpanded = false;
            _resultDetails.Children.Add(Text("Select a check to see its issues, required information and design links.", 13));
            return;
        }
        if (navigate && result.Targets.Count > 0)
        {
            CrossProbeTarget target = result.Targets[0];
            // The first target is tied to an issue only when exactly one evidence entry contains
            // it. If the target appears in entries 2 and 5, or in none, the selection is
            // check-wide, with a null index and null evidence.
            var matches = result.Evidence.Select((evidence, index) => (Evidence: evidence, Index: index))
                .Where(entry => entry.Evidence.Targets.Contains(target)).ToArray();
            _selectedLocate = matches.Length == 1
                ? new LocateSelection(result.CheckId, matches[0].Index, matches[0].Evidence, target)
                : new LocateSelection(result.CheckId, null, null, target);
        }
        else if (navigate)
            ClearSelectedTarget();
        _resultDetails.Children.Add(new TextBlock
        {
            Name = "ChecklistResultDetailTitle",
            Text = ResultTitle(result),
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        _resultDetails.Children.Add(new SelectableTextBlock
        {
            Text = DisplaySummary(result),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        });
        if (result.MissingInputs.Count > 0)
        {
            _resultDetails.Children.Add(DetailHeading("Required information"));
            foreach (string input in result.MissingInputs)
                _resultDetails.Children.Add(new SelectableTextBlock { Text = "• " + ReadableInput(input), FontSize = 12, TextWrapping = TextWrapping.Wrap });
        }
        _resultDetails.Children.Add(BuildIssueBrowser(result, navigate));
        // The check-level resolution block appears only when there are no evidence entries and the
        // outcome is needs_information or error; otherwise each evidence card carries its own
        // resolution.
        if (result.Evidence.Count == 0 && result.Outcome is "needs_information" or "error")
            _resultDetails.Children.Add(BuildCheckResolution(result));
        // Check-wide links are the result targets that no evidence entry references, so no
        // reference appears both inside an issue and in this section.
        var issueTargets = result.Evidence.SelectMany(evidence => evidence.Targets).ToHashSet();
        var checkTargets = result.Targets.Where(target => !issueTargets.Contains(target)).ToArray();
        if (checkTargets.Length > 0)
        {
            _resultDetails.Children.Add(DetailHeading("Check-wide design links"));
            _resultDetails.Children.Add(Text("These items belong to this check; the saved report does not link them to individual issues.", 11));
            foreach (var target in checkTargets) _resultDetails.Children.Add(LocateButton(result, target));
        }
        if (navigate) _resultSources.IsExpanded = false;
        // _resultSources is one persistent control that is appended again after each rebuild, so
        // it always stays last.
        _resultDetails.Children.Add(_resultSources);
        // Navigation scrolls back to the top, and a refresh restores the earlier position.
        _resultEvidence.Offset = navigate ? new Vector() : scrollOffset;
        // TargetSelected is raised after the view is built, for the same first target chosen
        // above.
        if (navigate && result.Targets.Count > 0) TargetSelected?.Invoke(result.Targets[0]);
    }

    private Control BuildEvidenceCard(CheckResult result, CheckEvidence evidence, int index)
    {
        var panel = new StackPanel { Spacing = 6 };
        // Excluded takes the place of severity, and null or blank parts are dropped. An entry with
        // severity "error" and no rule id shows only the humanized severity.
        string metadata = string.Join(" · ", new[]
        {
            evidence.Excluded ? "Excluded" : evidence.Severity is { } severity ? Humanize(severity) : null,
            evidence.RuleId is { } ruleId ? Humanize(ruleId) : null
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
        if (metadata.Length > 0)
        {
            var metadataText = Text(metadata, 11);
            // Excluded entries get a fixed brush, a severity of "error" uses the failed brush, and
            // any other severity, including null, uses the needs_information brush.
            metadataText.Foreground = evidence.Excluded
                ? Brush.Parse("#66716F")
                : OutcomeBrush(evidence.Severity == "error" ? "failed" : "needs_information");
            panel.Children.Add(metadataText);
        }
        panel.Children.Add(new SelectableTextBlock { Text = evidence.Description, FontSize = 13, FontWeight = FontWeight.Medium, TextWrapping = TextWrapping.Wrap });
        foreach (string item in evidence.ItemDescriptions)
            panel.Children.Add(new SelectableTextBlock { Text = item, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        if (evidence.OmittedItemCount > 0)
            panel.Children.Add(Text($"{evidence.OmittedItemCount} additional involved item(s) are not included in this excerpt.", 11));
        foreach (var target in evidence.Targets)
            panel.Children.Add(LocateButton(result, target, evidence, index));
        // Resolution controls are added only for the failed, needs_information and error outcomes.
        if (result.Outcome is "failed" or "needs_information" or "error")
            panel.Children.Add(BuildIssueResolution(result, evidence, index));
        // The LocateIssue tag is how the locate click handler finds and restyles this card.
        var issueTag = new LocateIssue(result.CheckId, index, evidence);
        var border = new Border
        {
            Name = "ChecklistIssue_" + result.CheckId + "_" + index,
            Background = Brush.Parse("#F3F6F4"),
            BorderBrush = Brush.Parse("#D8E1DD"),
            BorderThickness = new(1),
            CornerRadius = new(6),
            Padding = new(10),
            Margin = new(0, 2),
            Child = panel,
            Tag = issueTag
        };
        // The card is styled when it is built, so a rebuild keeps the highlight of the current
        // selection.
        UpdateSelectedIssue(border, issueTag);
        return border;
    }

    private Button LocateButton(CheckResult result, CrossProbeTarget target, CheckEvidence? evidence = null, int? issueIndex = null)
    {
        // The label joins the component reference, the pin and the net, skipping blank parts; for
        // example, reference R5 with pin 2 and no net gives "R5 · Pin 2".
        string label = string.Join(" · ", new[]
        {
            target.ComponentReference,
            target.PinNumber is null ? null : "Pin " + target.PinNumber,
            target.NetName
        }.Where(value => !string.IsNullOrWhiteSpace(value))!);
        if (label.Length == 0) label = "Locate design item";
        var button = Action(label, "ChecklistLocate_" + result.CheckId, UiIcon.Link, false);
        // The column order matters: UpdateSelectedLocate treats child 1 as the label TextBlock and
        // child 2 as the check mark.
        var content = new Grid { ColumnDefinitions = new("Auto,*,Auto"), ColumnSpacing = 7 };
        content.Children.Add(UiIcons.Icon(UiIcon.Link, null, 18));
        var label_text = Text(label, 12);
        Grid.SetColumn(label_text, 1);
        content.Children.Add(label_text);
        var selected = UiIcons.Icon(UiIcon.Check, Brush.Parse("#14786D"), 14);
        Grid.SetColumn(selected, 2);
        content.Children.Add(selected);
        button.Content = content;
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        var locateTag = new LocateSelection(result.CheckId, issueIndex, evidence, target);
        button.Tag = locateTag;
        UpdateSelectedLocate(button, locateTag);
        // A click stores the new selection, then restyles every tagged button and card under
        // _resultDetails so the old highlight is removed, and only then raises TargetSelected.
        button.Click += (_, _) =>
        {
            _selectedLocate = locateTag;
            foreach (var control in _resultDetails.GetLogicalDescendants().OfType<Control>())
            {
                if (control is Button candidate && candidate.Tag is LocateSelection locateSelection)
                    UpdateSelectedLocate(candidate, locateSelection);
                else if (control is Border border && border.Tag is LocateIssue selectedIssue)
                    UpdateSelectedIssue(border, selectedIssue);
            }
            TargetSelected?.Invoke(target);
        };
        return button;
    }

    private void UpdateSelectedLocate(Button button, LocateSelection candidate)
    {
        // A button is selected only when the check id, issue index, evidence (compared by value)
        // and target all match; check-wide buttons match through null index and null evidence on
        // both sides.
        bool selected = _selectedLocate is { } current
            && current.CheckId == candidate.CheckId
            && current.IssueIndex == candidate.IssueIndex
            && SameIssue(current.Evidence, candidate.Evidence)
            && current.Target == candidate.Target;
        button.Classes.Set("checklist-target-selected", selected);
        if (selected)
        {
            button.Background = Brush.Parse("#E0EFEA");
            button.BorderBrush = Brush.Parse("#14786D");
            button.Foreground = Brush.Parse("#0D5B53");
        }
        else
        {
            // Clearing the values returns the button to its theme brushes instead of leaving fixed
            // colors behind.
            button.ClearValue(TemplatedControl.BackgroundProperty);
            button.ClearValue(TemplatedControl.BorderBrushProperty);
            button.ClearValue(TemplatedControl.ForegroundProperty);
        }
        if (button.Content is Grid content)
        {
            ((TextBlock)content.Children[1]).FontWeight = selected ? FontWeight.SemiBold : FontWeight.Normal;
            content.Children[2].IsVisible = selected;
        }
        AutomationProperties.SetHelpText(button, selected ? "Selected design reference in this issue." : "Show this reference in the saved design.");
    }

    private void ClearSelectedTarget()
    {
        _selectedLocate = null;
        TargetSelectionCleared?.Invoke();
    }

    private void UpdateSelectedIssue(Border border, LocateIssue issue)
    {
        // A card is highlighted when the selection points at its check, index and evidence,
        // whichever of its targets is selected.
        bool selected = _selectedLocate is { } current
            && current.CheckId == issue.CheckId
            && current.IssueIndex == issue.Index
            && SameIssue(current.Evidence, issue.Evidence);
        border.Classes.Set("checklist-issue-selected", selected);
        border.Background = Brush.Parse(selected ? "#EBF3EF" : "#F3F6F4");
        border.BorderBrush = Brush.Parse(selected ? "#9BC0B6" : "#D8E1DD");
    }

    /// <summary>
    /// Returns null unless exactly one result has the selection's CheckId.
    /// </summary>
    private LocateSelection? RestoreLocateSelection(LocateSelection? selection, IReadOnlyList<CheckResult> results)
    {
        if (selection is null) return null;
        var candidates = results.Where(result => result.CheckId == selection.CheckId).ToArray();
        if (candidates.Length != 1) return null;
        var result = candidates[0];
        if (selection.Evidence is null)
            return result.Targets.Contains(selection.Target) && !result.Evidence.Any(evidence => evidence.Targets.Contains(selection.Target))
                ? selection
                : null;
        // An issue selection needs exactly one evidence entry equal by value that still contains
        // the target; the index is then updated, so an issue that moved from position 3 to 1 comes
        // back with IssueIndex 1.
        var matches = result.Evidence.Select((evidence, index) => (Evidence: evidence, Index: index))
            .Where(entry => SameIssue(selection.Evidence, entry.Evidence) && entry.Evidence.Targets.Contains(selection.Target))
            .ToArray();
        return matches.Length == 1 ? selection with { IssueIndex = matches[0].Index, Evidence = matches[0].Evidence } : null;
    }

    /// <summary>
    /// Two nulls or the same instance count as equal, and a single null never does. Item
    /// descriptions are compared ordinally and in order, and targets by their default equality in
    /// sequence.
    /// </summary>
    private static bool SameIssue(CheckEvidence? first, CheckEvidence? second)
        => ReferenceEquals(first, second) || first is not null && second is not null
            && first.Source == second.Source && first.Revision == second.Revision && first.Location == second.Location
            && first.Description == second.Description && first.Uri == second.Uri && first.Severity == second.Severity
            && first.RuleId == second.RuleId && first.Category == second.Category && first.Excluded == second.Excluded
            && first.OmittedItemCount == second.OmittedItemCount
            && first.ItemDescriptions.SequenceEqual(second.ItemDescriptions, StringComparer.Ordinal)
            && first.Targets.SequenceEqual(second.Targets);

    private static TextBlock DetailHeading(string text) => new()
    {
        Text = text,
        FontSize = 13,
        FontWeight = FontWeight.SemiBold,
        TextWrapping = TextWrapping.Wrap,
        Margin = new(0, 8, 0, 0)
    };

    /// <summary>
    /// Any unrecognized outcome falls back to the neutral brush.
    /// </summary>
    private static IBrush OutcomeBrush(string outcome) => Brush.Parse(outcome switch
    {
        "failed" or "error" => "#A13B32",
        "needs_information" => "#82601E",
        "passed" => "#14786D",
        _ => "#66716F"
    });

    private static string ReadableInput(string input)
    {
        // This is a prefix match, so every input key that starts with this text gets the zone
        // refill sentence; any other key is humanized.
        return input.StartsWith("zone_fill_source_sha256", StringComparison.Ordinal)
            ? "Confirm that PCB zones were refilled after the latest saved board changes."
            : Humanize(input);
    }
}
