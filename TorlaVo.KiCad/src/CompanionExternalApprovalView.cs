/*
 * Presents one external tool call for the user to allow or deny. It shows the server and tool
 * names, the destination, and the raw argument JSON in a read-only box. Either button passes its
 * choice to the caller's resolve callback. If the callback succeeds, the view completes itself and
 * both buttons stay disabled. If it throws, a retry message appears and the buttons are enabled
 * again.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using TorlaVo.KiCad.AI;

namespace TorlaVo.KiCad;

public sealed class CompanionExternalApprovalView : UserControl
{
    readonly Button _allow;
    readonly Button _deny;
    readonly TextBlock _outcome = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
    /// <summary>
    /// Set for the whole time resolve is awaited, so a double click or a click on the other button
    /// is ignored until the first call ends.
    /// </summary>
    bool _busy;
    public Guid RequestId { get; }
    public Guid TaskId { get; }
    public bool IsComplete { get; private set; }

    public CompanionExternalApprovalView(CompanionExternalApprovalRequest request, Func<bool, Task> resolve)
    {
        // The request and task ids are kept so the owner can find this view again and call
        // Complete on it.
        RequestId = request.RequestId;
        TaskId = request.Invocation.TaskId;
        // The height cap works with the star-sized row 1: the title, buttons and message rows keep
        // their natural height, and only the scroll area shrinks.
        MaxHeight = 420;
        var panel = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto") };
        panel.Children.Add(new TextBlock { Text = "External tool approval", FontWeight = FontWeight.SemiBold, FontSize = 14, Margin = new Thickness(0, 0, 0, 8) });
        var scrolling = new StackPanel { Spacing = 8 };
        scrolling.Children.Add(Text($"{request.Invocation.ServerName} / {request.Invocation.ToolName}"));
        scrolling.Children.Add(Text(request.Invocation.Destination));
        scrolling.Children.Add(Text("This server receives the arguments below and may change files or external data. Approval applies to this call only."));
        // The argument box stays between 72 and 180 pixels high, so long JSON scrolls inside it
        // instead of pushing the buttons out of view.
        var arguments = new TextBox { Text = request.Invocation.ArgumentsJson, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Consolas"), FontSize = 12, MinHeight = 72, MaxHeight = 180 };
        Avalonia.Automation.AutomationProperties.SetName(arguments, "External tool arguments");
        scrolling.Children.Add(arguments);
        // With horizontal scrolling disabled, the content is held to the view's width, which makes
        // the wrapped text blocks actually wrap.
        var scroll = new ScrollViewer { Content = scrolling, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }; Grid.SetRow(scroll, 1); panel.Children.Add(scroll);
        var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 6) };
        _allow = UiIcons.Button("Allow once", UiIcon.Check, false, false); _deny = UiIcons.Button("Deny", UiIcon.Cancel, false, false);
        _allow.Click += async (_, _) => await ResolveAsync(true, resolve); _deny.Click += async (_, _) => await ResolveAsync(false, resolve);
        // Deny is added first, so it appears before Allow in the wrap panel.
        actions.Children.Add(_deny); actions.Children.Add(_allow); Grid.SetRow(actions, 2); panel.Children.Add(actions);
        Grid.SetRow(_outcome, 3); panel.Children.Add(_outcome);
        Content = new Border { Child = panel, Padding = new Thickness(12), BorderThickness = new Thickness(1), BorderBrush = Brush.Parse("#CBD5D8"), CornerRadius = new CornerRadius(4) };
        Avalonia.Automation.AutomationProperties.SetName(this, "External tool approval for the current task");
    }

    /// <summary>
    /// The owner may also call this, for example when the request is settled elsewhere; afterwards
    /// ResolveAsync ignores clicks.
    /// </summary>
    public void Complete() { IsComplete = true; _allow.IsEnabled = _deny.IsEnabled = false; }
    async Task ResolveAsync(bool allow, Func<bool, Task> resolve)
    {
        // Both buttons are disabled right away, before resolve is awaited.
        if (_busy || IsComplete) return; _busy = true; _allow.IsEnabled = _deny.IsEnabled = false;
        // Complete runs only after resolve returns without throwing. On failure, finally enables
        // the buttons again for another attempt.
        try { await resolve(allow); Complete(); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { if (!IsComplete) _outcome.Text = "The decision could not be recorded. Try again while this request is active."; }
        finally { _busy = false; _allow.IsEnabled = _deny.IsEnabled = !IsComplete; }
    }
    /// <summary>
    /// Builds the wrapping 13-point text blocks used for each detail line above the arguments.
    /// </summary>
    static TextBlock Text(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13 };
}
