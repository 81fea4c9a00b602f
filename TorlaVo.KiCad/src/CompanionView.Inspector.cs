/*
 * Cross-probes a checklist task's target into the saved PCB or schematic viewers by trying
 * strategies in a fixed order: a connection-width DRC review, a board issue review built from
 * saved contributors, a component match with optional courtyard-overlap or schematic-issue focus,
 * a coordinate-based finding, and a net highlight. After each await, a request token is
 * re-checked, so a newer selection or target request silently abandons this one. Focus goes either
 * to the checklist viewers, which are refreshed first, or to the main viewer after switching it to
 * the board tab. The _crossProbingChecklist flag is raised around viewer selection calls and
 * always reset in finally blocks.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LiveMarkdown.Avalonia;
using TorlaVo.Core.AI;
using TorlaVo.Core.Engineering;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Connectivity;
using TorlaVo.KiCad.Companion;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Checklists;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad
{
    public sealed partial class CompanionView
    {
        /// <summary>
        /// Precondition: the task must still be selected and shown in the checklist panel.
        /// Otherwise the method returns before clearing courtyard highlights, so a stale call
        /// leaves the current highlights untouched.
        /// </summary>
        private async Task OpenTaskTargetAsync(Guid id, CheckEvidence? evidence, CrossProbeTarget target)
        {
            if (_selected != id || _checklistPanel.TaskId != id) return;
            ClearChecklistCourtyardHighlights();
            // Only a result of exactly two ids enables courtyard-overlap handling below, and it
            // also stops the board issue review and the DRC anchor cut-off from running.
            Guid[] courtyardIssueIds = CourtyardIssueIds(evidence, target);
            // Incrementing the counter invalidates any earlier call still in flight. Example: call
            // A takes request 4 and call B then takes 5, so A's next IsCurrent check fails and A
            // returns.
            long selection = _selectionVersion; int request = ++_checklistTargetVersion;

            // True only while no newer target request exists, the selection version is unchanged,
            // and the same task is both selected and shown in the panel.
            bool IsCurrent() => request == _checklistTargetVersion && selection == _selectionVersion && _selected == id && _checklistPanel.TaskId == id;

            void ClearTargetSelection()
            {
                // The flag is held only for the selection calls, and finally resets it even if
                // SelectComponent throws.
                _crossProbingChecklist = true;
                try
                {
                    _viewer.SelectComponent(null);
                    foreach (var item in _checklistViews) item.Viewer.SelectComponent(null);
                }
                finally { _crossProbingChecklist = false; }
            }

            // Fire-and-forget: the task is discarded, and the request number is passed along with
            // the evidence.
            void FocusReferencedNet(DesignReviewControl view) => _ = FocusReferencedNetAsync(evidence, view, request);

            // Both awaits use the closing token, so shutting the view cancels the lookup instead
            // of letting it continue.
            var record = await _tasks.GetAsync(id, _closing.Token);
            DesignNavigationIndex navigation = await GetNavigationAsync(record, true);
            if (!IsCurrent()) return;
            // Connection-width DRC findings are handled entirely in this block, and every outcome
            // returns.
            if (evidence?.RuleId == "connection_width" && evidence.Source == "KiCad DRC")
            {
                // Building the review runs on the thread pool from the saved board, and it is null
                // when no board snapshot exists.
                var review = navigation.BoardSnapshot?.Board is { } copperBoard
                    ? await Task.Run(() => ConnectionWidthReviewService.Create(copperBoard, evidence, target), _closing.Token) : null;
                if (!IsCurrent()) return;
                if (review != null)
                {
                    DesignReviewControl? copperView;
                    // With a checklist window or docked review, the checklist graphics are
                    // refreshed and the first board viewer is used. Otherwise the main viewer is
                    // switched to the board on tab 0.
                    if (_checklistWindow != null || IsDockedChecklistReview)
                    {
                        await RefreshChecklistGraphicsAsync(id, navigation);
                        if (!IsCurrent()) return;
                        copperView = _checklistViews.FirstOrDefault(item => item.Viewer.Snapshot?.Kind == DesignKind.Board)?.Viewer;
                    }
                    else { ShowNavigation(navigation, DesignKind.Board, null); _reviewTabs.SelectedIndex = 0; ShowCompactInspector(); copperView = _viewer; }
                    _crossProbingChecklist = true;
                    bool focused;
                    try
                    {
                        focused = copperView?.FocusCopperConnectionIssue(review) ?? false;
                        // The other checklist viewers get a null selection, so none of them keeps
                        // showing a stale component.
                        foreach (var item in _checklistViews.Where(item => !ReferenceEquals(item.Viewer, copperView))) item.ReflectSelection(null, null);
                    }
                    finally { _crossProbingChecklist = false; }
                    // The message depends on whether focusing succeeded and, if so, whether any
                    // saved-copper candidates matched the reported width.
                    _status(focused
                        ? review.Candidates.Count > 0
                            ? $"Showing {review.Candidates.Count} saved-copper candidate(s) on {review.LayerName} matching the reported width. KiCad did not export the native neck location."
                            : $"Showing the affected copper on {review.LayerName}. {review.Limitation ?? "The native neck location is unavailable in KiCad's exported report."}"
                        : "The reported copper connection cannot be located in this saved PCB. Inspect its native evidence.");
                    return;
                }
                // Without a review, every viewer's selection is cleared, so nothing implies a
                // location for the fault.
                _crossProbingChecklist = true;
                try
                {
                    _viewer.SelectComponent(null);
                    foreach (var item in _checklistViews) item.Viewer.SelectComponent(null);
                }
                finally { _crossProbingChecklist = false; }
                _status("The native neck location was not exported, and no unambiguous saved-copper context could be reconstructed. Inspect this issue's native evidence.");
                return;
            }
            // A courtyard pair skips this general review. If the review cannot be built or
            // focused, control falls through to the later strategies.
            if (courtyardIssueIds.Length != 2 && evidence != null && (navigation.BoardSnapshot?.Board is { } issueBoard))
            {
                var boardIssueReview = await Task.Run(() => ChecklistIssueReviewService.Create(issueBoard, evidence, target), _closing.Token);
                if (!IsCurrent()) return;
                if (boardIssueReview != null)
                {
                    // Take(2) only has to tell one owner from several; an item owned by two or
                    // more footprints yields no focus component.
                    var ownerIds = issueBoard.Footprints.Where(footprint => OwnsClickedItem(footprint, boardIssueReview))
                        .Select(footprint => footprint.Id).Take(2).ToArray();
                    // A focus component is chosen only when exactly one footprint owns the item
                    // and exactly one board component maps to that footprint. For example, two
                    // board components sharing the owner's footprint id give none.
                    var ownerComponent = ownerIds.Length == 1 ? navigation.Components.Where(candidate => candidate.Kind == DesignKind.Board && candidate.Footprint?.Id == ownerIds[0]).Take(2).ToArray() : Array.Empty<DesignComponent>();
                    DesignComponent? focusComponent = ownerComponent.Length == 1 ? ownerComponent[0] : null;
                    DesignReviewControl? boardIssueView;
                    if (_checklistWindow != null || IsDockedChecklistReview)
                    {
                        await RefreshChecklistGraphicsAsync(id, navigation);
                        if (!IsCurrent()) return;
                        boardIssueView = _checklistViews.FirstOrDefault(item => item.Viewer.Snapshot?.Kind == DesignKind.Board)?.Viewer;
                    }
                    else { ShowNavigation(navigation, DesignKind.Board, null); _reviewTabs.SelectedIndex = 0; ShowCompactInspector(); boardIssueView = _viewer; }
                    _crossProbingChecklist = true;
                    bool focused;
                    try
                    {
                        focused = boardIssueView?.FocusChecklistIssue(boardIssueReview, focusComponent) ?? false;
                        // Selection is mirrored to the other viewers only after a successful
                        // focus, with the target pin number.
                        if (focused) foreach (var item in _checklistViews.Where(item => !ReferenceEquals(item.Viewer, boardIssueView))) item.ReflectSelection(focusComponent, target.PinNumber);
                    }
                    finally { _crossProbingChecklist = false; }
                    if (focused)
                    {
                        _status($"Showing {boardIssueReview.Title.ToLowerInvariant()} with {boardIssueReview.ItemIds.Count} exact saved contributor(s). {boardIssueReview.GeometryNote}");
                        return;
                    }
                }
            }
            // For a DRC rule with a board item UUID, no further fallback is tried. The component
            // and coordinate paths would show the exported anchors as if they marked the fault.
            if (evidence?.Source == "KiCad DRC" && evidence.RuleId != null && courtyardIssueIds.Length != 2 && target.BoardItemUuid != null)
            {
                ClearTargetSelection();
                _status("The exact saved contributors for this issue are unavailable. KiCad exported item anchors, not its native fault marker; inspect the native evidence.");
                return;
            }
            // A stable UUID takes precedence. Only without one does a non-empty component
            // reference replace the match set with a reference lookup.
            var matching = navigation.Components.Where(new ChecklistEvidenceRequest { Target = target }.MatchesTargetItem).ToArray();
            bool hasStableIdentity = target.FootprintUuid != null || target.SymbolUuid != null || target.BoardItemUuid != null;
            if (!hasStableIdentity && !string.IsNullOrEmpty(target.ComponentReference)) matching = navigation.FindComponents(target.ComponentReference!).ToArray();
            string? sheetPath = target.SheetPath;
            // The sheet filter compares SheetName case-insensitively and can empty the set, which
            // then yields no component.
            if (!string.IsNullOrEmpty(sheetPath)) matching = matching.Where(item => string.Equals(item.SheetName, sheetPath, StringComparison.OrdinalIgnoreCase)).ToArray();
            // ChooseComponentAsync is awaited, so the token is re-checked before any viewer is
            // touched.
            DesignComponent? component = await ChooseComponentAsync(matching);
            if (!IsCurrent()) return;
            if (component != null)
            {
                DesignReviewControl? courtyardView = null, issueView = null;
                ChecklistIssueReview? targetIssuePackage = null;
                // A schematic issue package is built only for a schematic component that has
                // evidence and a display schematic for its sheet key.
                if (component.Kind == DesignKind.Schematic && evidence != null && navigation.GetSnapshot(component)?.GetDisplaySchematic(component.SheetKey) is { } issueSchematic)
                    targetIssuePackage = await Task.Run(() => ChecklistIssueReviewService.Create(issueSchematic, evidence, target, component.SheetKey), _closing.Token);
                if (!IsCurrent()) return;
                if (_checklistWindow != null || IsDockedChecklistReview)
                {
                    await RefreshChecklistGraphicsAsync(id, navigation);
                    if (!IsCurrent()) return;
                    _crossProbingChecklist = true;
                    try
                    {
                        foreach (FloatingDesignNavigation item in _checklistViews)
                        {
                            item.ReflectSelection(component, target.PinNumber);
                            // Courtyard focus uses each board viewer's own selected component,
                            // which ReflectSelection has just set.
                            if (courtyardIssueIds.Length == 2 && item.Viewer.Snapshot?.Kind == DesignKind.Board && item.Viewer.FocusCourtyardOverlap(courtyardIssueIds, item.Viewer.SelectedComponent)) courtyardView = item.Viewer;
                            if (targetIssuePackage != null && item.Viewer.Snapshot?.Kind == DesignKind.Schematic && item.Viewer.FocusChecklistIssue(targetIssuePackage, component)) issueView = item.Viewer;
                        }
                    }
                    finally { _crossProbingChecklist = false; }
                }
                else
                {
                    ShowComponent(navigation, component);
                    // The pin is focused only when the target names one; the result is read back
                    // later through FocusedPinNumber.
                    if (target.PinNumber != null) _viewer.FocusPin(component, target.PinNumber);
                    if (courtyardIssueIds.Length == 2 && _viewer.FocusCourtyardOverlap(courtyardIssueIds, component)) courtyardView = _viewer;
                    if (targetIssuePackage != null && _viewer.FocusChecklistIssue(targetIssuePackage, component)) issueView = _viewer;
                }
                // Status messages follow a priority order: courtyard overlap, then the schematic
                // issue, then the pin, then a plain component highlight.
                if (courtyardView != null) _status(courtyardView.CourtyardOverlapBounds.HasValue
                    ? "Highlighted both saved courtyards and their outline overlap."
                    : courtyardView.CourtyardGeometryNote is { } note ? note + ". Showing available saved courtyard outlines; the native finding is retained." : "Highlighted both saved courtyards; no nominal outline intersection was found. The native finding is retained.");
                else if (issueView != null && targetIssuePackage != null) _status($"Showing {targetIssuePackage.Title.ToLowerInvariant()} with {targetIssuePackage.ItemIds.Count} exact saved contributor(s) in this sheet. {targetIssuePackage.GeometryNote}");
                else if (target.PinNumber != null) { var pinView = _checklistWindow != null || IsDockedChecklistReview ? _checklistViews.FirstOrDefault(item => item.Viewer.Snapshot?.Kind == component.Kind)?.Viewer : _viewer; _status(pinView?.FocusedPinNumber == target.PinNumber ? $"Highlighted {component.Reference} pin {target.PinNumber} in its saved sheet." : $"Highlighted {component.Reference}; pin {target.PinNumber} geometry is unavailable or ambiguous in the saved design."); }
                else _status(component.Kind == DesignKind.Board ? $"Highlighted {component.Reference} footprint in the saved PCB." : $"Highlighted {component.Reference} in its saved schematic sheet.");
                return;
            }
            // A native ERC or DRC rule whose stable identity matched nothing stops here, without
            // falling back to exported coordinates.
            if (evidence?.Source is "KiCad ERC" or "KiCad DRC" && evidence.RuleId != null && hasStableIdentity)
            { ClearTargetSelection(); _status("This native issue's exact saved item is unavailable. Its exported item position is not displayed as a fault marker."); return; }
            // Target coordinates are in nanometres. When either is missing, a position is derived
            // from the board item UUID by trying, in order: track start, via position, arc start,
            // pad absolute position, then the first point of the first non-empty zone outline
            // across board and footprint zones.
            long? x = target.XNanometers, y = target.YNanometers;
            if (x == null || y == null)
            {
                if (Guid.TryParse(target.BoardItemUuid, out Guid boardItem) && navigation.BoardSnapshot?.Board is { } board)
                {
                    Vector2L? position = board.Tracks.FirstOrDefault(item => item.Id == boardItem)?.Start ??
                        board.Vias.FirstOrDefault(item => item.Id == boardItem)?.Position ??
                        board.Arcs.FirstOrDefault(item => item.Id == boardItem)?.Start ??
                        board.Footprints.SelectMany(item => item.Pads).FirstOrDefault(item => item.Id == boardItem)?.AbsolutePosition ??
                        board.Zones.Concat(board.Footprints.SelectMany(item => item.Zones)).FirstOrDefault(item => item.Id == boardItem)?.Outlines.FirstOrDefault(outline => outline.Count > 0)?.FirstOrDefault();
                    x = position?.X; y = position?.Y;
                }
            }
            if (x != null && y != null)
            {
                // Nanometres are divided by 1,000,000 to get millimetres, so 12,500,000 nm becomes
                // 12.5. The marked-item list holds the board item UUID only when it parses.
                var finding = new EngineeringFinding("checklist", "target", "review", "Checklist target", "Exact saved target", false, x.Value / 1_000_000.0, y.Value / 1_000_000.0, Guid.TryParse(target.BoardItemUuid, out Guid marked) ? [marked] : []);
                if (_checklistWindow != null || IsDockedChecklistReview)
                {
                    await RefreshChecklistGraphicsAsync(id, navigation);
                    if (!IsCurrent()) return;
                    var boardView = _checklistViews.FirstOrDefault(item => item.Viewer.Snapshot?.Kind == DesignKind.Board)?.Viewer;
                    // After the finding is focused, the other viewers mirror whatever component it
                    // selected. The net focus starts after the flag is reset.
                    if (boardView != null) { _crossProbingChecklist = true; try { boardView.FocusFinding(finding); foreach (var item in _checklistViews.Where(item => !ReferenceEquals(item.Viewer, boardView))) item.ReflectSelection(boardView.SelectedComponent, null); } finally { _crossProbingChecklist = false; } FocusReferencedNet(boardView); }
                }
                else { ShowNavigation(navigation, DesignKind.Board, null); _reviewTabs.SelectedIndex = 0; ShowCompactInspector(); _viewer.FocusFinding(finding); FocusReferencedNet(_viewer); }
                return;
            }
            string? netName;
            // The net fallback applies only without a stable identity and uses an exact,
            // case-sensitive name match. Highlighting is done by net code.
            if (!hasStableIdentity && !string.IsNullOrEmpty(netName = target.NetName) && navigation.BoardSnapshot?.Board?.Nets.All.FirstOrDefault(candidate => candidate.Name == netName) is { } net)
            {
                if (_checklistWindow != null || IsDockedChecklistReview)
                {
                    await RefreshChecklistGraphicsAsync(id, navigation);
                    if (!IsCurrent()) return;
                    DesignReviewControl? currentPcbView = _checklistViews.FirstOrDefault(item => item.Viewer.Snapshot?.Kind == DesignKind.Board)?.Viewer;
                    if (currentPcbView != null) currentPcbView.HighlightedNetCode = net.NetCode;
                }
                else { ShowNavigation(navigation, DesignKind.Board, null); _reviewTabs.SelectedIndex = 0; ShowCompactInspector(); _viewer.HighlightedNetCode = net.NetCode; }
                _status($"Highlighted saved PCB net {netName}.");
                return;
            }
            // With a UUID that matched nothing, the message names the missing UUID; otherwise it
            // reports that no unambiguous target exists.
            _status(hasStableIdentity ? "This finding's KiCad UUID is unavailable in the current saved design." : "This finding has no unambiguous graphical target. Inspect its evidence.");
        }
    }
}
