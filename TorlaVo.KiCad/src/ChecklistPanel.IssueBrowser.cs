/*
 * Builds two parts of the checklist panel: an issue browser that filters and pages a check
 * result's evidence, and a library page for refreshing, importing, previewing and saving checklist
 * templates. The issue browser's controls are created on the first BuildIssueBrowser call and
 * reused afterwards. Each filter or pager change runs RenderIssuePage, which rebuilds the cards
 * and the sources panel for the current page. The store calls for refreshing and importing run on
 * background tasks. Their results are dropped if _bindingVersion changed while they ran, and
 * cancellation comes from the shared _bindingCancellation token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TorlaVo.KiCad.Core.Checklists;

namespace TorlaVo.KiCad;

public sealed partial class ChecklistPanel : UserControl
{
    /// <summary>
    /// Always returns the same StackPanel; only the first call lays out the controls and attaches
    /// handlers, so later calls just swap the result and re-render.
    /// </summary>
    private Control BuildIssueBrowser(CheckResult result, bool navigate)
    {
        if (_issueBrowser is null)
        {
            _issueBrowser = new StackPanel { Name = "ChecklistIssueBrowser", Spacing = 6 };
            _issuePageStatus.Name = "ChecklistIssuePageStatus";
            AutomationProperties.SetName(_issueSearch, "Filter issue descriptions, rules and involved items");
            AutomationProperties.SetName(_issueSeverity, "Issue severity");
            AutomationProperties.SetName(_issueCategory, "Native issue group");
            AutomationProperties.SetName(_issuePrevious, "Previous issue page");
            AutomationProperties.SetName(_issueNext, "Next issue page");
            _issueBrowser.Children.Add(_issueSearch);
            var filters = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 6 };
            filters.Children.Add(_issueSeverity);
            Grid.SetColumn(_issueCategory, 1);
            filters.Children.Add(_issueCategory);
            _issueBrowser.Children.Add(filters);
            var pager = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 6 };
            pager.Children.Add(_issuePageStatus);
            Grid.SetColumn(_issuePrevious, 1);
            pager.Children.Add(_issuePrevious);
            Grid.SetColumn(_issueNext, 2);
            pager.Children.Add(_issueNext);
            _issueBrowser.Children.Add(pager);
            _issueBrowser.Children.Add(_issueCards);
            // Any filter edit jumps back to the first page through ResetIssuePage, which does
            // nothing while _updatingIssueFilters is set.
            _issueSearch.TextChanged += (_, _) => ResetIssuePage();
            _issueSeverity.SelectionChanged += (_, _) => ResetIssuePage();
            _issueCategory.SelectionChanged += (_, _) => ResetIssuePage();
            _issuePrevious.Click += (_, _) =>
            {
                if (_issuePage > 0)
                {
                    _issuePage--;
                    RenderIssuePage();
                }
            };
            // There is no upper bound check here; RenderIssuePage clamps the page, and it disables
            // Next on the last page.
            _issueNext.Click += (_, _) => { _issuePage++; RenderIssuePage(); };
        }
        // Filters are cleared only when both the result changes and navigation was requested.
        // Re-rendering the same result, or a new one without navigation, keeps the user's search
        // and selections; a group selection is cleared when the result has no groups.
        if (!ReferenceEquals(_issueResult, result) && navigate)
        {
            // Explicit navigation resets the filters; otherwise existing filters are kept as a preference.
            _updatingIssueFilters = true;
            // These three assignments raise filter events; the flag set above keeps them from each
            // rendering the old _issueResult, and a single render happens after the result is
            // stored.
            _issueSearch.Text = "";
            _issueSeverity.SelectedIndex = _issueCategory.SelectedIndex = 0;
            _issuePage = 0;
            _updatingIssueFilters = false;
        }
        // Must be assigned before RenderIssuePage, which reads it and returns early while it is
        // null.
        _issueResult = result;
        RenderIssuePage();
        return _issueBrowser;
    }
    private void ResetIssuePage()
    {
        if (_updatingIssueFilters) return;
        _issuePage = 0;
        RenderIssuePage();
    }
    private void RenderIssuePage()
    {
        if (_issueResult is null) return;
        string query = (_issueSearch.Text ?? "").Trim();
        // Native totals are data counts, not browsable issue records. Summary and
        // Result Sources disclose them; the issue log must not pretend they are items.
        IssueRow[] rows = _issueResult.Evidence.Select((evidence, index) => new IssueRow(evidence, index))
            .Where(row => !IsNativeCountEvidence(row.Evidence)).ToArray();
        // Changing SelectedIndex raises SelectionChanged, so the flag suppresses that nested
        // reset. The previous flag value is restored rather than cleared, so an update already in
        // progress in BuildIssueBrowser stays suppressed.
        if (_issueCategory.SelectedIndex > 0 && !rows.Any(row => row.Evidence.Category is not null))
        {
            bool updating = _updatingIssueFilters;
            _updatingIssueFilters = true;
            _issueCategory.SelectedIndex = 0;
            _updatingIssueFilters = updating;
        }
        IssueRow[] matches = rows.Where(row => MatchesIssue(row.Evidence, query)).ToArray();
        // Ceiling division with a floor of one page; for example with a page size of 25, 51
        // matches give (51 + 24) / 25 = 3 pages, and 0 matches still give 1, so the clamp below
        // never gets a negative upper bound.
        int pages = Math.Max(1, (matches.Length + IssuePageSize - 1) / IssuePageSize);
        // The clamp pulls the page back when Next overshoots or when a narrower filter leaves
        // fewer pages than before.
        _issuePage = Math.Clamp(_issuePage, 0, pages - 1);
        int start = _issuePage * IssuePageSize;
        IssueRow[] page = matches.Skip(start).Take(IssuePageSize).ToArray();
        _issueCards.Children.Clear();
        foreach (IssueRow row in page)
        {
            // row.Index is the evidence's position in the full Evidence list, native count entries
            // included, not its position on this page.
            _issueCards.Children.Add(BuildEvidenceCard(_issueResult, row.Evidence, row.Index));
        }
        if (page.Length == 0)
        {
            // The message tells apart a check with no browsable evidence and filters that hide
            // everything.
            _issueCards.Children.Add(Text(rows.Length == 0 ? "No issue details were recorded for this check." : "No issues match these filters.", 12));
        }
        // With a page size of 25, 30 matches out of 40 rows on the second page gives start 25 and
        // 5 cards, shown as "26–30 of 30 issues · 40 total"; the total suffix appears only when
        // filters hide something.
        _issuePageStatus.Text = matches.Length == 0
            ? $"0 of {rows.Length} issues"
            : $"{start + 1}–{start + page.Length} of {matches.Length} issues" + (matches.Length == rows.Length ? "" : $" · {rows.Length} total");
        _issuePrevious.IsEnabled = _issuePage > 0;
        _issueNext.IsEnabled = _issuePage + 1 < pages;
        // The group filter is hidden when no row has a category, which pairs with the reset of its
        // selection above.
        _issueCategory.IsVisible = rows.Any(row => row.Evidence.Category is not null);
        // The sources panel describes only the evidence on the visible page, so it is rebuilt on
        // every page or filter change.
        RenderIssueSources(_issueResult, page.Select(row => row.Evidence));
    }
    private bool MatchesIssue(CheckEvidence evidence, string query)
    {
        // Index 0 keeps everything, 1 and 2 keep non-excluded errors or warnings by exact
        // case-sensitive severity text, and 3 keeps excluded entries of any severity.
        bool severity = _issueSeverity.SelectedIndex switch
        {
            1 => evidence.Severity == "error" && !evidence.Excluded,
            2 => evidence.Severity == "warning" && !evidence.Excluded,
            3 => evidence.Excluded,
            _ => true
        };
        // The mapping is positional, so the group combo's item order must stay aligned with these
        // category strings.
        string? category = _issueCategory.SelectedIndex switch
        {
            1 => "violations",
            2 => "unconnected_items",
            3 => "schematic_parity",
            _ => null
        };
        // An empty query matches every row. Otherwise the text is matched case-insensitively
        // against the description, the rule id and the involved item descriptions, and a null rule
        // id never matches.
        return severity && (category is null || evidence.Category == category) && (query.Length == 0 ||
            evidence.Description.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            evidence.RuleId?.Contains(query, StringComparison.OrdinalIgnoreCase) == true ||
            evidence.ItemDescriptions.Any(item => item.Contains(query, StringComparison.OrdinalIgnoreCase)));
    }
    private void RenderIssueSources(CheckResult result, IEnumerable<CheckEvidence> page)
    {
        var container = new StackPanel { Spacing = 8, Margin = new Thickness(0, 6) };
        // This count uses the whole Evidence list, including native count entries that the issue
        // list leaves out.
        container.Children.Add(Text($"Reviewed {result.CompletedAt.ToLocalTime():g} · {result.Evidence.Count} evidence entries", 11));
        foreach (CheckEvidence count in result.Evidence.Where(IsNativeCountEvidence))
        {
            container.Children.Add(Text(count.Description, 11));
        }
        container.Children.Add(Text("Sources for the displayed issue page:", 11));
        // Each evidence becomes its non-blank source, revision, location, rule and URI joined by
        // newlines; the ordinal Distinct shows identical blocks once when several issues share
        // them.
        foreach (string source in page.Select(evidence => string.Join("\n", new[] { evidence.Source, evidence.Revision, evidence.Location, evidence.RuleId, evidence.Uri }
            .Where(value => !string.IsNullOrWhiteSpace(value)))).Distinct(StringComparer.Ordinal))
        {
            container.Children.Add(new SelectableTextBlock { Text = source, FontSize = 11, TextWrapping = TextWrapping.Wrap });
        }
        foreach (string assumption in result.Assumptions)
        {
            container.Children.Add(Text("Assumption: " + assumption, 11));
        }
        if (result.MissingInputs.Count > 0)
        {
            container.Children.Add(Text("Input keys: " + string.Join(", ", result.MissingInputs), 11));
        }
        _resultSources.Content = container;
    }
    /// <summary>
    /// Row 2 is the only star row of the six, and the library list is placed at index 2, so it
    /// takes the remaining height.
    /// </summary>
    private Control BuildLibraryPage()
    {
        var page = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto,Auto"), RowSpacing = 6, Margin = new Thickness(0, 8) };
        _libraryScopes.ItemsSource = new[]
        {
            new TabItem { Header = "Project", FontSize = 12 },
            new TabItem { Header = "User", FontSize = 12 },
            new TabItem { Header = "Organization", FontSize = 12 },
            new TabItem { Header = "Global", FontSize = 12 }
        };
        // Switching the scope tab calls the synchronous RefreshLibraries; only the Refresh button
        // reloads libraries from the store.
        _libraryScopes.SelectionChanged += (_, _) => RefreshLibraries();
        page.Children.Add(_libraryScopes);
        var actions = new WrapPanel();
        Button refresh = Action("Refresh library", "ChecklistLibraryRefresh", UiIcon.Refresh, false);
        refresh.Click += async (_, _) => await RefreshLibrariesAsync();
        Button import = Action("Import full project copy", "ChecklistLibraryImport", UiIcon.Download, false);
        import.Click += async (_, _) =>
        { if (_libraryList.SelectedItem is StoredChecklist library) await ImportLibraryAsync(library); else Status("Select a library checklist to import."); };
        Button preview = Action("Preview source update", "ChecklistPreviewUpdate", UiIcon.Compare, false);
        // Import and Preview both act on the selected StoredChecklist and only report a status
        // message when nothing is selected.
        preview.Click += (_, _) => { if (_libraryList.SelectedItem is StoredChecklist library) PreviewUpdate(library); else Status("Select the source library version to preview."); };
        actions.Children.Add(refresh); actions.Children.Add(import); actions.Children.Add(preview);
        Add(page, actions, 1);
        _libraryList.ItemTemplate = new FuncDataTemplate<StoredChecklist>((item, _) =>
        {
            var panel = new StackPanel { Spacing = 3, Margin = new Thickness(6) };
            if (item is null) return panel;
            panel.Children.Add(new TextBlock { Text = item.Definition.Title, FontSize = 12, FontWeight = FontWeight.SemiBold });
            panel.Children.Add(Text($"{item.Definition.Version} · {item.Definition.Checks.Count} checks{(item.IsReadOnly ? " · read only" : "")}", 11));
            return panel;
        });
        _libraryList.SelectionChanged += (_, _) =>
        {
            if (_libraryList.SelectedItem is StoredChecklist item)
            {
                // The details text changes only when an item is selected; clearing the selection
                // leaves the previous text in place.
                _libraryDetails.Text = item.Definition.Id + "\n" + item.FilePath + "\nImport copies all checks and records this source version.";
            }
        };
        Add(page, _libraryList, 2);
        Add(page, _libraryDetails, 3);
        // Preview is read-only and separate. Show details only when the user has something to act on.
        var updatePage = new StackPanel { Spacing = 6 };
        updatePage.Children.Add(_updateDetails);
        _applyUpdate.IsVisible = false;
        _inspectUpdate.IsVisible = false;
        _inspectUpdate.Click += (_, _) => InspectProposedChecklist();
        _applyUpdate.Click += async (_, _) => await ApplyPreviewedUpdateAsync();
        updatePage.Children.Add(_inspectUpdate);
        updatePage.Children.Add(_applyUpdate);
        Add(page, updatePage, 4);
        var save = new StackPanel { Spacing = 4 };
        save.Children.Add(Text("Save current project checklist as a versioned library template", 12));
        save.Children.Add(Text("Stable template ID (for example hobby.general)", 11));
        save.Children.Add(_templateId);
        var row = new WrapPanel();
        row.Children.Add(_templateVersion);
        Button userButton = Action("Save to User", "ChecklistSaveUserTemplate", UiIcon.Upload, false);
        // A User save passes a null folder, while an Organization save passes the folder text box.
        // Version and id fall back to empty strings when their boxes are null.
        userButton.Click += async (_, _) => await SaveTemplateAsync("user", _templateVersion.Text ?? "", null, _templateId.Text ?? "");
        Button org = Action("Save to Organization", "ChecklistSaveOrganizationTemplate", UiIcon.Upload, false);
        org.Click += async (_, _) => await SaveTemplateAsync("organization", _templateVersion.Text ?? "", _organizationFolder.Text, _templateId.Text ?? "");
        row.Children.Add(userButton);
        row.Children.Add(org);
        save.Children.Add(row);
        save.Children.Add(_organizationFolder);
        save.Children.Add(Text("Library versions are immutable. Increment the version to publish changed checks.", 11));
        Add(page, save, 5);
        return page;
    }

    public async Task<bool> RefreshLibrariesAsync()
    {
        // The binding version, store and token are captured before the await, so a rebind during
        // the background call can be detected and its result discarded.
        int version = _bindingVersion;
        ChecklistStore store = Store!;
        CancellationToken token = _bindingCancellation.Token;
        try
        {
            // Passing the token to Task.Run as well means a cancellation before the task starts
            // also ends in the OperationCanceledException handler.
            IReadOnlyList<StoredChecklist> libraries = await Task.Run(() => store.ListLibrariesAsync(token), token);
            if (version != _bindingVersion) return false;
            _libraries = libraries;
            RefreshLibraries();
            Status("Checklist library refreshed.");
            return true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return false; }
        catch (Exception exception) when (IsFileError(exception))
        {
            // A failure is reported only if the panel is still on the same binding; either way the
            // call returns false and leaves _libraries unchanged.
            if (version == _bindingVersion)
            {
                Status("Library could not be refreshed. Existing selections were retained. " + exception.Message);
            }
            return false;
        }
    }

    public async Task<bool> ImportLibraryAsync(StoredChecklist library)
    {
        // Without a project folder the import returns false with no status message.
        if (ProjectFolder is null) return false;
        // Import is refused while the project draft is dirty or the editor is open.
        if (IsDirty || _editor.IsVisible) { Status("Save or explicitly discard the project draft before importing a library checklist."); return false; }
        // Only User, Organization or Global checklists can be imported; a project-scoped entry is
        // rejected.
        if (library.Definition.Scope == "project") { Status("Select a User, Organization or Global checklist to import."); return false; }
        int version = _bindingVersion;
        string projectFolder = ProjectFolder;
        ChecklistStore store = Store!;
        CancellationToken token = _bindingCancellation.Token;
        try
        {
            // The import runs off the UI thread; the null argument is passed straight to
            // ImportToProjectAsync.
            StoredChecklist project = await Task.Run(() => store.ImportToProjectAsync(projectFolder, library, null, token), token);
            if (version != _bindingVersion) return false;
            // After a successful import the new checklist is appended and made current, and
            // results are cleared to an empty set. The pickers and controls are refreshed, the
            // draft is remembered, DefinitionChanged is raised, and the first tab is selected.
            _projects = _projects.Append(project).ToArray();
            SetProject(project);
            BindResults(Array.Empty<CheckResult>());
            RefreshProjectPicker();
            RefreshLibraries();
            RefreshControls();
            RememberDraft();
            DefinitionChanged?.Invoke();
            Status("Full checklist copied into the project. Library changes require an explicit update preview.");
            _tabs.SelectedIndex = 0;
            return true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return false; }
        catch (Exception exception) when (IsFileError(exception))
        {
            // On a file error, _projects and the current project are left as they were; the
            // message appears only for the current binding.
            if (version == _bindingVersion) Status("Import failed; existing project checklists were retained. " + exception.Message);
            return false;
        }
    }
}
