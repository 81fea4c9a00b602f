/*
 * Wraps a prompt text box with a suggestion panel above it, which lists @-mention completions for
 * the query at the caret. Text, caret, selection and focus changes all feed a single
 * dispatcher-posted refresh. That refresh either offers the three kind prefixes or loads the
 * mention catalog once through the supplied loader and lists up to 12 matches. Arrow keys, Tab,
 * Enter, Escape and left clicks drive the list, and accepting a choice splices its token into the
 * prompt text. A generation counter and a cancellation source discard loads that finish after
 * Reset or Dispose, and a stamp of the Escape-dismissed query keeps the panel closed until that
 * query changes.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad;

public sealed class CompanionMentionPicker : UserControl, IDisposable
{
    private readonly TextBox _prompt;
    /// <summary>
    /// Called only when no catalog is cached and no load is running; its result is cached in
    /// _catalog.
    /// </summary>
    private readonly Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<CompanionMentionItem>>> _load;
    /// <summary>
    /// Invoked only for catalog items, never for the kind-prefix entries.
    /// </summary>
    private readonly Action<CompanionMentionItem> _selected;
    private readonly ListBox _suggestions = new()
    {
        Name = "MentionSuggestions",
        MaxHeight = 180,
        Focusable = false,
    };
    private readonly TextBlock _status = new() { Name = "MentionStatus", FontSize = 12, Margin = new Thickness(10, 7), TextWrapping = TextWrapping.Wrap };
    private readonly Border _panel;
    /// <summary>
    /// Null means not loaded; UpdateSuggestions clears it whenever the panel reopens from hidden
    /// with no load running, so each fresh opening fetches again.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<CompanionMentionItem>? _catalog;
    private System.Threading.CancellationTokenSource? _loading;
    /// <summary>
    /// While the current QueryStamp equals this value the panel stays hidden, so Escape closes it
    /// only for the exact query as typed.
    /// </summary>
    private string? _dismissedQuery;
    /// <summary>
    /// Bumped by Reset; a load compares its captured copy so results from before a reset are
    /// dropped even if the loader ignores cancellation.
    /// </summary>
    private int _generation;
    /// <summary>
    /// _scheduled folds a burst of property changes into one posted update; _inserting blocks
    /// scheduling while Accept rewrites the prompt.
    /// </summary>
    private bool _scheduled, _inserting, _disposed;

    public CompanionMentionPicker(
        TextBox prompt,
        Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<CompanionMentionItem>>> load,
        Action<CompanionMentionItem> selected)
    {
        _prompt = prompt;
        _load = load;
        _selected = selected;
        Name = "MentionComposer";

        // The panel sits in row 0 above the prompt in row 1, and the prompt becomes a child of
        // this control.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
        var popup = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        popup.Children.Add(_status);
        Grid.SetRow(_suggestions, 1);
        popup.Children.Add(_suggestions);
        _panel = new Border
        {
            Name = "MentionPicker",
            IsVisible = false,
            Child = popup,
            Background = Brushes.White,
            BorderBrush = Brush.Parse("#C8D2D0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 0, 6),
            MaxHeight = 220
        };
        AutomationProperties.SetName(_panel, "Mention suggestions");
        AutomationProperties.SetName(_suggestions, "Mention suggestions");
        ScrollViewer.SetHorizontalScrollBarVisibility(_suggestions, Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled);
        _suggestions.ItemTemplate = new FuncDataTemplate<Choice>((choice, _) => BuildChoice(choice!));
        _suggestions.Styles.Add(new Style(selector => selector.OfType<ListBoxItem>())
        {
            Setters = { new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch) }
        });
        // Tunnel routing lets the picker see the press before the item's own handling, and marking
        // it handled there stops it.
        _suggestions.AddHandler(PointerPressedEvent, OnSuggestionPressed, RoutingStrategies.Tunnel);

        root.Children.Add(_panel);
        Grid.SetRow(_prompt, 1);
        root.Children.Add(_prompt);
        Content = root;

        _prompt.PropertyChanged += PromptChanged;
        _prompt.GotFocus += PromptFocused;
        _prompt.LostFocus += PromptLostFocus;
        // Tunnel routing lets Enter, Tab and the arrow keys reach the picker before the text box
        // acts on them.
        _prompt.AddHandler(KeyDownEvent, PromptKeyDown, RoutingStrategies.Tunnel);
    }

    public void Reset()
    {
        _generation++;
        _loading?.Cancel();
        _loading?.Dispose();
        _loading = null;
        _catalog = null;
        // Stamping the current query as dismissed keeps the panel shut for the text as it stands,
        // until the text or caret moves the query.
        _dismissedQuery = QueryStamp();
        _suggestions.ItemsSource = null;
        _panel.IsVisible = false;
    }

    public void Open()
    {
        if (_disposed) return;

        var text = _prompt.Text ?? "";
        // Orders and clamps the selection; for example, SelectionStart 7 and SelectionEnd 3 in
        // 5-character text give start 3 and end 5.
        var start = Math.Clamp(Math.Min(_prompt.SelectionStart, _prompt.SelectionEnd), 0, text.Length);
        var end = Math.Clamp(Math.Max(_prompt.SelectionStart, _prompt.SelectionEnd), start, text.Length);
        _dismissedQuery = null;
        // With no query at the caret, the selection is replaced by "@", with a space first if the
        // previous character isn't whitespace; "R1|" becomes "R1 @|" with the caret at 4.
        if (CompanionMentionService.ParseActiveQuery(text, _prompt.CaretIndex) is null)
        {
            var prefix = start > 0 && !char.IsWhiteSpace(text[start - 1]) ? " @" : "@";
            _prompt.Text = text[..start] + prefix + text[end..];
            _prompt.CaretIndex = start + prefix.Length;
            _prompt.SelectionStart = _prompt.SelectionEnd = _prompt.CaretIndex;
        }
        _prompt.Focus();
        ScheduleUpdate();
    }

    private static Control BuildChoice(Choice choice)
    {
        if (choice is null) return new TextBlock();
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("24,*"), Margin = new Thickness(3, 4), MinHeight = 34 };
        // Any kind other than component or sheet gets the server icon.
        var icon = choice.Kind switch
        {
            "component" => UiIcon.Board,
            "sheet" => UiIcon.Schematic,
            _ => UiIcon.Server,
        };
        grid.Children.Add(UiIcons.Icon(icon, null, 16));
        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new TextBlock
        {
            Text = choice.Name,
            FontSize = 13,
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        text.Children.Add(new TextBlock
        {
            Text = choice.Detail,
            FontSize = 11,
            Foreground = Brush.Parse("#66716F"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        AutomationProperties.SetName(grid, $"{choice.Name}. {choice.Detail}");
        ToolTip.SetTip(grid, choice.Name + "\n" + choice.Detail);
        return grid;
    }

    private void PromptChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Property == TextBox.TextProperty || args.Property == TextBox.CaretIndexProperty
            || args.Property == TextBox.SelectionStartProperty || args.Property == TextBox.SelectionEndProperty)
            ScheduleUpdate();
    }

    private void PromptFocused(object? sender, RoutedEventArgs args) => ScheduleUpdate();

    private void PromptLostFocus(object? sender, RoutedEventArgs args) => _panel.IsVisible = false;

    private void ScheduleUpdate()
    {
        // Accept's own writes to the text and caret would otherwise post a refresh; Accept
        // schedules one itself when it needs one.
        if (_scheduled || _inserting || _disposed) return;
        _scheduled = true;
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before updating so that changes made during the update can
            // schedule again.
            _scheduled = false;
            if (!_disposed) UpdateSuggestions();
        });
    }

    private string? QueryStamp()
    {
        var query = CompanionMentionService.ParseActiveQuery(_prompt.Text ?? "", _prompt.CaretIndex);
        // Any change to position, length, kind or search yields a new stamp; for example Start 5,
        // Length 4, Kind "sheet", Search "pw" gives "5:4:sheet:pw".
        return query is null ? null : $"{query.Start}:{query.Length}:{query.Kind}:{query.Search}";
    }

    private void UpdateSuggestions()
    {
        var query = CompanionMentionService.ParseActiveQuery(_prompt.Text ?? "", _prompt.CaretIndex);
        // The panel hides if the prompt is unfocused or not visible, there is no query, text is
        // selected, or the query was dismissed.
        if (!_prompt.IsFocused || !_prompt.IsEffectivelyVisible || query is null
            || _prompt.SelectionStart != _prompt.SelectionEnd || QueryStamp() == _dismissedQuery)
        {
            _panel.IsVisible = false;
            return;
        }
        // Typing within an open panel reuses the cached catalog, while reopening from hidden with
        // nothing loading forces a reload.
        if (!_panel.IsVisible && _loading is null) _catalog = null;
        _panel.IsVisible = true;

        // Without a kind, the three prefixes are filtered by kind or display name: search "s"
        // keeps only Sheets, and an empty search keeps all three.
        if (query.Kind is null)
        {
            var kinds = new[]
            {
                new Choice("component", "Components", "@component:", "@component:", null),
                new Choice("sheet", "Sheets", "@sheet:", "@sheet:", null),
                new Choice("mcp", "MCP servers", "@mcp:", "@mcp:", null),
            }.Where(choice => choice.Kind.StartsWith(query.Search, StringComparison.OrdinalIgnoreCase)
                || choice.Name.StartsWith(query.Search, StringComparison.OrdinalIgnoreCase)).ToArray();
            SetChoices(kinds);
            _status.Text = _suggestions.ItemCount == 0 ? "No matching mention types" : "Mention";
            return;
        }

        // The first kind query starts exactly one load; later updates during the load only show
        // the loading text.
        if (_catalog is null)
        {
            SetChoices(Array.Empty<Choice>());
            _status.Text = "Loading mentions...";
            if (_loading is null)
            {
                _loading = new System.Threading.CancellationTokenSource();
                // The generation is captured here so the completion can tell whether Reset ran in
                // the meantime.
                _ = LoadCatalogAsync(_generation, _loading.Token);
            }
            return;
        }

        var matches = CompanionMentionService.Match(_catalog, query, 12);
        SetChoices(matches.Select(item => new Choice(item.Kind, item.Name, item.Detail, item.Token, item)).ToArray());
        var groupLabel = query.Kind switch
        {
            "component" => "Components",
            "sheet" => "Sheets",
            _ => "MCP servers",
        };
        // An empty result reads, for example, "No matching sheets".
        _status.Text = matches.Count == 0 ? "No matching " + groupLabel.ToLowerInvariant() : groupLabel;
    }

    private async System.Threading.Tasks.Task LoadCatalogAsync(int generation, System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            var catalog = await _load(cancellationToken);
            // Once the result is kept, UpdateSuggestions parses the prompt again, since the text
            // may have changed while loading.
            if (_disposed || generation != _generation || cancellationToken.IsCancellationRequested) return;
            _catalog = catalog;
            UpdateSuggestions();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Failures after a reset or dispose are dropped silently so they can't overwrite newer
            // state.
            if (_disposed || generation != _generation) return;
            SetChoices(Array.Empty<Choice>());
            _status.Text = ex is PluginException
                ? "Saved mention context is unavailable"
                : "Could not load mentions";
        }
        finally
        {
            // After a reset, _loading may belong to a newer load (Reset already disposed the old
            // one), so only the current generation clears it.
            if (generation == _generation)
            {
                _loading?.Dispose();
                _loading = null;
            }
        }
    }

    private void SetChoices(System.Collections.Generic.IReadOnlyList<Choice> choices)
    {
        // Selection stays on the same token across refreshes, otherwise it falls back to the first
        // choice.
        var previous = (_suggestions.SelectedItem as Choice)?.Token;
        _suggestions.ItemsSource = choices;
        _suggestions.SelectedItem = choices.FirstOrDefault(choice => choice.Token == previous) ?? choices.FirstOrDefault();
    }

    private void PromptKeyDown(object? sender, KeyEventArgs args)
    {
        // A pending refresh runs now so the key acts on suggestions for the current text, not a
        // stale list.
        if (_scheduled && args.Key is Key.Enter or Key.Tab or Key.Escape or Key.Up or Key.Down) UpdateSuggestions();
        // Keys with modifiers pass through to the text box untouched.
        if (!_panel.IsVisible || args.KeyModifiers != KeyModifiers.None) return;
        if (args.Key == Key.Escape)
        {
            _dismissedQuery = QueryStamp();
            _panel.IsVisible = false;
            args.Handled = true;
        }
        else if (args.Key is Key.Up or Key.Down)
        {
            if (_suggestions.ItemCount > 0)
            {
                var delta = args.Key == Key.Down ? 1 : -1;
                // Wraps around: Up at index 0 with 5 items gives (0-1+5)%5 = 4, and Down with
                // nothing selected (-1) gives 0.
                _suggestions.SelectedIndex = (_suggestions.SelectedIndex + delta + _suggestions.ItemCount) % _suggestions.ItemCount;
                _suggestions.ScrollIntoView(_suggestions.SelectedItem!);
            }
            args.Handled = true;
        }
        else if (args.Key is Key.Tab or Key.Enter)
        {
            // Tab and Enter are consumed while the panel is visible even if nothing is selected.
            if (_suggestions.SelectedItem is Choice choice) Accept(choice);
            args.Handled = true;
        }
    }

    private void OnSuggestionPressed(object? sender, PointerPressedEventArgs args)
    {
        if (!args.GetCurrentPoint(_suggestions).Properties.IsLeftButtonPressed) return;
        if (args.Source is not Visual source) return;
        // The press may land on a visual inside the item template, so the search walks up to the
        // enclosing ListBoxItem.
        var item = source as ListBoxItem ?? source.GetVisualAncestors().OfType<ListBoxItem>().FirstOrDefault();
        if (item?.DataContext is not Choice choice) return;
        args.Handled = true;
        Accept(choice);
    }

    private void Accept(Choice choice)
    {
        var text = _prompt.Text ?? "";
        var query = CompanionMentionService.ParseActiveQuery(text, _prompt.CaretIndex);
        // The query can vanish before a click arrives, and a hidden panel must not insert
        // anything.
        if (query is null || !_panel.IsVisible) return;
        var suffix = text[(query.Start + query.Length)..];
        // A space follows catalog items only if the suffix doesn't already start with whitespace.
        // For an 8-character token at Start 4 with suffix " foo", the caret lands at 13, past the
        // existing space; with an empty suffix the inserted space also gives 13.
        var inserted = choice.Token + (choice.Item is not null && (suffix.Length == 0 || !char.IsWhiteSpace(suffix[0])) ? " " : "");

        _inserting = true;
        try
        {
            _prompt.Text = text[..query.Start] + inserted + suffix;
            _prompt.CaretIndex = query.Start + inserted.Length + (choice.Item is not null && suffix.Length > 0 && char.IsWhiteSpace(suffix[0]) ? 1 : 0);
            _prompt.SelectionStart = _prompt.SelectionEnd = _prompt.CaretIndex;
            // The callback runs after the text is updated and before the panel hides.
            if (choice.Item is not null) _selected(choice.Item);
            _panel.IsVisible = false;
            _dismissedQuery = null;
            _prompt.Focus();
        }
        finally
        {
            _inserting = false;
        }

        // A kind prefix leaves an active query behind, so a refresh moves straight on to that
        // kind's list.
        if (choice.Item is null) ScheduleUpdate();
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Reset runs while _disposed is still false; the flag then stops posted updates and late
        // loads, and the prompt stays a child of this control.
        Reset();
        _disposed = true;
        _prompt.PropertyChanged -= PromptChanged;
        _prompt.GotFocus -= PromptFocused;
        _prompt.LostFocus -= PromptLostFocus;
        _prompt.RemoveHandler(KeyDownEvent, PromptKeyDown);
    }

    /// <summary>
    /// Item is null for kind-prefix entries; Token is the text spliced into the prompt.
    /// </summary>
    private sealed record Choice(string Kind, string Name, string Detail, string Token, CompanionMentionItem? Item);
}
