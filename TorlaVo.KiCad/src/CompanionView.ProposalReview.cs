/*
 * Builds the pin-focus strip for a proposal and compares design-check findings between the saved
 * and proposed drawings. The strip's selector calls FocusProposalPin when the user picks a pin,
 * and its button shows every changed pin. CompareFindingsAsync analyses both snapshots one after
 * the other, matches findings by a text key and writes a one-line summary to the status bar.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView
{
    /// <summary>The strip under a proposal's summary that picks a changed pin and shows its before/after type.</summary>
    private Control BuildProposalPinFocus()
    {
        _proposalPinFocus.SelectionChanged += (_, _) =>
        {
            // The flag lets code change the selection without refocusing; only a selection the
            // user makes moves the focus.
            if (!_changingProposalPinFocus) FocusProposalPin();
        };
        _proposalPinShowAll = Button("Show all changed pins", () => { FocusProposalPin(showAll: true); return Task.CompletedTask; });
        // The strip starts hidden.
        var strip = new StackPanel { Spacing = 4, IsVisible = false };
        var row = new WrapPanel();
        row.Children.Add(_proposalPinFocus);
        row.Children.Add(_proposalPinShowAll);
        strip.Children.Add(row);
        strip.Children.Add(_proposalPinBefore);
        strip.Children.Add(_proposalPinAfter);
        strip.Children.Add(_proposalPinNote);
        _proposalPinStrip = strip;
        return strip;
    }

    /// <summary>
    /// Runs the design checks on the selected proposal's saved and proposed drawings and reports
    /// which findings the change would add and which it would resolve.
    /// </summary>
    private async Task CompareFindingsAsync()
    {
        if (_proposalList.SelectedItem is not CompanionProposal proposal || _before.Snapshot is not { } before || _after.Snapshot is not { } after)
            throw new PluginException("Select a prepared change with both views shown first.");
        _status("Running design checks on the saved and proposed designs…");
        var saved = await _engineering.AnalyzeAsync(before, _closing.Token);
        var proposed = await _engineering.AnalyzeAsync(after, _closing.Token);
        // The checks can take a while. If another proposal was selected meanwhile, the result is
        // dropped rather than reported against it.
        if (!ReferenceEquals(_proposalList.SelectedItem, proposal)) return;
        // Location is not part of the key, so two findings with the same source, rule, severity
        // and text but at different places share one key.
        static string Key(EngineeringFinding finding) => $"{finding.Source}|{finding.RuleId}|{finding.Severity}|{finding.Description}";
        var savedKeys = saved.Findings.Where(item => !item.IsExcluded).Select(Key).ToHashSet();
        var proposedKeys = proposed.Findings.Where(item => !item.IsExcluded).Select(Key).ToHashSet();
        // Added findings are counted one by one, so two proposed findings with the same new key
        // count as 2. Excluded findings are ignored on both sides.
        var added = proposed.Findings.Where(item => !item.IsExcluded && !savedKeys.Contains(Key(item))).ToArray();
        var resolved = saved.Findings.Count(item => !item.IsExcluded && !proposedKeys.Contains(Key(item)));
        // At most three new descriptions are listed.
        _status($"Saved: {saved.ErrorCount} errors · {saved.WarningCount} warnings. Proposed: {proposed.ErrorCount} errors · {proposed.WarningCount} warnings. " +
                $"{added.Length} new finding(s), {resolved} resolved." +
                (added.Length > 0 ? " New: " + string.Join("; ", added.Take(3).Select(item => item.Description)) : ""));
    }
}
