/*
 * Drives the Companion MainWindow headless, on the UI thread of one shared Avalonia session. Each
 * test starts its own CloudServer instances in-process, one per environment name, each with its
 * own data. A test signs in through BrowserSignIn, stores the key in the dictionary the window
 * reads through MemoryCredentials, and then builds the window with Open inside Session.Dispatch.
 * The test body itself occupies the dispatcher thread, so Until and Click pump the queued jobs to
 * let the window's asynchronous work finish while the test waits. Settings the window saves are
 * copied into _saved for the assertions, and DisposeAsync stops every server before deleting the
 * temporary folder.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using TorlaVo.CloudStub;
using TorlaVo.KiCad;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;
using Xunit;

namespace TorlaVo.Tests.Cloud;

/// <summary>
/// Sign out, switch environment, Open web page, Create project and the publish dialog: their logic sits in the window itself, so they
/// run in a headless MainWindow against cloud stand-ins started in-process (one per environment).
/// </summary>
[Collection(nameof(CloudWindowJobTests))]
[CollectionDefinition(nameof(CloudWindowJobTests), DisableParallelization = true)]
public sealed class CloudWindowJobTests : IAsyncLifetime
{
    // One session for the class, left running: ending it waits on work a connected window leaves
    // on its dispatcher.
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(global::TorlaVo.KiCad.App));
    private readonly string _root = Directory.CreateTempSubdirectory("torlavo-cloud-window-").FullName;
    /// <summary>
    /// Every server a test started, so DisposeAsync can stop all of them.
    /// </summary>
    private readonly List<WebApplication> _clouds = [];
    /// <summary>
    /// Stored keys by endpoint URL, shared by the test and the window's MemoryCredentials, so a
    /// test can seed keys before opening a window and see afterwards what sign-out removed.
    /// </summary>
    private readonly Dictionary<string, string> _credentials = [];
    /// <summary>
    /// Copy of the last settings the window saved; null until the first save.
    /// </summary>
    private Settings? _saved;

    public Task InitializeAsync()
    {
        // Points the program's configuration folder into the temporary root, so the window reads
        // and writes its configuration there. The variable is process-wide and stays set, and this
        // collection runs with parallelization disabled.
        Environment.SetEnvironmentVariable("TORLAVO_KICAD_CONFIG_HOME", Path.Combine(_root, "config"));
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        foreach (var cloud in _clouds)
        {
            // The window's pooled connections may still be open: they are not waited for.
            await cloud.StopAsync(new CancellationTokenSource(TimeSpan.FromSeconds(1)).Token);
            await cloud.DisposeAsync();
        }
        Directory.Delete(_root, true);
    }

    private async Task<string> StartCloudAsync(string name)
    {
        // Each name gets its own data and releases folders, so two environments have separate
        // accounts and issue different keys, which the switching test asserts.
        var cloud = CloudServer.Build(["--data", Path.Combine(_root, name), "--releases", Path.Combine(_root, name + "-releases"), "--urls", "http://127.0.0.1:0"]);
        await cloud.StartAsync();
        _clouds.Add(cloud);
        return cloud.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    private static async Task<string> SignInAsync(string webUrl)
    {
        using var signIn = new BrowserSignIn(webUrl);
        var key = signIn.WaitAsync(CancellationToken.None);
        using var browser = new HttpClient();
        await browser.GetStringAsync(signIn.Url);
        return await key;
    }

    /// <summary>
    /// Builds a PCB-editor window that keeps credentials in _credentials and captures every
    /// settings save; `with { }` stores a copy of the saved record rather than the instance the
    /// window holds.
    /// </summary>
    private MainWindow Open(Settings settings, bool autoConnect, bool debugEnvironments = false) => new(EditorKind.Pcb, settings, autoConnect,
        new ConnectionServices { Credentials = new MemoryCredentials(_credentials), SaveSettings = s => _saved = s with { } },
        debugEnvironments, new CompanionTaskStore(Path.Combine(_root, "companion")));

    [Fact]
    public async Task Sign_out_removes_only_this_environments_stored_key()
    {
        var url = await StartCloudAsync("prod");
        _credentials[url] = await SignInAsync(url);
        // A key for another endpoint, which sign-out must leave in place.
        _credentials["http://127.0.0.1:1"] = "other-environment-key";
        await Session.Dispatch(() =>
        {
            var window = Open(new Settings { WebUrl = url, ApiUrl = url }, true);
            window.Show();
            // Auto-connect uses the stored key, and the indicator's automation name reports both
            // the state and the profile name.
            Until(() => Connection(window) == "Connected · TorlaVo");
            window.NavigateTo(CompanionPage.Settings);
            Click(window, "Sign out");
            // Sign-out has finished once the window saves settings with RememberKey turned off.
            Until(() => _saved?.RememberKey == false);
            Assert.Equal("Not connected · TorlaVo", Connection(window));
            // Only the signed-out environment's entry is gone.
            Assert.Equal(["http://127.0.0.1:1"], _credentials.Keys);
            Close(window);
        }, CancellationToken.None);
    }

    [Fact]
    public async Task Switching_environment_takes_the_development_urls_and_connects_with_that_environments_key()
    {
        var prod = await StartCloudAsync("prod");
        var dev = await StartCloudAsync("dev");
        _credentials[prod] = await SignInAsync(prod);
        _credentials[dev] = await SignInAsync(dev);
        Assert.NotEqual(_credentials[prod], _credentials[dev]);
        // An https localhost web URL on the development server's port; the test only checks that
        // it is saved as given.
        var devWeb = "https://localhost:" + new Uri(dev).Port;
        await Session.Dispatch(() =>
        {
            var window = Open(new Settings { WebUrl = prod, ApiUrl = prod, DevelopmentWebUrl = devWeb, DevelopmentApiUrl = dev }, true, true);
            window.Show();
            Until(() => Connection(window) == "Connected · TorlaVo");
            window.NavigateTo(CompanionPage.Settings);
            // The environment picker is the one ComboBox bound to ConnectionProfiles.Available.
            var environment = window.GetLogicalDescendants().OfType<ComboBox>().Single(c => c.ItemsSource == ConnectionProfiles.Available);
            environment.SelectedItem = ConnectionProfiles.Available.Single(p => p.Id == ConnectionProfiles.DevelopmentId);
            // The development stand-in accepts only its own account's key.
            Until(() => Connection(window) == "Connected · Development");
            // Switching saves the development profile id together with both development URLs.
            Assert.Equal((ConnectionProfiles.DevelopmentId, devWeb, dev), (_saved!.SelectedEnvironment, _saved.WebUrl, _saved.ApiUrl));
            Assert.True(_saved.RememberKey);
            Close(window);
        }, CancellationToken.None);
    }

    [Fact]
    public async Task Open_web_page_opens_the_projects_page_of_web_url_and_the_site_answers_it()
    {
        var url = await StartCloudAsync("prod");
        // A stand-in browser: xdg-open, which the system's open-with-default-handler runs, writes
        // down the address it is given.
        var bin = Directory.CreateDirectory(Path.Combine(_root, "bin")).FullName;
        var opened = Path.Combine(_root, "opened.txt");
        // The script writes to a temporary name and then renames it, so the file appears only with
        // its full contents and Until never reads a half-written address.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\nprintf '%s' \"$1\" > '{opened}.tmp' && mv '{opened}.tmp' '{opened}'\n");
        // Makes the script executable: read, write and execute for the owner, read and execute for
        // group and others.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting bin first makes this script the xdg-open that is found. PATH is process-wide, so
        // it is restored in finally.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
                await Session.Dispatch(() =>
            {
                // No auto-connect here; the page opens without a connection.
                var window = Open(new Settings { WebUrl = url, ApiUrl = url }, false);
                window.Show();
                window.NavigateTo(CompanionPage.Projects);
                Click(window, "Open web page");
                Until(() => File.Exists(opened));
                Close(window);
            }, CancellationToken.None);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        var page = File.ReadAllText(opened);
        // The projects page is WebUrl with /manage-projects appended, and the server must serve a
        // Projects page there.
        Assert.Equal(url + "/manage-projects", page);
        using var browser = new HttpClient();
        Assert.Contains("<h1>Projects</h1>", await browser.GetStringAsync(page));
    }

    [Fact]
    public async Task Create_project_lists_the_starter_files_and_the_publish_dialog_shows_file_names_as_written()
    {
        var url = await StartCloudAsync("prod");
        _credentials[url] = await SignInAsync(url);
        // The scanned test project feeds the publish dialog at the end of the test.
        var review = await ProjectScanner.ScanAsync(Path.Combine(AppContext.BaseDirectory, "Data", "Divider", "Divider.kicad_pro"));
        await Session.Dispatch(() =>
        {
            // /bin/true exits at once with success, so if the window starts KiCad nothing opens.
            // The workspace lies under the temporary root.
            var window = Open(new Settings { WebUrl = url, ApiUrl = url, Workspace = Path.Combine(_root, "projects"), KicadExecutable = "/bin/true" }, true);
            window.Show();
            Until(() => Connection(window) == "Connected · TorlaVo");
            window.NavigateTo(CompanionPage.Projects);
            Click(window, "Create project…");
            // Create project… opens the form as the window's only owned window; its first text box
            // takes the project name.
            var form = window.OwnedWindows.Single();
            form.GetLogicalDescendants().OfType<TextBox>().First().Text = "Lamp";
            form.GetLogicalDescendants().OfType<Button>().Single(b => b.Content is "Create & publish").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var create = window.GetLogicalDescendants().OfType<Button>().Single(b => AutomationProperties.GetName(b) == "Create project…");
            // The test waits for Create project… to be enabled again before it reads the file
            // list.
            Until(() => create.IsEnabled);
            var files = window.GetLogicalDescendants().OfType<ListBox>().Single(l => l.Name == "ProjectFiles");
            // The new project's file list shows the starter files, the PCB among them.
            Assert.Contains("design.kicad_pcb", files.ItemsSource?.Cast<ProjectFileBrowserEntry>().Select(e => e.Name) ?? []);
            Close(window);
            // The publish dialog, as Add current project shows it for a scanned project.
            var dialog = new ImportWindow(review, []);
            dialog.Show();
            // Builds each visible check box's text from its laid-out text runs, so the check is on
            // what is rendered rather than on the bound string.
            var shown = dialog.GetVisualDescendants().OfType<CheckBox>().Where(c => c.IsVisible).Select(c => string.Concat(
                c.GetVisualDescendants().OfType<TextBlock>().Single().TextLayout.TextLines.SelectMany(l => l.TextRuns).Select(r => r.Text.ToString())));
            // Each row is the name, two spaces, then the size with the current culture's group
            // separators; a 12345-byte file reads "(12,345 bytes)" under en-US.
            Assert.Equal(review.Files.Select(f => $"{f.Name}  ({f.Size:N0} bytes)"), shown);
            Close(dialog);
        }, CancellationToken.None);
    }

    /// <summary>
    /// The connection indicator button's automation name carries the connection state, such as
    /// "Connected · TorlaVo".
    /// </summary>
    private static string? Connection(MainWindow window) =>
        AutomationProperties.GetName(window.GetLogicalDescendants().OfType<Button>().Single(b => b.Name == "ConnectionIndicator"));

    /// <summary>Closes the window and runs its close cleanup, which lets go of its connections.</summary>
    private static void Close(Window window)
    {
        var closed = false;
        // The handler is attached before Close is called, so the Closed event cannot be missed.
        window.Closed += (_, _) => closed = true;
        window.Close();
        Until(() => closed);
    }

    private static void Click(Window window, string action)
    {
        // Single throws unless exactly one visible button has the action's automation name.
        // Running queued jobs after the click lets its follow-up work run before the caller goes
        // on.
        window.GetLogicalDescendants().OfType<Button>().Single(b => AutomationProperties.GetName(b) == action && b.IsEffectivelyVisible)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Runs the window's posted work until the condition holds.</summary>
    private static void Until(Func<bool> done)
    {
        // Polls every 20 ms and fails after 10 seconds, about 500 rounds. Jobs must be run here
        // because the test holds the UI thread, so the window's posted continuations run only when
        // pumped.
        for (var waited = 0; !done(); waited += 20)
        {
            Assert.True(waited < 10_000, "timed out");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Credential store over the test's dictionary. Each call locks it, so the test and the window
    /// can read and change it from different threads. Get returns an empty string for an endpoint
    /// with no key.
    /// </summary>
    private sealed class MemoryCredentials(Dictionary<string, string> records) : ICredentialStore
    {
        public string Get(string endpoint) { lock (records) return records.GetValueOrDefault(endpoint, ""); }
        public void Set(string endpoint, string secret) { lock (records) records[endpoint] = secret; }
        public void Delete(string endpoint) { lock (records) records.Remove(endpoint); }
    }
}
