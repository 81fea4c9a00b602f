/*
 * Manages the checklist panel's control state, its per-task draft memory and the inline editor for
 * a single check. RefreshControls derives every enabled and visible flag from TaskId, _definition,
 * _running, the editor's visibility and the dirty and stale flags, then redraws the check list.
 * Drafts are keyed by task and project folder. Each one holds a deep clone of the definition, the
 * bound results and a snapshot of any open editor, so switching tasks can restore them. EditCheck
 * fills the editor, and SaveCheckEditor rebuilds a CheckDefinition from it and validates the whole
 * checklist before replacing _definition and calling Changed.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TorlaVo.KiCad.Core.Checklists;

namespace TorlaVo.KiCad;

public sealed partial class ChecklistPanel : UserControl
{
    private void RefreshControls()
    {
        bool available=TaskId.HasValue&&_definition is not null;
        InitializeTemplateFields();
        // _updating is held true only while the title and version boxes are written from the
        // definition.
        _updating=true;
        _title.Text=_definition?.Title??"";
        _version.Text=_definition?.Version??"";
        _updating=false;
        _version.IsEnabled=_title.IsEnabled=_checks.IsEnabled=available&&!_running;
        _projectChoice.IsEnabled=available&&!_running&&_projects.Count>0;
        _projectChoice.PlaceholderText=_definition is not null&&_selectedProject is null?_definition.Title + " · unsaved project copy":"Select project checklist";
        ToolTip.SetTip(_projectChoice,_definition is null?null:$"{_definition.Title}\n{_definition.Id} · {_definition.Version}");
        // The checklist cannot be saved or run while the check editor is open; the edit must first
        // be saved to the draft or cancelled.
        _save.IsEnabled=available&&!_running&&!_editor.IsVisible;_reload.IsEnabled=TaskId.HasValue&&!_running;
        // The existing visibility is kept only when there are unsaved changes or an open editor;
        // this line can hide the button but never shows it.
        _discardReload.IsVisible=(IsDirty||_editor.IsVisible)&&_discardReload.IsVisible;
        _discardReload.IsEnabled=!_running;
        // The null-forgiving access is reached only when available is true, which already requires
        // a non-null _definition.
        _run.IsEnabled=available&&!_running&&!_editor.IsVisible&&_definition!.Checks.Any(check=>check.Enabled);
        _stop.IsVisible=_running;
        _stop.IsEnabled=_running;
        _float.IsEnabled=available;
        // Fixes are offered only for current results; once results are marked stale the button
        // stays disabled even if _fixChecks is not empty.
        _fix.IsEnabled=available&&!_running&&!_resultsStale&&_fixChecks.Count>0;
        _fix.Content="Prepare fixes (" + _fixChecks.Count.ToString(CultureInfo.CurrentCulture) + ")";
        _context.Text=TaskId.HasValue?$"Project checklist{(IsDirty?" · unsaved changes":"")}\n{ProjectFolder}":
            "Choose a task to review its saved design.";
        _context.MaxLines=2;
        _context.TextWrapping=TextWrapping.NoWrap;
        _context.TextTrimming=TextTrimming.CharacterEllipsis;
        ToolTip.SetTip(_context,ProjectFolder);
        RefreshChecks();
    }

    /// <summary>
    /// Stores nothing unless a task, project folder and definition all exist, and overwrites any
    /// earlier draft under the same key. The definition is cloned so later edits to _definition do
    /// not change the stored copy.
    /// </summary>
    private void RememberDraft()
    {
        if(TaskId.HasValue&&ProjectFolder is not null&&_definition is not null)
            _drafts[DraftKey()]=new DraftState(Clone(_definition),_selectedProject,IsDirty,
                _boundResults,_resultsStale,CaptureCheckEditor());
    }

    /// <summary>
    /// Clones again on the way out, so the stored draft stays unchanged and can be restored a
    /// second time. Results are bound first, then marked stale if the draft recorded them as stale.
    /// </summary>
    private void RestoreDraft(DraftState draft)
    {
        _definition=Clone(draft.Definition);_selectedProject=draft.Stored;
        IsDirty=draft.IsDirty;
        BindResults(draft.Results);
        if(draft.ResultsStale) MarkResultsStale("Task draft restored.");
        RestoreCheckEditor(draft.Editor);
    }

    /// <summary>
    /// Cancels any in-flight binding work and replaces the token source with a fresh one, so later
    /// work gets an uncancelled token. It also drops the pending update and its preview hash, hides
    /// the update controls and closes the check editor.
    /// </summary>
    private void CancelBinding()
    {
        _bindingCancellation.Cancel();_bindingCancellation.Dispose();
        _bindingCancellation=new();_bindingVersion++;
        _pendingUpdate=null;_previewDraftHash=null;
        _applyUpdate.IsVisible=_inspectUpdate.IsVisible=false;
        _updateDetails.Text="";_editor.IsVisible=false;
    }

    /// <summary>
    /// For example, task 42 and folder C:\p give "42|C:\p"; a null TaskId or folder contributes an
    /// empty string.
    /// </summary>
    private string DraftKey()=>TaskId + "|" + ProjectFolder;

    /// <summary>
    /// Falls back to the raw CheckId when there is no definition or no check with that ID.
    /// </summary>
    private string ResultTitle(CheckResult result)=>
        _definition?.Checks.FirstOrDefault(check=>check.Id==result.CheckId)?.Title??result.CheckId;

    private void Status(string message){_status.Text=message;StatusChanged?.Invoke(message);}

    /// <summary>
    /// A record with-expression copies only the top level, so the checks list and each check's
    /// RequiredInputs, Limitations and Parameters collections are rebuilt here. A null parameter
    /// map stays null, and a copied map keeps ordinal key comparison.
    /// </summary>
    private static ChecklistDefinition Clone(ChecklistDefinition value)=>value with
    {
        Checks=[.. value.Checks.Select(check=>check with
        {
            RequiredInputs=[.. check.RequiredInputs],
            Execution=check.Execution with
            {
                Limitations=[.. check.Execution.Limitations],
                Parameters=check.Execution.Parameters is null?null:
                    new Dictionary<string,JsonElement>(check.Execution.Parameters,StringComparer.Ordinal)
            }
        })]
    };

    /// <summary>
    /// Two definitions hash alike only when they serialize to identical UTF-8 bytes under the
    /// shared options.
    /// </summary>
    private static string DraftHash(ChecklistDefinition value)=>
        ChecklistJson.Hash(JsonSerializer.SerializeToUtf8Bytes(value,ChecklistJson.Options));

    /// <summary>
    /// Groups the exception types treated as expected failures of reading, parsing or validating a
    /// checklist file.
    /// </summary>
    private static bool IsFileError(Exception error)=>error is IOException or
        UnauthorizedAccessException or JsonException or ChecklistValidationException or
        ArgumentException or NotSupportedException;

    /// <summary>
    /// The outcome "failed" is shown as "Finding"; any unrecognised code is shown as "Not run".
    /// </summary>
    private static string OutcomeLabel(string outcome)=>outcome switch
    {
        "passed"=>"Passed","failed"=>"Finding","needs_information"=>"Needs information",
        "error"=>"Error","cancelled"=>"Cancelled",_=>"Not run"
    };

    private static TextBlock Text(string text,double size)=>
        new(){Text=text,FontSize=size,TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center};

    private static Button Action(string label,string name,UiIcon icon,bool primary=false)
    {
        // The third argument is passed as false for every action button; the name is assigned
        // afterwards.
        Button button=UiIcons.Button(label,icon,false,primary);
        button.Name=name;
        return button;
    }

    private static void Add(Grid grid,Control child,int row)
    {Grid.SetRow(child,row);grid.Children.Add(child);}

    /// <summary>
    /// Builds the editor layout once and returns the shared _editor border. Static-only and AI-only
    /// fields live in separate panels whose visibility RefreshEditorMode toggles. Cancel hides the
    /// editor without touching _definition.
    /// </summary>
    private Control BuildEditor()
    {
        StackPanel panel=new(){Spacing=6,Margin=new Thickness(8)};
        panel.Children.Add(new TextBlock{Text="Check definition",FontSize=13,FontWeight=Avalonia.Media.FontWeight.SemiBold});
        Field(panel,"Stable ID",_checkId);
        Field(panel,"Title",_checkTitle);
        Grid choices=new(){ColumnDefinitions=new ColumnDefinitions("*,*,*"),ColumnSpacing=6};
        choices.Children.Add(_checkCategory);
        Grid.SetColumn(_checkSeverity,1);choices.Children.Add(_checkSeverity);
        Grid.SetColumn(_checkKind,2);choices.Children.Add(_checkKind);
        panel.Children.Add(choices);
        Field(panel,"Required input IDs (comma separated)",_checkInputs);
        Field(_staticFields,"Registered runner",_checkRunner);
        Field(_staticFields,"Parameters (JSON object)",_checkParameters);
        panel.Children.Add(_staticFields);
        Field(_aiFields,"AI instructions",_checkInstructions);
        _aiFields.Children.Add(_checkEvidence);
        _aiFields.Children.Add(Text("AI checks must cite evidence and report missing inputs instead of guessing.",11));
        panel.Children.Add(_aiFields);
        WrapPanel buttons=new();
        Button accept=Action("Save check to draft","ChecklistSaveCheck",UiIcon.Check,true);
        accept.Click+=(_,_)=>SaveCheckEditor();
        Button cancel=Action("Cancel edit","ChecklistCancelEdit",UiIcon.Cancel);
        cancel.Click+=(_,_)=>{_editor.IsVisible=false;RefreshControls();};
        _removeCheck.Click+=(_,_)=>
        {
            // Removal is refused for the last remaining check. Filtering by ID drops every check
            // carrying the edited ID.
            if(_definition is null||_editingId is null)return;
            if(_definition.Checks.Count<=1){Status("A checklist must retain at least one check. Disable it instead.");return;}
            _definition=_definition with{Checks=[.. _definition.Checks.Where(check=>check.Id!=_editingId)]};
            _editor.IsVisible=false;Changed();
            Status("Check removed from the draft. Save the checklist to retain this change.");
        };
        buttons.Children.Add(accept);buttons.Children.Add(cancel);buttons.Children.Add(_removeCheck);
        panel.Children.Add(buttons);
        _checkKind.SelectionChanged+=(_,_)=>RefreshEditorMode();
        _editor.Background=Avalonia.Media.Brush.Parse("#F4F7F8");
        _editor.BorderBrush=Avalonia.Media.Brush.Parse("#CBD5D8");
        _editor.BorderThickness=new Thickness(1);
        _editor.CornerRadius=new CornerRadius(4);
        // Disabling the horizontal scrollbar makes the panel fit the editor's width, while
        // MaxHeight caps it at 370 with vertical scrolling.
        _editor.Child=new ScrollViewer{Content=panel,MaxHeight=370,
            HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled};
        return _editor;
    }

    /// <summary>
    /// A null check starts a new one, and kind is used only in that case. A new check gets an ID
    /// such as "custom.check-" plus the first eight hex digits of a fresh GUID, and only new checks
    /// have an editable ID. The call is ignored without a definition or while a run is in progress.
    /// </summary>
    private void EditCheck(CheckDefinition? check,string kind="static")
    {
        if(_definition is null||_running)return;
        _editingId=check?.Id;
        _checkId.Text=check?.Id??"custom.check-"+Guid.NewGuid().ToString("N")[..8];
        _checkId.IsEnabled=check is null;
        _checkTitle.Text=check?.Title??"";
        _checkCategory.SelectedItem=check?.Category??"Schematic";
        _checkSeverity.SelectedItem=check?.Severity??"review";
        _checkKind.SelectedItem=check?.Kind??kind;
        _checkRunner.SelectedItem=check?.Execution.RunnerId??"kicad.native_erc";
        // A check without parameters shows "{}" so the static editor always starts from a valid
        // JSON object.
        _checkParameters.Text=check?.Execution.Parameters is null?"{}":
            JsonSerializer.Serialize(check.Execution.Parameters,ChecklistJson.Options);
        _checkInstructions.Text=check?.Execution.Instructions??"";
        _checkInputs.Text=check is null?"":string.Join(", ",check.RequiredInputs);
        _removeCheck.IsVisible=check is not null;
        _editor.IsVisible=true;
        _tabs.SelectedIndex=0;
        RefreshEditorMode();
        RefreshControls();
    }

    private void RefreshEditorMode()
    {
        // Any selection other than "ai", including none, is treated as a static check.
        bool isAi=(_checkKind.SelectedItem as string)=="ai";
        _staticFields.IsVisible=!isAi;
        _aiFields.IsVisible=isAi;
    }

    /// <summary>
    /// Returns null when the editor is hidden. Otherwise it snapshots the raw field text, using the
    /// same defaults as EditCheck for empty selections.
    /// </summary>
    private CheckEditorDraft? CaptureCheckEditor()=>_editor.IsVisible?
        new CheckEditorDraft(_editingId,_checkId.Text??"",_checkTitle.Text??"",
            _checkCategory.SelectedItem as string??"Schematic",
            _checkSeverity.SelectedItem as string??"review",
            _checkKind.SelectedItem as string??"static",
            _checkRunner.SelectedItem as string??"kicad.native_erc",
            _checkParameters.Text??"{}",_checkInstructions.Text??"",
            _checkInputs.Text??""):null;

    /// <summary>
    /// Mirrors EditCheck from a snapshot, but does not switch tabs or call RefreshControls; the
    /// caller's refresh covers that.
    /// </summary>
    private void RestoreCheckEditor(CheckEditorDraft? draft)
    {
        if(draft is null){_editor.IsVisible=false;return;}
        _editingId=draft.EditingId;
        _checkId.Text=draft.Id;
        _checkId.IsEnabled=draft.EditingId is null;
        _checkTitle.Text=draft.Title;
        _checkCategory.SelectedItem=draft.Category;
        _checkSeverity.SelectedItem=draft.Severity;
        _checkKind.SelectedItem=draft.Kind;
        _checkRunner.SelectedItem=draft.Runner;
        _checkParameters.Text=draft.Parameters;
        _checkInstructions.Text=draft.Instructions;
        _checkInputs.Text=draft.Inputs;
        _removeCheck.IsVisible=draft.EditingId is not null;
        _editor.IsVisible=true;
        RefreshEditorMode();
    }

    /// <summary>
    /// Returns false without a definition or on a JSON or validation error. In that case
    /// _definition stays unchanged, the editor stays open and the message is reported through
    /// Status.
    /// </summary>
    private bool SaveCheckEditor()
    {
        if(_definition is null)return false;
        try
        {
            bool ai=(_checkKind.SelectedItem as string)=="ai";
            Dictionary<string,JsonElement>? parameters=null;
            // Parameters are parsed only for static checks. Keys are compared ordinally, so
            // {"a":1,"a":2} is rejected. Each value is cloned because the JsonDocument is disposed
            // at the end of this block.
            if(!ai)
            {
                using JsonDocument document=JsonDocument.Parse(_checkParameters.Text??"{}");
                if(document.RootElement.ValueKind!=JsonValueKind.Object)
                    throw new JsonException("Runner parameters must be a JSON object.");
                parameters=new(StringComparer.Ordinal);
                foreach(JsonProperty property in document.RootElement.EnumerateObject())
                    if(!parameters.TryAdd(property.Name,property.Value.Clone()))
                        throw new JsonException("Duplicate runner parameter: " + property.Name);
            }
            // The matched check supplies Enabled and the execution fields not set below; without a
            // match, a blank CheckExecution is used and the check starts enabled.
            CheckDefinition? current=_definition.Checks.FirstOrDefault(item=>item.Id==_editingId);
            CheckExecution blank=new();
            CheckExecution existing=current?.Execution??blank;
            // An edited check keeps its original ID whatever the text box holds. Inputs "a, , b"
            // become ["a","b"]. Switching kind resets the other kind's execution fields to blank
            // defaults.
            CheckDefinition check=new()
            {
                Id=_editingId??(_checkId.Text??"").Trim(),
                Title=(_checkTitle.Text??"").Trim(),
                Category=_checkCategory.SelectedItem as string??"Schematic",
                Severity=_checkSeverity.SelectedItem as string??"review",
                Kind=ai?"ai":"static",
                Enabled=current?.Enabled??true,
                RequiredInputs=(_checkInputs.Text??"").Split(',',
                    StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries),
                Execution=ai?existing with{
                    Instructions=(_checkInstructions.Text??"").Trim(),
                    EvidenceRequired=true,
                    RunnerId=blank.RunnerId,
                    Parameters=blank.Parameters}:existing with{
                    RunnerId=_checkRunner.SelectedItem as string,
                    Parameters=parameters,
                    Instructions=blank.Instructions,
                    EvidenceRequired=blank.EvidenceRequired}
            };
            // A new check is appended at the end; an edited one is replaced in its existing
            // position.
            ChecklistDefinition next=_definition with
            {
                Checks=_editingId is null?[.. _definition.Checks,check]:
                    [.. _definition.Checks.Select(item=>item.Id==_editingId?check:item)]
            };
            // Validation runs on the candidate before assignment, so an invalid edit leaves the
            // current definition in place.
            ChecklistValidator.ThrowIfInvalid(next);
            _definition=next;_editor.IsVisible=false;Changed();
            Status("Check saved to draft. Save the checklist to retain it in the project.");
            return true;
        }
        catch(Exception error) when(error is JsonException or ChecklistValidationException)
        {Status("Check was not changed. " + error.Message);return false;}
    }

    private static TextBox Input(string name)=>new(){Name=name,FontSize=12,
        HorizontalAlignment=HorizontalAlignment.Stretch};

    private static void Field(StackPanel panel,string label,Control input)
    {panel.Children.Add(Text(label,11));panel.Children.Add(input);}
}
