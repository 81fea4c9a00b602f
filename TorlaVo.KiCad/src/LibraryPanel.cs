using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

/// <summary>
/// Shared plumbing of the cloud library panels: the selected cloud context, one operation at a
/// time whose result is dropped once the context moves, and reporting of authorization denials.
/// </summary>
public abstract class LibraryPanel : UserControl, IDisposable
{
    protected readonly LibraryContextSession Context;
    protected readonly StackPanel Body = new() { Spacing = 8, Margin = new Thickness(0, 12, 0, 0) };
    protected readonly TextBlock Result = Label("");
    private readonly Action<string> _status;
    private CancellationTokenSource? _operation;
    private bool _disposed;

    protected LibraryPanel(string name, LibraryContextSession context, Action<string>? status)
    {
        Name = name;
        Context = context;
        _status = status ?? (_ => { });
        Result.Name = name + "Result";
        Content = new ScrollViewer { Content = Body };
    }

    public bool IsBusy { get; private set; }

    /// <summary>Raised with the 403 refusal when the cloud denies this panel's request.</summary>
    public event Action<PluginException>? AuthorizationDenied;

    public event Action? StateChanged;

    /// <summary>Cancels running work and forgets everything read for the previous context.</summary>
    public virtual void ContextChanged()
    {
        Cancel();
        Result.Text = "";
        Clear();
        StateChanged?.Invoke();
    }

    /// <summary>The same context was re-read: the panel is kept only while a context is still selected.</summary>
    public virtual void ContextAuthorityChanged()
    {
        if (Context.Selection is null) ContextChanged();
    }

    protected abstract void Clear();

    /// <summary>
    /// Runs one operation against the current context. Its message is shown only if the context
    /// revision is unchanged when it finishes; a 403 is also reported through AuthorizationDenied.
    /// </summary>
    protected async Task RunAsync(string working, Func<LibraryContext, CancellationToken, Task<string>> action,
        Func<Task<LibraryContext>>? ensure = null)
    {
        if (_disposed || IsBusy) return;
        var cancellation = new CancellationTokenSource();
        _operation = cancellation;
        var revision = Context.Revision;
        IsBusy = true;
        Report(working);
        StateChanged?.Invoke();
        try
        {
            var context = ensure is null
                ? Context.Current ?? throw new PluginException("Refresh and validate the selected cloud library context first.")
                : await ensure();
            revision = Context.Revision;
            var message = await action(context, cancellation.Token);
            if (Current(revision, cancellation)) Report(message);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (PluginException ex)
        {
            if (!Current(revision, cancellation)) return;
            Report(ex.Message);
            if (ex.StatusCode == 403) AuthorizationDenied?.Invoke(ex);
        }
        finally
        {
            if (ReferenceEquals(_operation, cancellation)) { _operation = null; IsBusy = false; StateChanged?.Invoke(); }
            cancellation.Dispose();
        }
    }

    /// <summary>True while the operation is not cancelled and the context is the one it started on.</summary>
    protected bool Current(long revision, CancellationTokenSource cancellation) =>
        !_disposed && !cancellation.IsCancellationRequested && revision == Context.Revision;

    protected void Cancel()
    {
        _operation?.Cancel();
        _operation = null;
        IsBusy = false;
    }

    protected void Report(string text) { Result.Text = text; _status(text); }

    protected static TextBlock Label(string text, double size = 13) => new() { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };

    protected static Button ActionButton(string label, string name, Func<Task> action)
    {
        var button = new Button { Name = name, Content = label, Margin = new Thickness(0, 0, 8, 4) };
        AutomationProperties.SetName(button, label);
        button.Click += async (_, _) => await action();
        return button;
    }

    protected static WrapPanel Row(params Control[] controls)
    {
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var control in controls) row.Children.Add(control);
        return row;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Cancel();
    }
}
