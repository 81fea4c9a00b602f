using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

/// <summary>
/// Form for the AI's clarification questions: each question offers its options (the recommended
/// one preselected) and a free-text answer; every question needs one of them before Submit.
/// Skip declines all of them. Once completed the form takes no more input.
/// </summary>
public sealed class CompanionQuestionView : UserControl
{
    private sealed record QuestionInput(CompanionQuestion Question, IReadOnlyList<(RadioButton Button, CompanionQuestionOption Option)> Options, TextBox Text);

    private readonly Func<IReadOnlyList<CompanionQuestionAnswer>, Task> _submit;
    private readonly Func<Task> _skip;
    private readonly Action<string> _status;
    private readonly List<QuestionInput> _inputs = [];
    private readonly Button _submitButton;
    private readonly Button _skipButton;
    private readonly TextBlock _outcome = new() { TextWrapping = TextWrapping.Wrap, IsVisible = false };
    private bool _busy;

    public CompanionQuestionView(CompanionQuestionRequest request, Func<IReadOnlyList<CompanionQuestionAnswer>, Task> submit, Func<Task> skip, Action<string> status)
    {
        Request = request; _submit = submit; _skip = skip; _status = status;
        Name = "CompanionQuestion";
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = request.Questions.Count == 1 ? "TorlaVo has a question" : $"TorlaVo has {request.Questions.Count} questions", FontWeight = FontWeight.SemiBold });
        foreach (var question in request.Questions)
        {
            // The group name includes the request id and the question id. Radio buttons of
            // different questions, or of two forms shown together, stay independent.
            var group = "question-" + request.RequestId.ToString("N") + "-" + question.Id;
            panel.Children.Add(new SelectableTextBlock { Text = question.Prompt, TextWrapping = TextWrapping.Wrap });
            // A question without options offers only free text.
            var options = (question.Options ?? []).Select(option =>
            {
                // Recommended options start checked.
                var button = new RadioButton { GroupName = group, IsChecked = option.Recommended, Content = new TextBlock
                {
                    Text = option.Label + (option.Recommended ? " (recommended)" : "") + (option.Description is { Length: > 0 } description ? " — " + description : ""),
                    TextWrapping = TextWrapping.Wrap
                } };
                panel.Children.Add(button);
                return (button, option);
            }).ToArray();
            var text = new TextBox { PlaceholderText = options.Length == 0 ? "Your answer" : "Or answer in your own words", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(text);
            _inputs.Add(new QuestionInput(question, options, text));
        }
        _submitButton = UiIcons.Button("Submit answers", UiIcon.Send, false, true); _submitButton.Name = "QuestionSubmit";
        _skipButton = UiIcons.Button("Skip", UiIcon.Cancel, false, false); _skipButton.Name = "QuestionSkip";
        _submitButton.Click += async (_, _) => await RunAsync(SubmitAsync, "Answers sent to TorlaVo.");
        _skipButton.Click += async (_, _) => await RunAsync(_skip, "Questions skipped.");
        var actions = new WrapPanel();
        actions.Children.Add(_submitButton); actions.Children.Add(_skipButton);
        panel.Children.Add(actions); panel.Children.Add(_outcome);
        Content = new Border { Child = new ScrollViewer { Content = panel, MaxHeight = 420 }, Padding = new Thickness(12), BorderThickness = new Thickness(1), BorderBrush = Brush.Parse("#B2CCC6"), CornerRadius = new CornerRadius(4) };
        Avalonia.Automation.AutomationProperties.SetName(this, "Answer TorlaVo's questions");
    }

    public CompanionQuestionRequest Request { get; }
    public Guid TaskId => Request.TaskId;
    public bool IsComplete { get; private set; }

    /// <summary>Ends the form (answered, skipped, cancelled or no longer pending) and shows why.</summary>
    public void Complete(string reason)
    {
        IsComplete = true;
        // Any other reason, including an empty one, reads as answered.
        _outcome.Text = reason switch
        {
            "cancelled" => "These questions were cancelled.",
            "inactive" => "These questions are no longer waiting for an answer.",
            _ => "Answered."
        };
        _outcome.IsVisible = true;
        Refresh();
    }

    private Task SubmitAsync()
    {
        var answers = new List<CompanionQuestionAnswer>();
        foreach (var input in _inputs)
        {
            var text = input.Text.Text?.Trim();
            // When no button is checked, FirstOrDefault returns the default tuple, so option is
            // null.
            var option = input.Options.FirstOrDefault(item => item.Button.IsChecked == true).Option;
            // One unanswered question stops the whole submit. The message appears in the outcome
            // through RunAsync.
            if (string.IsNullOrEmpty(text) && option is null) throw new PluginException("Answer every question, or skip them.");
            // Free text wins over a checked option. Each answer carries either an option id or
            // text, never both.
            answers.Add(new CompanionQuestionAnswer(input.Question.Id, string.IsNullOrEmpty(text) ? option?.Id : null, string.IsNullOrEmpty(text) ? null : text));
        }
        return _submit(answers);
    }

    private async Task RunAsync(Func<Task> action, string done)
    {
        // Ignores clicks while sending or after completion.
        if (_busy || IsComplete) return;
        _busy = true; _outcome.IsVisible = false; Refresh();
        // Status is reported only after the action succeeds.
        try { await action(); _status(done); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { if (!IsComplete) { _outcome.Text = exception is PluginException error ? error.Message : "The answer could not be sent. Try again."; _outcome.IsVisible = true; } }
        finally { _busy = false; Refresh(); }
    }

    private void Refresh()
    {
        var idle = !_busy && !IsComplete;
        _submitButton.IsEnabled = idle; _skipButton.IsEnabled = idle;
        // Inputs are disabled too, so answers cannot change while sending or after completion.
        foreach (var input in _inputs) { input.Text.IsEnabled = idle; foreach (var (button, _) in input.Options) button.IsEnabled = idle; }
    }
}
