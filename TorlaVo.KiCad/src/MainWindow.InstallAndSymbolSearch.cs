/*
 * Two MainWindow helpers. The first shows a modal install confirmation that returns true only when
 * Install is clicked, and false on Cancel or when the token fires. The second runs a library
 * search under a captured read scope, drops the results if that scope was cancelled or is no
 * longer current, and keeps only symbols or footprints to match the current editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

public sealed partial class MainWindow : Window
{
    private async Task<bool> ConfirmInstallAsync(AddInRelease release, CancellationToken cancellationToken)
    {
        var dialog = new Window { Title = $"Install add-in {release.Version}", Width = 520, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brush.Parse("#FAFBF9") };
        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 14 };
        panel.Children.Add(new TextBlock { Text = $"Install version {release.Version} after closing KiCad?", FontSize = 18, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "This closes Companion. Save your designs and close all KiCad and Companion windows. The updater waits for them to close before replacing the add-in, and keeps a rollback backup. Your project files, settings and chats are retained. Reopen Companion from KiCad after installation.", TextWrapping = TextWrapping.Wrap });
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = UiIcons.Button("Cancel", UiIcon.Cancel);
        var install = UiIcons.Button("Install update", UiIcon.Download, primary: true);
        cancel.Margin = new Thickness(0, 0, 8, 0);
        cancel.Click += (_, _) => dialog.Close(false);
        install.Click += (_, _) => dialog.Close(true);
        actions.Children.Add(cancel);
        actions.Children.Add(install);
        panel.Children.Add(actions);
        dialog.Content = panel;
        // The token can fire on any thread, so the close is posted to the UI thread. The
        // registration is disposed when the method returns, so a later cancel does not touch the
        // closed dialog.
        using var registration = cancellationToken.Register(() => Dispatcher.UIThread.Post(() => dialog.Close(false)));
        return await dialog.ShowDialog<bool>(this);
    }

    private async Task LoadSymbolsAsync()
    {
        Connected();
        ClearLibrary();
        var context = await EnsureLibraryContextAsync();
        var scope = CaptureLibraryRead(context);
        // The search stops if either the window is closing or the read scope is cancelled.
        using var composite = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token, scope.CancellationToken);
        List<LibraryComponent> components;
        try
        {
            components = await new LibraryClient(scope.Transport).SearchAsync(_componentQuery.Text ?? "", composite.Token);
        }
        catch (OperationCanceledException) when (scope.CancellationToken.IsCancellationRequested)
        {
            // Only cancellation of the scope is swallowed here. A cancellation caused by window
            // closing alone still propagates.
            return;
        }
        // If LibraryReadCurrent reports the scope is no longer current, the results are dropped so
        // a stale search cannot overwrite newer ones.
        if (!LibraryReadCurrent(scope)) return;
        var kind = _editor == EditorKind.Schematic ? "symbol" : "footprint";
        // The comparison ignores case, so a kind of "Symbol" matches in the schematic editor.
        var matches = components.Where(c => c.Kind.Equals(kind, StringComparison.OrdinalIgnoreCase)).ToList();
        _components.ItemsSource = matches;
        // Exactly 100 results are treated as possibly truncated. For example, 100 components
        // containing 30 symbols give "30 symbol results." plus the refine hint. Zero matches from
        // fewer than 100 components give the other-editor hint instead.
        _status.Text = $"{matches.Count} {kind} results." +
            (components.Count == 100 ? " Showing matches from the first 100 library results; refine the name if needed." :
                matches.Count == 0 ? " Try a more specific name, or open the plugin from the other editor for the other component type." : "");
    }
}
