/*
 * Shows one saved source-metadata string as a control with a header label, a copy button, a
 * one-line summary and a toggle that reveals a scrollable details panel. The string is parsed once
 * into a CompanionIssueReferencePresentation, which supplies the summary, the document list and
 * whether the record could be read. The details panel is built lazily the first time it is
 * expanded and then kept. Copy and expansion report outward through the status callback and the
 * ExpansionChanged event.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace TorlaVo.KiCad;

/// <summary>
/// Presents one saved source-metadata reference with a summary and expandable details.
/// </summary>
public sealed class CompanionIssueReferenceView : UserControl
{
    /// <summary>
    /// Built once in the constructor from the raw text; the summary, details and readability notice
    /// all read from it.
    /// </summary>
    private readonly CompanionIssueReferencePresentation _presentation;
    /// <summary>
    /// Receives the user-facing result messages of a copy attempt.
    /// </summary>
    private readonly Action<string> _status;
    private readonly Button _toggle;
    private readonly TextBlock _toggleLabel;
    private readonly Control _toggleIcon;
    /// <summary>
    /// Starts hidden with no content; SetExpanded fills it on the first expansion.
    /// </summary>
    private readonly ScrollViewer _details;
    public string Text { get; }
    public bool IsExpanded { get; private set; }
    public event Action<bool>? ExpansionChanged;

    public CompanionIssueReferenceView(string label, string original, Action<string> status)
    {
        Text = original;
        _status = status;
        _presentation = CompanionIssueReferencePresentation.Create(original);
        Name = "CompanionIssueReferences";

        StackPanel root = new() { Spacing = 5 };
        Grid header = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });
        Button copy = UiIcons.Button("Copy source metadata", UiIcon.Copy, true, false);
        copy.Name = "IssueReferenceCopy";
        // CopyAsync catches its own exceptions, so failures do not escape this async event
        // handler.
        copy.Click += async (_, _) => await CopyAsync();
        Grid.SetColumn(copy, 1);
        header.Children.Add(copy);
        root.Children.Add(header);
        root.Children.Add(new TextBlock
        {
            Name = "IssueReferenceSummary",
            Text = _presentation.Summary,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        });

        _toggle = UiIcons.Button("View source details", UiIcon.ChevronRight, false, false);
        _toggle.Name = "IssueReferenceToggle";
        _toggle.HorizontalAlignment = HorizontalAlignment.Left;
        // The casts and child indexes rely on UiIcons.Button producing a StackPanel with the icon
        // first and the label second; a different layout would throw here.
        StackPanel toggleContent = (StackPanel)_toggle.Content!;
        _toggleIcon = toggleContent.Children[0];
        // Rotating about the centre turns the chevron in place, so the 90-degree turn in
        // SetExpanded makes it point down.
        _toggleIcon.RenderTransformOrigin = RelativePoint.Center;
        _toggleLabel = (TextBlock)toggleContent.Children[1];
        _toggle.Click += (_, _) => SetExpanded(!IsExpanded);
        root.Children.Add(_toggle);

        // Height is capped at 320 with vertical scrolling, while horizontal scrolling is disabled
        // so long metadata wraps to the available width.
        _details = new ScrollViewer
        {
            Name = "IssueReferenceDetails",
            MaxHeight = 320,
            IsVisible = false,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(0, 5, 6, 0)
        };
        root.Children.Add(_details);

        Content = root;
        AutomationProperties.SetName(this, "Saved reference sources");
    }

    public void SetExpanded(bool expanded)
    {
        // Repeating the current state returns early, so the event fires only on a real change.
        if (IsExpanded == expanded) return;
        IsExpanded = expanded;
        // Listeners are notified before the details are built and shown.
        ExpansionChanged?.Invoke(expanded);
        // After a collapse the content is kept, so reopening reuses the same panel.
        if (expanded && _details.Content is null) _details.Content = CreateDetails();
        _details.IsVisible = expanded;
        string label = expanded ? "Hide source details" : "View source details";
        _toggleLabel.Text = label;
        _toggleIcon.RenderTransform = expanded ? new RotateTransform(90) : null;
        AutomationProperties.SetName(_toggle, label);
        ToolTip.SetTip(_toggle, label);
    }

    /// <summary>
    /// Lists a title and a citation-kind line for each document, then an availability notice chosen
    /// by IsReadable, then a collapsed expander holding the raw text.
    /// </summary>
    private StackPanel CreateDetails()
    {
        StackPanel panel = new() { Spacing = 9 };
        foreach (CompanionIssueReferenceDocument document in _presentation.Documents)
        {
            panel.Children.Add(new SelectableTextBlock
            {
                Text = document.Title,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            panel.Children.Add(new TextBlock
            {
                Text = document.CitationFormat == "pages" ? "PDF page references" : "Document text references",
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            });
        }

        panel.Children.Add(new SelectableTextBlock
        {
            Name = "IssueReferenceAvailability",
            Text = _presentation.IsReadable
                ? "This saved list identifies documents supplied for an earlier fix. Their page text is unavailable in later turns. Use Fix now again or attach a current document before relying on its contents."
                : "This saved reference record could not be read. Its exact metadata is retained for inspection. Capture fresh documents before relying on their contents.",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        });
        Expander technical = new()
        {
            Name = "IssueReferenceTechnicalDetails",
            Header = "Technical metadata",
            IsExpanded = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = new SelectableTextBlock
            {
                Name = "IssueReferenceOriginal",
                Text = Text,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            }
        };
        panel.Children.Add(technical);
        return panel;
    }

    private async System.Threading.Tasks.Task CopyAsync()
    {
        try
        {
            // The top level is null while the control is not attached to a window, which is
            // reported as an unavailable clipboard.
            Avalonia.Input.Platform.IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null)
            {
                _status("Clipboard unavailable.");
                return;
            }
            // The unparsed original string is copied, not the summary.
            await clipboard.SetTextAsync(Text);
            _status("Source metadata copied.");
        }
        catch (Exception)
        {
            // Any failure from the platform clipboard produces this same generic message.
            _status("Could not copy to the clipboard. Try again.");
        }
    }
}
