using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using LiveMarkdown.Avalonia;

namespace TorlaVo.KiCad;

/// <summary>
/// One conversation message: a caption and its text, rendered as Markdown (with component
/// reference links) for TorlaVo's replies and as selectable plain text for the user's messages.
/// </summary>
public sealed class CompanionMessageView : UserControl
{
    private readonly MarkdownRenderer? _markdown;
    private readonly SelectableTextBlock? _plain;

    public CompanionMessageView(string label, string text, bool assistant, Action<string> status, CompanionReferenceContext? references = null)
    {
        Name = assistant ? "CompanionAssistantMessage" : "CompanionMessage";
        Text = text;
        var body = new StackPanel { Spacing = 4 };
        body.Children.Add(new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse("#66716F") });
        if (assistant)
        {
            _markdown = CompanionMarkdown.CreateRenderer(status, references);
            _markdown.MarkdownBuilder.Append(text);
            body.Children.Add(_markdown);
        }
        else
        {
            _plain = new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
            body.Children.Add(_plain);
        }
        Content = new Border
        {
            Child = body,
            Padding = new Thickness(10, 8),
            Margin = new Thickness(assistant ? 0 : 40, 4, assistant ? 40 : 0, 4),
            CornerRadius = new CornerRadius(8),
            Background = Brush.Parse(assistant ? "#F3F6F5" : "#E6F2EF")
        };
    }

    public string Text { get; private set; }

    /// <summary>Shows new text; streamed text that extends the shown text is appended, anything else replaces it.</summary>
    public void UpdateText(string text)
    {
        if (text == Text) return;
        if (_markdown is not null)
        {
            if (text.StartsWith(Text, StringComparison.Ordinal)) _markdown.MarkdownBuilder.Append(text[Text.Length..]);
            else { _markdown.MarkdownBuilder.Clear(); _markdown.MarkdownBuilder.Append(text); }
        }
        else _plain!.Text = text;
        Text = text;
    }

    public void UpdateReferenceContext(CompanionReferenceContext? references)
    {
        if (_markdown is not null) CompanionMarkdown.SetReferenceContext(_markdown, references);
    }
}
