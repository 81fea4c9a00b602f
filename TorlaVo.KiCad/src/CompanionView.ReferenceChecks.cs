using System;
using System.Linq;
using System.Threading.Tasks;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Checklists;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView
{
    /// <summary>
    /// The manual field form edits the root sheet, so its reference must name exactly one symbol
    /// there in the task's saved schematic.
    /// </summary>
    private async Task ValidateSchematicProposalReferenceAsync(Guid id, string reference)
    {
        if (string.IsNullOrWhiteSpace(reference)) throw new PluginException("Enter the reference of the schematic symbol to change.");
        var index = await GetNavigationAsync(await _tasks.GetAsync(id, _closing.Token));
        var matches = index.FindComponents(reference.Trim())
            .Where(component => component.Kind == DesignKind.Schematic &&
                                index.Sheets.Any(sheet => sheet.Key == component.SheetKey && sheet.ParentKey == null))
            .ToArray();
        if (matches.Length == 0) throw new PluginException($"{reference.Trim()} is not on the root sheet of the saved schematic.");
        if (matches.Length > 1) throw new PluginException($"{reference.Trim()} names {matches.Length} symbols on the root sheet. Make the reference unique first.");
    }

    /// <summary>
    /// Highlights the one net the evidence's targets name in the view; a newer checklist request
    /// (another request number) drops the result.
    /// </summary>
    private async Task FocusReferencedNetAsync(CheckEvidence? evidence, DesignReviewControl view, int request)
    {
        var names = evidence?.Targets.Select(target => target.NetName).Where(name => name.Length > 0).Distinct().ToArray() ?? [];
        if (names.Length != 1 || view.Snapshot?.Board is not { } board) return;
        var net = await Task.Run(() => board.Nets.All.FirstOrDefault(candidate => candidate.Name == names[0]), _closing.Token);
        if (net is null || request != _checklistTargetVersion) return;
        view.HighlightedNetCode = net.NetCode;
    }
}
