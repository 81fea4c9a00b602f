/*
 * Builds the companion's modal dialogs for starting work: a chooser of task kinds, a create-task
 * dialog that either attaches a saved KiCad design or sets up a new one, and a dialog that adds a
 * separate chat under a design review. Task creation runs from CreateTaskAsync or
 * CreateTaskForProjectAsync through ChooseTaskKindAsync into ShowCreateTaskDialogAsync, which
 * hands every field to CreateAndCloseAsync. Review chats run from CreateReviewChildChatAsync into
 * CreateAndSelectReviewChildAsync, which creates the child through _tasks and then rebinds and
 * selects it in the task list. Both paths check the shared _closing token, and review chats also
 * check _childChatCreations, _accessChanges and _taskSelectionVersion.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using TorlaVo.AI;
using TorlaVo.Core;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.Engineering;
using TorlaVo.Simulation;

namespace TorlaVo.KiCad;
public sealed partial class CompanionView:UserControl, IAsyncDisposable
{
    private async Task CreateReviewChildChatAsync(CompanionTaskRecord review)
    {
        // Add returns false when this review id is already in the set, so a second request while
        // the dialog is open does nothing. The finally below removes the id even if showing the
        // dialog throws.
        if(!_childChatCreations.Add(review.Id))return;
        try
        {
            var owner=TopLevel.GetTopLevel(this) as Window??
                throw new PluginException("The companion window is unavailable.");
            var dialog=new Window{Name="NewReviewChatDialog",Title="New chat under design review",Width=440,
                SizeToContent=SizeToContent.Height,WindowStartupLocation=WindowStartupLocation.CenterOwner,
                CanResize=false};
            var panel=new StackPanel{Margin=new(24),Spacing=12};
            panel.Children.Add(Label(review.Title,13));
            panel.Children.Add(Label("Start a separate conversation for this saved design.",13));
            var title=new TextBox{Name="NewReviewChatTitle",Text="New chat"};
            panel.Children.Add(title);
            var error=new TextBlock{Name="NewReviewChatError",TextWrapping=TextWrapping.Wrap,IsVisible=false};
            panel.Children.Add(error);
            var row=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8,
                HorizontalAlignment=HorizontalAlignment.Right};
            var cancel=UiIcons.Button("Cancel",UiIcon.Cancel);
            var create=UiIcons.Button("Create chat",UiIcon.Plus);
            cancel.Click+=(_,_)=>dialog.Close();
            create.Click+=async(_,_)=>
            {
                // All inputs stay disabled while creation is awaited, so repeated clicks cannot
                // start a second child chat.
                create.IsEnabled=cancel.IsEnabled=title.IsEnabled=false;
                try
                {
                    // A pending Access change on the same review blocks creation, and the user
                    // sees this message in the dialog.
                    if(_accessChanges.Contains(review.Id))
                        throw new PluginException("Wait for this review's Access change before creating a chat.");
                    await CreateAndSelectReviewChildAsync(review.Id,title.Text??"",_closing.Token);
                    dialog.Close();
                    _status("New chat created under the design review with a separate conversation.");
                }catch(OperationCanceledException) when(_closing.IsCancellationRequested)
                {
                    dialog.Close();
                }catch(Exception ex) when(ex is not OutOfMemoryException)
                {
                    // Only PluginException text is shown as written; any other failure gets a
                    // generic retry message. The inputs are re-enabled so the user can try again.
                    error.Text=ex is PluginException?ex.Message:
                        "The chat could not be created. Retry after the current operation finishes.";
                    error.IsVisible=true;
                    create.IsEnabled=cancel.IsEnabled=title.IsEnabled=true;
                }
            };
            row.Children.Add(cancel);
            row.Children.Add(create);
            panel.Children.Add(row);
            dialog.Content=panel;
            await dialog.ShowDialog(owner);
        }
        finally{_childChatCreations.Remove(review.Id);}
    }
    private async Task<CompanionTaskRecord> CreateAndSelectReviewChildAsync(
        Guid reviewId,string title,CancellationToken token)
    {
        // Snapshot of the selection counter; comparing it later shows whether the user picked
        // another task while the awaits ran.
        var selection=_taskSelectionVersion;
        // Creation runs on the thread pool, and the later UI updates happen after the await.
        var child=await Task.Run(()=>_tasks.CreateChildChatAsync(reviewId,title,token),token);
        // If the companion is closing, the child is returned without touching the task list.
        token.ThrowIfCancellationRequested();if(_closing.IsCancellationRequested)return child;
        // The user changed selection during creation, so the list is reloaded around their current
        // pick instead of jumping to the new child.
        if(selection!=_taskSelectionVersion){await ReloadTasksAsync(_selected);return child;}
        var tasks=await _tasks.ListAsync(token);
        // The check is repeated after the list fetch because selection can change during that
        // await too; the list is rebound but the user's selection is kept.
        if(selection!=_taskSelectionVersion){BindTaskGroups(tasks);_taskList.SelectedItem=
            tasks.FirstOrDefault(task=>task.Id==_selected);return child;}
        // Suppression stops the SelectedItem assignment from running the normal selection handler;
        // the child is then selected once, explicitly, by SelectTaskAsync below.
        _suppressTaskSelection=true;
        try
        {
            BindTaskGroups(tasks);
            _taskList.SelectedItem=tasks.FirstOrDefault(task=>task.Id==child.Id);
        }finally{_suppressTaskSelection=false;}
        RequestPage(CompanionPage.Tasks);
        await SelectTaskAsync(child,false);
        return child;
    }
    private static string ReviewFixChatTitle(string subject)
    {
        // Splitting with a null separator breaks on any whitespace and drops empty entries, so
        // runs of spaces, tabs and newlines collapse to single spaces.
        var normalized="Fix "+string.Join(" ",subject.Split((char[]?)null,
            StringSplitOptions.RemoveEmptyEntries));
        // The cap counts the "Fix " prefix: a 250-character result keeps its first 199 characters
        // plus the ellipsis, 200 in all.
        return normalized.Length>200?normalized[..199]+"…":normalized;
    }
    private Task CreateTaskAsync()=>ChooseTaskKindAsync();
    /// <summary>
    /// Skips the kind chooser and opens the create dialog directly with the default "chat" kind and
    /// no preselected project.
    /// </summary>
    private Task CreateTaskCoreAsync(Func<string,Task<string>> readBranch)=>
        ShowCreateTaskDialogAsync(readBranch);
    private Task CreateTaskForProjectAsync(CompanionTaskRecord project)=>
        ChooseTaskKindAsync(project);

    /// <summary>
    /// Offers one button per available kind. Each button closes the dialog with its kind id as the
    /// result, while Cancel closes with null.
    /// </summary>
    private async Task ChooseTaskKindAsync(CompanionTaskRecord? project=null)
    {
        var owner=TopLevel.GetTopLevel(this) as Window??
            throw new PluginException("The companion window is unavailable.");
        var dialog=new Window{Name="TaskKindChooser",Title="Start a task",Width=440,
            SizeToContent=SizeToContent.Height,WindowStartupLocation=WindowStartupLocation.CenterOwner,
            CanResize=false};
        var panel=new StackPanel{Margin=new(24),Spacing=12};
        panel.Children.Add(new TextBlock{Text="Start a task",FontSize=18,FontWeight=FontWeight.SemiBold});
        if(project!=null)panel.Children.Add(Label(CompanionProjectIdentity.Title(project),12));
        foreach(var kind in CompanionTaskKinds.Available)
        {
            // design_review gets the Analyze icon and every other kind gets the Task icon; the
            // same test picks the icon inside the button body.
            var choice=UiIcons.Button(kind.DisplayName,kind.Id=="design_review"?UiIcon.Analyze:UiIcon.Task);
            choice.Name="TaskKind_"+kind.Id;choice.HorizontalAlignment=HorizontalAlignment.Stretch;
            choice.HorizontalContentAlignment=HorizontalAlignment.Left;choice.Padding=new(12);
            var text=new StackPanel{Spacing=5};
            text.Children.Add(new TextBlock{Text=kind.DisplayName,FontWeight=FontWeight.SemiBold});
            text.Children.Add(new TextBlock
            {
                Text=kind.Description,FontSize=12,TextWrapping=TextWrapping.Wrap,Opacity=.8
            });
            var body=new Grid{ColumnDefinitions=new("Auto,*"),ColumnSpacing=12};
            body.Children.Add(UiIcons.Icon(kind.Id=="design_review"?UiIcon.Analyze:UiIcon.Task));
            Grid.SetColumn(text,1);body.Children.Add(text);choice.Content=body;
            choice.Click+=(_,_)=>dialog.Close(kind.Id);panel.Children.Add(choice);
        }
        var cancel=UiIcons.QuietButton("Cancel",UiIcon.Cancel);
        cancel.HorizontalAlignment=HorizontalAlignment.Right;
        cancel.Click+=(_,_)=>dialog.Close();panel.Children.Add(cancel);
        dialog.Content=panel;
        var selected=await dialog.ShowDialog<string?>(owner);
        // Continues only when a kind was picked and the companion is not closing. Branch reads are
        // wrapped in Task.Run so they stay off the UI thread.
        if(selected!=null&&!_closing.IsCancellationRequested)await ShowCreateTaskDialogAsync(root=>
            Task.Run(()=>ReadBranchAsync(root)),project,selected);
    }

    private async Task ShowCreateTaskDialogAsync(Func<string,Task<string>> readBranch,
        CompanionTaskRecord? preselected=null,string kind="chat")
    {
        // An explicit project wins over the task currently selected in the list.
        var preferred=preselected??_taskList.SelectedItem;
        var currentSource=OriginalTaskSource(_source.Text);
        var choices=TaskProjectChoices(preferred,currentSource);
        // With a preferred task, the initial project is the local-folder choice at the same
        // repository path. Without one, it is the first choice when no source is entered,
        // otherwise the choice whose source path matches the entered source.
        var initialProject=preferred!=null
            ?choices.FirstOrDefault(choice=>choice.Reference.Kind== CompanionProjectKind.LocalFolder&&
                Files.SamePath(choice.Reference.RepositoryPath,preferred.RepositoryPath))
            :string.IsNullOrWhiteSpace(currentSource)?choices.FirstOrDefault()
            :choices.FirstOrDefault(choice=>choice.SourcePath is not null&&
                Files.SamePath(choice.SourcePath,currentSource));
        // The typed source is kept only when no task is preferred; otherwise the matched project's
        // source path is used, which may be null.
        var initialSource=preferred==null&&!string.IsNullOrWhiteSpace(currentSource)?currentSource
            :initialProject?.SourcePath;
        var panel=new StackPanel{Margin=new(24),Spacing=10};
        var title=new TextBox{Name="NewTaskTitle",Text=CompanionTaskKinds.GetDisplayName(kind)};
        // Index 0 means Existing design. It is chosen when there is a preselected task, a matched
        // project or a source path; otherwise the dialog opens on New design.
        var start=new ComboBox
        {
            Name="TaskSourceMode",ItemsSource=new[]{"Existing design","New design"},
            SelectedIndex=preselected!=null||initialProject!=null||!string.IsNullOrWhiteSpace(initialSource)?
                0:1
        };
        var existing=new StackPanel{Spacing=10};
        var fresh=new StackPanel{Spacing=10};
        var projectName=new TextBox{Name="NewDesignName",Text="NewDesign"};
        var parent=new TextBox{Name="NewDesignParent",Text=_settings().Workspace};
        var source=new TextBox
        {
            Name="TaskDesignSource",Text=initialSource,
            PlaceholderText=_source.PlaceholderText
        };
        var project=new ComboBox
        {
            Name="TaskProject",ItemsSource=choices,SelectedItem=initialProject,
            PlaceholderText=string.IsNullOrWhiteSpace(initialSource)?"Choose a project":
                "Custom saved design",HorizontalAlignment=HorizontalAlignment.Stretch
        };
        AutomationProperties.SetName(project,"Project");
        project.ItemTemplate=new FuncDataTemplate<CompanionProjectChoice>((choice,_)=>
        {
            var text=new StackPanel{Spacing=2};
            if(choice==null)return text;
            text.Children.Add(new TextBlock
            {
                Text=choice.Title,FontWeight=FontWeight.Medium,TextWrapping=TextWrapping.Wrap
            });
            text.Children.Add(new TextBlock
            {
                Text=choice.SourcePath??choice.RepositoryPath,FontSize=11,TextWrapping=TextWrapping.Wrap,
                Opacity=.75
            });
            ToolTip.SetTip(text,choice.RepositoryPath+
                (choice.SourcePath==null?"":Environment.NewLine+choice.SourcePath));
            return text;
        },supportsRecycling:false);
        var mode=new ComboBox
        {
            Name="TaskWorkspaceMode",
            ItemsSource=new[]{"Isolated worktree (committed starting point)","Direct edits in the current branch"},
            SelectedIndex=0
        };
        // Default branch is "companion/" plus the first 8 of the 32 hex digits of a new Guid, for
        // example "companion/1a2b3c4d".
        var branch=new TextBox{Name="TaskBranch",Text="companion/"+Guid.NewGuid().ToString("N")[..8]};
        var baseRef=new TextBox{Text="HEAD"};
        // Incremented on every change to the branch text, so RefreshBranchAsync can tell whether
        // the branch changed while its read was in flight.
        var branchVersion=0;
        // creating blocks re-entry and window closing during creation, closed stops buttons from
        // being re-enabled after the window is gone, and synchronizingProject breaks the feedback
        // loop between the project combo and the source box.
        var creating=false;
        var closed=false;
        var synchronizingProject=false;
        panel.Children.Add(new TextBlock
        {
            Name="NewTaskKind",Text=CompanionTaskKinds.GetDisplayName(kind),FontSize=16,
            FontWeight=FontWeight.SemiBold
        });
        Field(panel,"Task name",title);
        Field(panel,"Start from",start);
        Field(existing,"Project",project);
        Field(existing,"Saved KiCad design",source);
        existing.Children.Add(Button("Choose saved design…",async()=>
        {
            var picker=new OpenFileDialog{Title="Attach saved KiCad design",AllowMultiple=false,
                Filters=new()
                {
                    new(){Name="KiCad design files",Extensions=new(){"kicad_pro","kicad_pcb","kicad_sch"}}
                }};
            var paths=await picker.ShowAsync(TopLevel.GetTopLevel(this) as Window??
                throw new PluginException("The companion window is unavailable."));
            if(paths?.FirstOrDefault() is string path&&!string.IsNullOrWhiteSpace(path))
                source.Text=path;
        }));
        Field(existing,"Workspace",mode);
        Field(existing,"Branch (new worktree branch or exact current branch)",branch);
        Field(existing,"Worktree base commit / branch / tag",baseRef);
        mode.SelectionChanged+=(_,_)=>
        {
            // The base ref applies only to isolated worktrees (index 0); direct mode edits the
            // checked-out branch.
            baseRef.IsEnabled=mode.SelectedIndex==0;
            _=RefreshBranchAsync();
        };
        project.SelectionChanged+=(_,_)=>
        {
            // Skips changes made by the source handler below, and changes to null, so clearing the
            // project never wipes the typed source.
            if(synchronizingProject||project.SelectedItem is not CompanionProjectChoice choice)return;
            synchronizingProject=true;
            try{source.Text=choice.SourcePath;}
            finally{synchronizingProject=false;}
            _=RefreshBranchAsync();
        };
        // Typing or picking a source path selects the project whose source path matches it, or
        // clears the project when none matches.
        source.PropertyChanged+=(_,e)=>
        {
            if(e.Property!=TextBox.TextProperty||synchronizingProject)return;
            synchronizingProject=true;
            try
            {
                project.SelectedItem=choices.FirstOrDefault(choice=>choice.SourcePath is not null&&
                    source.Text is string text&&Files.SamePath(choice.SourcePath,text));
            }finally{synchronizingProject=false;}
        };
        branch.PropertyChanged+=(_,e)=>
        {
            // This also counts changes made by RefreshBranchAsync itself, which keeps any older
            // read from overwriting a newer value.
            if(e.Property==TextBox.TextProperty)branchVersion++;
        };
        existing.Children.Add(Label("Worktrees allow tasks to run independently and start from a committed "+
            "revision. Direct mode preserves staged/unstaged edits, uses the already checked-out branch "+
            "(including main/master), and serializes writes to that checkout. Nothing is committed, merged "+
            "or pushed automatically.",12));
        Field(fresh,"Project name",projectName);
        Field(fresh,"Parent folder",parent);
        fresh.Children.Add(Button("Choose folder…",async()=>
        {
            var picker=new OpenFolderDialog{Directory=parent.Text};
            var path=await picker.ShowAsync(TopLevel.GetTopLevel(this) as Window??
                throw new PluginException("The companion window is unavailable."));
            if(!string.IsNullOrWhiteSpace(path))parent.Text=path;
        }));
        fresh.Children.Add(Label("A separate local project and blank-design Git baseline will be created. "+
            "Existing folders are never replaced. No cloud project, remote or upload is created.",12));
        panel.Children.Add(existing);
        panel.Children.Add(fresh);
        start.SelectionChanged+=(_,_)=>UpdateStartMode();
        UpdateStartMode();
        var owner=TopLevel.GetTopLevel(this) as Window??
            throw new PluginException("The companion window is unavailable.");
        var dialog=new Window{Title="New companion task",Width=650,MaxHeight=820,
            SizeToContent=SizeToContent.Height,WindowStartupLocation=WindowStartupLocation.CenterOwner};
        var error=new TextBlock{Name="TaskCreationError",TextWrapping=TextWrapping.Wrap,
            Foreground=Brushes.DarkRed,IsVisible=false};
        var progress=new ProgressBar{IsIndeterminate=true,Height=3,IsVisible=false};
        var buttons=new WrapPanel();
        var cancel=UiIcons.Button("Cancel",UiIcon.Cancel);
        cancel.Margin=new(0,8,10,0);
        cancel.Click+=(_,_)=>dialog.Close(false);
        var proceed=UiIcons.Button("Create task",primary:true);proceed.IsDefault=true;
        proceed.Margin=new(0,8,0,0);
        proceed.Click+=async(_,_)=>
        {
            // The creating flag, rather than the disabled button alone, also guards against a
            // second activation through IsDefault.
            if(creating)return;
            creating=true;
            proceed.IsEnabled=cancel.IsEnabled=false;
            error.IsVisible=false;progress.IsVisible=true;
            try
            {
                // Index 0 of the start combo means an existing design, and index 1 of the
                // workspace combo means direct edits. Null texts are passed as empty strings, and
                // the dialog itself is passed along with the values.
                await CreateAndCloseAsync(dialog,kind,title.Text??"",start.SelectedIndex==0,
                    project.SelectedItem as CompanionProjectChoice,source.Text,mode.SelectedIndex==1,
                    branch.Text??"",baseRef.Text??"",projectName.Text??"",parent.Text??"",_closing.Token);
            }catch(Exception ex) when(ex is not OutOfMemoryException)
            {
                error.Text=ex.Message;
                error.IsVisible=true;
            }finally
            {
                creating=false;
                progress.IsVisible=false;
                // Buttons are re-enabled only while the window is still open.
                if(!closed)proceed.IsEnabled=cancel.IsEnabled=true;
            }
        };
        dialog.Closing+=(_,e)=>
        {
            // Closing is refused while creation runs, which covers the window's own close button
            // since Cancel is already disabled.
            if(creating)e.Cancel=true;
        };
        dialog.Closed+=(_,_)=>closed=true;
        buttons.Children.Add(cancel);buttons.Children.Add(proceed);
        panel.Children.Add(error);panel.Children.Add(progress);
        panel.Children.Add(buttons);dialog.Content=new ScrollViewer{Content=panel};
        // The bool result is not used; any result of the dialog comes through CreateAndCloseAsync.
        await dialog.ShowDialog<bool>(owner);

        void UpdateStartMode()
        {
            // Exactly one of the two panels is visible, matching the start combo index.
            existing.IsVisible=start.SelectedIndex==0;
            fresh.IsVisible=start.SelectedIndex==1;
        }

        async Task RefreshBranchAsync()
        {
            // The branch is read only in direct mode with a chosen project, because direct mode
            // must use the branch already checked out.
            if(mode.SelectedIndex!=1||project.SelectedItem is not CompanionProjectChoice choice)return;
            var version=branchVersion;
            try
            {
                var current=await readBranch(choice.RepositoryPath);
                // The read branch is written only if the user made no edit meanwhile, the dialog
                // is still open and direct mode is still selected.
                if(version==branchVersion&&!closed&&mode.SelectedIndex==1)branch.Text=current;
            }catch(Exception ex) when(ex is not OutOfMemoryException)
            {
            }
        }
    }
}
