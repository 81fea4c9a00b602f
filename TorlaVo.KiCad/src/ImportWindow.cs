/*
 * Builds a modal dialog that turns a ProjectReview and the user's cloud projects into an
 * ImportChoice for publishing a KiCad project. The user picks copy or in-place mode, a target
 * repository, naming fields, a subfolder and the files to include. Selection handlers keep these
 * inputs consistent with the chosen mode. Publishing validates in-place mode and then closes the
 * dialog with the choice, while Cancel closes it without a result.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

public sealed class ImportWindow : Window {
    public ImportWindow(ProjectReview review, List<CloudProject> projects) {
        Title = "Add KiCad project"; Width = 760; Height = 800; MinWidth = 640; MinHeight = 600; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Spacing = 10, Margin = new(24) };
        panel.Children.Add(new TextBlock { Text = "Save all PCB and schematic edits in KiCad before publishing.", FontWeight = FontWeight.SemiBold });
        panel.Children.Add(new TextBlock { Text = review.ProjectFile, TextWrapping = TextWrapping.Wrap });
        var mode = new ComboBox { ItemsSource = new[] { "Publish a copy and open the cloud checkout", "Connect this folder in place" }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch }; MainWindow.Field(panel, "Publication", mode);
        // The first entry is a plain string, so a selected CloudProject means an existing
        // repository and index 0 means a new one.
        var target = new ComboBox { ItemsSource = new object[] { "Create a new cloud project" }.Concat(projects).ToList(), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch }; MainWindow.Field(panel, "Cloud repository", target);
        var name = new TextBox { Text = Path.GetFileNameWithoutExtension(review.ProjectFile) }; var description = new TextBox(); var folder = new TextBox { PlaceholderText = "e.g. boards/controller (optional)" };
        MainWindow.Field(panel, "New project name", name); MainWindow.Field(panel, "Description", description); MainWindow.Field(panel, "Repository subfolder", folder);
        var history = new CheckBox { Content = "Publish the entire current branch history, including other folders and deleted files", IsVisible = false }; panel.Children.Add(history);
        var note = new TextBlock { TextWrapping = TextWrapping.Wrap }; panel.Children.Add(note);
        // Each file is paired with its checkbox so the publish handler can map ticked boxes back
        // to file names; initial ticks come from the review's Selected flag.
        var checks = review.Files.Select(f => { var c = new CheckBox { Content = new TextBlock { Text = $"{f.Name}  ({f.Size:N0} bytes)" }, IsChecked = f.Selected }; return (f, c); }).ToList();
        var filesPanel = new StackPanel(); foreach (var (_, check) in checks) filesPanel.Children.Add(check); MainWindow.Field(panel, "Files to publish (100 MiB maximum)", new ScrollViewer { Content = filesPanel, Height = 180 });
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkRed }; panel.Children.Add(error);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = new Button { Content = "Cancel" }; cancel.Click += (_, _) => Close();
        var create = new Button { Content = "Publish & open" };
        // In-place mode is refused when the review reports a problem, or when history exists and
        // the user has not confirmed it. A PluginException only sets the red error text and leaves
        // the dialog open. Copy mode normalises the subfolder through DestinationFolder, while
        // in-place mode passes an empty destination. Index 0 of the target list yields a null
        // project through the as-cast.
        create.Click += (_, _) => { try { if (mode.SelectedIndex == 1 && review.InplaceProblem.Length != 0) throw new PluginException(review.InplaceProblem); if (mode.SelectedIndex == 1 && review.HasHistory && history.IsChecked != true) throw new PluginException("Confirm publication of the entire branch history or choose copy mode."); var destination = mode.SelectedIndex == 0 ? ProjectScanner.DestinationFolder(folder.Text ?? "") : ""; Close(new ImportChoice([.. checks.Where(f => f.c.IsChecked == true).Select(x => x.f.Name)], mode.SelectedIndex == 1 ? "inplace" : "copy", name.Text ?? "", description.Text ?? "", destination, target.SelectedItem as CloudProject, history.IsChecked == true)); } catch (PluginException ex) { error.Text = ex.Message; } };
        buttons.Children.Add(cancel); buttons.Children.Add(create); panel.Children.Add(buttons);
        // In-place mode resets the target to a new project and disables the target and subfolder
        // inputs. The history checkbox appears only when the review has history.
        mode.SelectionChanged += (_, _) => { var added = mode.SelectedIndex == 1; target.IsEnabled = !added; if (added) target.SelectedIndex = 0; folder.IsEnabled = !added; history.IsVisible = added && review.HasHistory; note.Text = added ? (review.InplaceProblem.Length > 0 ? review.InplaceProblem : "Adds a torlavo remote and publishes the current branch. Existing upstream and unrelated staged changes are preserved.") : "Copies saved files only. Existing destination files are never replaced."; };
        // Name and description are editable only when creating a new cloud project.
        target.SelectionChanged += (_, _) => { name.IsEnabled = target.SelectedIndex == 0; description.IsEnabled = target.SelectedIndex == 0; };
        Content = new ScrollViewer { Content = panel };
    }
}
