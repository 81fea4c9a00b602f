using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using TorlaVo.KiCad;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;
using Xunit;

namespace TorlaVo.Tests.App;

/// <summary>
/// This shares the WindowJobTests collection, which disables parallelization. The config-home
/// variable set below is process-wide, so tests that set it must not overlap.
/// </summary>
[Collection(nameof(WindowJobTests))]
public class MainWindowTests
{
    [Fact]
    public async Task Preview_window_opens_on_tasks_and_its_sidebar_switches_the_visible_page()
    {
        var home = Directory.CreateTempSubdirectory("torlavo-window-").FullName;
        // The window reads its config home from this variable, so the task store and settings land
        // in this test's temporary folder.
        Environment.SetEnvironmentVariable("TORLAVO_KICAD_CONFIG_HOME", home);
        using var session = HeadlessUnitTestSession.StartNew(typeof(global::TorlaVo.KiCad.App));
        await session.Dispatch(() =>
        {
            // As Program opens it with --preview: new default settings and no automatic connection.
            var window = new MainWindow(EditorKind.Pcb, new Settings(), false,
                taskStore: new CompanionTaskStore(Path.Combine(home, "companion")));
            window.Show();
            Dispatcher.UIThread.RunJobs();
            var host = Find<Grid>(window, "CompanionPageHost");
            Assert.Equal(CompanionPage.Tasks, window.CurrentPage);
            // On the Tasks page the companion page host is hidden, not merely empty.
            Assert.False(host.IsVisible);

            Click(window, "SidebarProjects");
            Assert.Equal(CompanionPage.Projects, window.CurrentPage);
            Assert.True(host.IsEffectivelyVisible);
            var projects = Find<ScrollViewer>(window, "CloudProjectBrowserScroll");
            Assert.True(Shown(window, projects));

            Click(window, "SidebarComponents");
            Assert.Equal(CompanionPage.Components, window.CurrentPage);
            Assert.False(Shown(window, projects));

            Click(window, "SidebarTasks");
            Assert.Equal(CompanionPage.Tasks, window.CurrentPage);
            Assert.False(host.IsVisible);
            window.Close();
        }, CancellationToken.None);
    }

    private static void Click(Window window, string name)
    {
        // A raised Click runs the button's handlers without pointer input. RunJobs then drains the
        // page switch they queued on the dispatcher.
        Find<Button>(window, name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// A page control counts as shown only while it is effectively visible and still in the
    /// window's logical tree. A control taken out of the tree therefore reads as hidden, whatever
    /// its own flags say.
    /// </summary>
    private static bool Shown(Window window, Control control) =>
        control.IsEffectivelyVisible && window.GetLogicalDescendants().Contains(control);

    private static T Find<T>(Window window, string name) where T : Control =>
        window.GetLogicalDescendants().OfType<T>().Single(control => control.Name == name);
}
