/*
 * Provides the checklist-review helpers for the companion view: small predicates over checklist
 * results and design items, builders for saved-snapshot review panes that cross-probe selections
 * into one another, and two nested state holders. Review panes share one list of navigations, and
 * every selection or sheet change bumps `_checklistTargetVersion`. `ChecklistEvidenceRequest`
 * captures that version and `_selectionVersion` when it is created, so `IsCurrent` discards work
 * that finishes after the user has moved on. `CompanionTaskDialog` keeps the task dialog's
 * controls and flags; `BranchVersion` works the same way and stops a slow branch read from
 * overwriting newer input or a closed dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Connectivity;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Checklists;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad;

public sealed partial class CompanionView
{
    /// <summary>
    /// Only these four outcome strings count as recorded; any other outcome value, or null, returns
    /// false.
    /// </summary>
    private static bool IsRecordedOutcome(CheckResult result) =>
        result.Outcome is "passed" or "failed" or "needs_information" or "error";

    private static bool HasCheckFinding(CheckResult result) => result.HasFinding;

    private static bool NeedsInformation(CheckResult result) => result.Outcome == "needs_information";

    private static bool IsCheckError(CheckResult result) => result.Outcome == "error";

    private static bool ShowsPcb(FloatingDesignNavigation view) =>
        view.Viewer.Snapshot?.Kind == DesignKind.Board;

    private static Guid FootprintId(Footprint footprint) => footprint.Id;

    private static IEnumerable<Pad> FootprintPads(Footprint item) => item.Pads;

    private static IEnumerable<Zone> FootprintZones(Footprint item) => item.Zones;

    private static bool HasOutline(List<Vector2L> outline) => outline.Count > 0;

    private static Control ProposalSummaryLabel(CompanionProposal? proposal, INameScope scope)
    {
        // A null proposal gives an empty summary. Other operation kinds use the design
        // description, or empty if that is null. Only pin-type corrections get the fixed label
        // followed by the operation reference.
        var summary = proposal is null ||
                      proposal.Design.Operation.Kind != DesignOperationKind.SchematicPinType
            ? proposal?.Design.Description ?? ""
            : "Pin electrical type correction · " + proposal.Design.Operation.Reference;
        return Label(summary, 12);
    }

    private static bool IsRootSheet(DesignSheet sheet) => sheet.ParentKey == null;

    private static GridLength ColumnWidth(ColumnDefinition column) => column.Width;

    /// <summary>
    /// Children in grid rows 0 and 3 are treated as edge rows; children in rows 1 and 2 are not.
    /// </summary>
    private static bool IsEdgeRow(Control child) => Grid.GetRow(child) is 0 or 3;

    /// <summary>
    /// Counts vertical margins, so a child 100 high with margins of 4 above and below gives 108.
    /// </summary>
    private static double OuterHeight(Control child) =>
        child.Bounds.Height + child.Margin.Top + child.Margin.Bottom;

    private static bool IsOtherViewer(FloatingDesignNavigation view, DesignReviewControl viewer) =>
        !ReferenceEquals(view.Viewer, viewer);

    /// <summary>
    /// `ownerIds` must have at least one element, and only the first is compared. Schematic
    /// components never match.
    /// </summary>
    private static bool IsOwnerFootprint(DesignComponent item, Guid[] ownerIds) =>
        item.Kind == DesignKind.Board && item.ItemId == ownerIds[0];

    /// <summary>
    /// Matches when the clicked id is the footprint itself or any of its pads, graphics, property
    /// texts or zones.
    /// </summary>
    private static bool OwnsClickedItem(Footprint footprint, ChecklistIssueReview boardIssue) =>
        footprint.Id == boardIssue.ClickedItemId ||
        footprint.Pads.Any(item => item.Id == boardIssue.ClickedItemId) ||
        footprint.Graphics.Any(item => item.Id == boardIssue.ClickedItemId) ||
        footprint.PropertyTexts.Any(item => item.Id == boardIssue.ClickedItemId) ||
        footprint.Zones.Any(item => item.Id == boardIssue.ClickedItemId);

    /// <summary>
    /// Selection and sheet events are ignored while a cross-probe is already running, or once
    /// another task or graphics index has replaced this review. Checking the index by reference
    /// means a rebuilt index with equal content still counts as stale.
    /// </summary>
    private bool IsChecklistReviewCurrent(DesignNavigationIndex index, Guid id) =>
        !_crossProbingChecklist &&
        _selected == id &&
        _checklistGraphicsTask == id &&
        ReferenceEquals(_checklistGraphicsIndex, index);

    private Control CreateChecklistReviewView(DesignNavigationIndex index,
        List<FloatingDesignNavigation> views, Guid id, string title,
        DesignSnapshot snapshot, string sheetKey)
    {
        // Board components are all kept, but schematic components only when they sit on
        // `sheetKey`. If `snapshot` is null, its kind is null and no component passes the filter.
        var viewer = new DesignReviewControl
        {
            Name = title == "Schematic" ? "ChecklistReviewSchematicViewer" : "ChecklistReviewPcbViewer",
            MinHeight = 80,
            Snapshot = snapshot,
            SheetInstancePath = sheetKey,
            Components = index.Components
                .Where(component => component.Kind == snapshot?.Kind &&
                                    (component.Kind == DesignKind.Board || component.SheetKey == sheetKey))
                .ToArray(),
        };
        var navigation = new FloatingDesignNavigation(index, viewer);
        // `views` is shared by every pane built for this review, and the handler below enumerates
        // it when it fires, so panes added later are also reached.
        views.Add(navigation);
        navigation.SheetChangedByUser += () => OnChecklistReviewSheetChanged(index, id);
        viewer.ComponentSelected += component =>
        {
            // Selections raised while the navigation is switching sheets are ignored, as are
            // selections from a review that is no longer current.
            if (navigation.IsChangingSheet || !IsChecklistReviewCurrent(index, id)) return;
            // Bumping the version makes any pending evidence request stale, because its captured
            // `RequestVersion` no longer matches.
            _checklistTargetVersion++;
            // With the flag set, selections that `ReflectSelection` raises in other panes fail
            // `IsChecklistReviewCurrent` and do not cross-probe back.
            _crossProbingChecklist = true;
            try
            {
                foreach (var other in views.Where(view => !ReferenceEquals(view, navigation)))
                {
                    // A false result means the component could not be matched to a single item in
                    // that pane. The message is posted once for each pane that fails.
                    if (!other.ReflectSelection(component, null))
                        _status("Multiple component matches. Choose a sheet or component to cross-probe.");
                }
            }
            finally
            {
                // Reset in `finally` so an exception in one pane cannot leave every later
                // selection ignored.
                _crossProbingChecklist = false;
            }
        };

        // Row 0 holds the title, row 1 the sheet navigation, and the star row gives the viewer the
        // remaining height.
        var content = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*"), RowSpacing = 4 };
        content.Children.Add(Label(title + " · saved snapshot", 14));
        Add(content, navigation, 0, 1);
        Add(content, viewer, 0, 2);
        return content;
    }

    private void OnChecklistReviewSheetChanged(DesignNavigationIndex index, Guid id)
    {
        // A user sheet change invalidates pending evidence requests and clears the courtyard
        // highlights from the previous target.
        if (!IsChecklistReviewCurrent(index, id)) return;
        _checklistTargetVersion++;
        ClearChecklistCourtyardHighlights();
    }

    /// <summary>
    /// Fields are filled when a request is created; the version and id fields are compared against
    /// the owner's live state to decide whether results may still be applied.
    /// </summary>
    private sealed class ChecklistEvidenceRequest
    {
        public int RequestVersion;
        public CompanionView Owner = null!;
        public int SelectionVersion;
        public Guid Id;
        public CheckEvidence Evidence = null!;
        public CrossProbeTarget Target = null!;
        public Board IssueBoard = null!;
        public string? SheetPath;
        public DesignComponent Component = null!;
        public Guid BoardItem;
        public string? NetName;

        /// <summary>
        /// All five conditions must hold. A newer target, a new selection, a different selected or
        /// displayed task, or view shutdown each makes the request stale.
        /// </summary>
        internal bool IsCurrent() =>
            RequestVersion == Owner._checklistTargetVersion &&
            SelectionVersion == Owner._selectionVersion &&
            Owner._selected == Id &&
            Owner._checklistPanel.TaskId == Id &&
            !Owner._closing.IsCancellationRequested;

        /// <summary>
        /// Also requires that the owner still shows graphics for this task and that its graphics
        /// index matches the one the work was computed for.
        /// </summary>
        internal bool MatchesGraphics(DesignNavigationIndex targetIndex) =>
            IsCurrent() &&
            Owner._checklistGraphicsTask == Id &&
            Owner._checklistGraphicsIndex is { } index &&
            ChecklistGraphicsMatch(index, targetIndex);

        internal ChecklistIssueReview CreateBoardIssue() =>
            ChecklistIssueReviewService.Create(IssueBoard, Evidence, Target);

        internal ConnectionWidthReview CreateConnectionWidthReview(Board copperBoard) =>
            ConnectionWidthReviewService.Create(copperBoard, Evidence, Target);

        internal ChecklistIssueReview CreateSchematicIssue(
            TorlaVo.Core.Model.Schematic.Schematic issueSchematic) =>
            ChecklistIssueReviewService.Create(issueSchematic, Evidence, Target, Component.SheetKey);

        /// <summary>
        /// Compares the GUID's default string form, which is lowercase with hyphens, against the
        /// target's UUID strings. A UUID in another case or format will not match.
        /// </summary>
        internal bool MatchesTargetItem(DesignComponent component) =>
            (Target.FootprintUuid != null && component.Kind == DesignKind.Board &&
             component.ItemId.ToString() == Target.FootprintUuid) ||
            (Target.BoardItemUuid != null && component.Kind == DesignKind.Board &&
             component.ItemId.ToString() == Target.BoardItemUuid) ||
            (Target.SymbolUuid != null && component.Kind == DesignKind.Schematic &&
             component.ItemId.ToString() == Target.SymbolUuid);

        /// <summary>
        /// Board components always pass. Schematic components pass if any of their sheet path,
        /// sheet key or symbol path equals `SheetPath`.
        /// </summary>
        internal bool IsOnSheet(DesignComponent component) =>
            component.Kind == DesignKind.Board ||
            component.SheetPath == SheetPath ||
            component.SheetKey == SheetPath ||
            component.SymbolPath == SheetPath;

        internal bool ShowsComponentKind(FloatingDesignNavigation view) =>
            view.Viewer.Snapshot?.Kind == Component.Kind;

        internal bool IsBoardItem(BoardItem item) => item.Id == BoardItem;

        internal bool IsTargetNet(NetInfo net) => net.Name == NetName;

        internal void ReportHighlight(DesignReviewControl view) =>
            Owner._status(view.IsFindingPositionOnly
                ? "Showing the reported PCB location; exact item geometry is unavailable in the saved design."
                : "Highlighted the exact saved PCB item geometry.");

        internal void ClearSelections()
        {
            // Setting the flag stops the cleared selections from cross-probing into the other
            // panes.
            Owner._crossProbingChecklist = true;
            try
            {
                Owner._viewer.SelectComponent(null);
                foreach (var view in Owner._checklistViews)
                    view.Viewer.SelectComponent(null);
            }
            finally
            {
                Owner._crossProbingChecklist = false;
            }
        }
    }

    /// <summary>
    /// Holds the controls and state of one task dialog. `Closed`, `Creating` and `BranchVersion`
    /// gate asynchronous updates so they only land on a live, idle dialog.
    /// </summary>
    private sealed class CompanionTaskDialog
    {
        public CompanionTaskRecord? Preferred;
        public string? CurrentSource;
        public CompanionView Owner = null!;
        public TextBox Source = null!;
        public int BranchVersion;
        public TextBox BaseRef = null!;
        public ComboBox Mode = null!;
        public ComboBox Start = null!;
        public Func<string, Task<string>> ReadBranch = null!;
        public bool Closed;
        public bool Creating;
        public TextBox Branch = null!;
        public bool SynchronizingProject;
        public ComboBox Project = null!;
        public List<CompanionProjectChoice> Choices = null!;
        public TextBox Parent = null!;
        public StackPanel Existing = null!;
        public StackPanel Fresh = null!;
        public string? Kind;
        public TextBox Title = null!;
        public Window Dialog = null!;
        public TextBlock Error = null!;
        public ProgressBar Progress = null!;
        public Button Cancel = null!;
        public Button Proceed = null!;
        public TextBox ProjectName = null!;

        internal bool IsPreferredProject(CompanionProjectChoice choice) =>
            choice.Key == CompanionProjectIdentity.Key(Preferred);

        internal bool IsCurrentSource(CompanionProjectChoice choice) =>
            SameSavedProject(choice.SourcePath, CurrentSource);

        internal async Task BrowseSourceAsync()
        {
            var storage = TopLevel.GetTopLevel(Owner)!.StorageProvider;
            var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Choose a saved KiCad design",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("KiCad design")
                    {
                        Patterns = ["*.kicad_pro", "*.kicad_pcb", "*.kicad_sch"],
                    },
                ],
            });
            // A cancelled picker or a non-local item yields null, and the source text is left
            // unchanged.
            var path = files.FirstOrDefault()?.TryGetLocalPath();
            if (path != null)
                Source.Text = path;
        }

        internal async Task RefreshBranchAsync()
        {
            // Captures a fresh version. A later refresh, a branch edit or closing the dialog each
            // bumps `BranchVersion`, so this call's result is then dropped.
            var version = ++BranchVersion;
            BaseRef.IsEnabled = Mode.SelectedIndex == 0;
            var path = Source.Text;
            // The branch is read only when starting from an existing project (`Start` 0) in mode 1
            // and the source file exists. `File.Exists` returns false for null or empty text.
            if (Start.SelectedIndex != 0 || Mode.SelectedIndex != 1 || !File.Exists(path))
                return;
            try
            {
                // The branch is read for the folder containing the chosen design file.
                var current = await ReadBranch(Path.GetDirectoryName(Path.GetFullPath(path))!);
                if (!Closed && !Creating && version == BranchVersion && !Owner._closing.IsCancellationRequested)
                    Branch.Text = current;
            }
            catch (Exception ex) when (ex is PluginException or IOException or UnauthorizedAccessException
                or ArgumentException or InvalidOperationException or Win32Exception)
            {
                // Errors from stale reads are also dropped, so they cannot overwrite the status of
                // newer work.
                if (!Closed && !Creating && version == BranchVersion && !Owner._closing.IsCancellationRequested)
                    Owner._status(ex.Message);
            }
        }

        internal async void OnModeChanged(object? sender, SelectionChangedEventArgs e)
        {
            await RefreshBranchAsync();
        }

        internal void OnProjectChanged(object? sender, SelectionChangedEventArgs e)
        {
            // The flag breaks the loop in which setting `Source.Text` fires `OnSourceChanged`,
            // which would set `Project.SelectedItem` again.
            if (SynchronizingProject || Project.SelectedItem is not CompanionProjectChoice choice)
                return;
            SynchronizingProject = true;
            try
            {
                Source.Text = choice.SourcePath ?? "";
            }
            finally
            {
                SynchronizingProject = false;
            }
        }

        internal async void OnSourceChanged(object? sender, AvaloniaPropertyChangedEventArgs change)
        {
            if (change.Property != TextBox.TextProperty)
                return;
            if (!SynchronizingProject)
            {
                SynchronizingProject = true;
                try
                {
                    // When no choice matches the typed path, the selection becomes null and the
                    // placeholder below is shown instead.
                    Project.SelectedItem = Choices.FirstOrDefault(choice =>
                        SameSavedProject(choice.SourcePath, Source.Text));
                }
                finally
                {
                    SynchronizingProject = false;
                }
                Project.PlaceholderText = string.IsNullOrWhiteSpace(Source.Text)
                    ? "Choose a project"
                    : "Custom saved design";
            }
            await RefreshBranchAsync();
        }

        internal void OnBranchChanged(object? sender, AvaloniaPropertyChangedEventArgs change)
        {
            // A branch edit, including one made by the user, bumps the version so an in-flight
            // read does not replace the typed text.
            if (change.Property == TextBox.TextProperty)
                BranchVersion++;
        }

        internal async Task BrowseParentAsync()
        {
            var storage = TopLevel.GetTopLevel(Owner)!.StorageProvider;
            var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Choose the new project's parent folder",
                AllowMultiple = false,
            });
            var path = folders.FirstOrDefault()?.TryGetLocalPath();
            if (path != null)
                Parent.Text = path;
        }

        internal void UpdateStartMode()
        {
            Existing.IsVisible = Start.SelectedIndex == 0;
            Fresh.IsVisible = Start.SelectedIndex == 1;
            // The title is swapped only while it still holds one of the two default texts, so a
            // title the user typed is kept.
            if (Kind == "chat" && Title.Text is "Chat" or "Create design")
                Title.Text = Start.SelectedIndex == 1 ? "Create design" : "Chat";
        }

        internal async void OnStartChanged(object? sender, SelectionChangedEventArgs e)
        {
            UpdateStartMode();
            await RefreshBranchAsync();
        }

        internal void OnCancel(object? sender, RoutedEventArgs e)
        {
            Dialog.Close(false);
        }

        internal void OnClosing(object? sender, WindowClosingEventArgs e)
        {
            // Closing is refused while a task is being created, unless the whole view is shutting
            // down.
            if (Creating && !Owner._closing.IsCancellationRequested)
                e.Cancel = true;
        }

        internal void OnClosed(object? sender, EventArgs e)
        {
            Closed = true;
            // Marking the dialog closed and bumping the version makes any branch read still in
            // flight discard its result.
            BranchVersion++;
        }
    }
}
