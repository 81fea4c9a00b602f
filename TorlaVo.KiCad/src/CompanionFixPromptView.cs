/*
 * Renders a parsed fix request as a bordered block. It shows a header with its label and a copy
 * button, then the title, the issue and, when present, the advice and missing inputs. An expander
 * holds the instructions and the indented issue data. Copy places the exact saved message on the
 * clipboard, not the parsed parts, and reports through the status callback. Opening or closing the
 * expander is raised through ExpansionChanged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;

namespace TorlaVo.KiCad;

/// <summary>
/// A saved "Fix now" request shown as a review block: the issue and the advised resolution, with
/// the full instructions and issue data behind an expander and a copy of the exact message.
/// </summary>
public sealed class CompanionFixPromptView : UserControl
{
    /// <summary>
    /// Kept unparsed so the copy reproduces the message exactly as saved.
    /// </summary>
    private readonly string _message;
    private readonly Action<string> _status;

    public CompanionFixPromptView(string label, string message, CompanionFixPromptPresentation presentation, Action<string> status)
    {
        _message = message;
        _status = status;
        Name = "CompanionFixPrompt";
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        var copy = UiIcons.Button("Copy fix request", UiIcon.Copy, true, false);
        copy.Name = "FixPromptCopy";
        copy.Click += async (_, _) => await CopyAsync();
        Grid.SetColumn(copy, 1);
        header.Children.Add(copy);
        var details = new StackPanel { Spacing = 6 };
        details.Children.Add(new SelectableTextBlock { Text = presentation.Instructions, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        details.Children.Add(new SelectableTextBlock { Text = presentation.IssueData, FontSize = 11, FontFamily = new FontFamily("monospace"), TextWrapping = TextWrapping.Wrap });
        var expander = new Expander { Header = "Request details", Content = details, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        // Raised only for IsExpanded changes, with the new value. Other property changes are
        // ignored.
        expander.PropertyChanged += (_, change) => { if (change.Property == Expander.IsExpandedProperty) ExpansionChanged?.Invoke(expander.IsExpanded); };
        var body = new StackPanel { Spacing = 5 };
        body.Children.Add(header);
        body.Children.Add(new SelectableTextBlock { Text = presentation.Title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new SelectableTextBlock { Text = presentation.Issue, TextWrapping = TextWrapping.Wrap });
        // Advice and missing inputs are left out when empty rather than shown as blank lines.
        if (presentation.Resolution.Length > 0) body.Children.Add(new SelectableTextBlock { Text = "Advice: " + presentation.Resolution, FontSize = 12, TextWrapping = TextWrapping.Wrap });
        if (presentation.MissingInputs.Count > 0) body.Children.Add(new TextBlock { Text = "Missing inputs: " + string.Join(", ", presentation.MissingInputs), FontSize = 12, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(expander);
        // The 40-unit left margin matches the indent CompanionMessageView gives the user's own
        // messages.
        Content = new Border { Child = body, Padding = new Thickness(10, 8), Margin = new Thickness(40, 4, 0, 4), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), BorderBrush = Brush.Parse("#C9D6D2") };
    }

    public event Action<bool>? ExpansionChanged;

    private async Task CopyAsync()
    {
        // If the view has no top level or that has no clipboard, only the status is set and
        // nothing is copied.
        if (TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard) { _status("The clipboard is unavailable."); return; }
        await clipboard.SetTextAsync(_message);
        // Reported only after the clipboard write has finished.
        _status("Fix request copied.");
    }
}
