/*
 * Runs the sign-in, project and add-in update jobs through the program's client classes against a
 * CloudServer started in-process on a free loopback port. Each test instance gets its own
 * temporary data and releases folders. InitializeAsync builds and starts the server and reads back
 * the address it bound. Each test then signs in through BrowserSignIn to get a key and builds
 * transports and clients with it, and the release test first writes its archives into the releases
 * folder with Publish. DisposeAsync stops the server before deleting the folder it serves from.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using TorlaVo.CloudStub;
using TorlaVo.KiCad;
using TorlaVo.KiCad.Core;
using Xunit;

namespace TorlaVo.Tests.Cloud;

/// <summary>
/// The Settings, Projects and update jobs through the program's own classes, against the cloud
/// stand-in started on a loopback port (plain http, which the API and a development web origin
/// accept on this computer).
/// </summary>
public sealed class CloudJobTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary folder and an
    /// empty server data folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("torlavo-cloud-").FullName;
    private WebApplication _cloud = null!;
    private string _url = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port, so the real address is only known
        // after StartAsync, when it is read from IServerAddressesFeature.
        _cloud = CloudServer.Build(["--data", Path.Combine(_root, "data"), "--releases", Path.Combine(_root, "releases"), "--urls", "http://127.0.0.1:0"]);
        await _cloud.StartAsync();
        _url = _cloud.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    public async Task DisposeAsync()
    {
        await _cloud.DisposeAsync();
        Directory.Delete(_root, true);
    }

    private async Task<string> SignInAsync()
    {
        using var signIn = new BrowserSignIn(_url);
        // The wait for the key starts before the page is fetched and is awaited only after it, so
        // the test is already waiting when the page request hands the key over.
        var key = signIn.WaitAsync(CancellationToken.None);
        using var browser = new HttpClient();
        Assert.Equal("Signed in. You can return to TorlaVo Companion.", await browser.GetStringAsync(signIn.Url));
        return await key;
    }

    [Fact]
    public async Task Browser_sign_in_hands_over_the_key_that_the_access_probe_accepts()
    {
        var key = await SignInAsync();
        using var transport = new CloudTransport(_url, key);
        // A newly signed-in account on empty server data has no projects, and the probe reports it
        // as library-only.
        var access = await ConnectionAccess.CheckAsync(transport);
        Assert.Empty(access.Projects);
        Assert.True(access.LibraryOnly);

        // A transport whose key sign-in never issued must be refused by the same probe with HTTP
        // 401.
        using var stranger = new CloudTransport(_url, "not-the-key");
        Assert.Equal(401, (await Assert.ThrowsAsync<PluginException>(() => ConnectionAccess.CheckAsync(stranger))).StatusCode);
    }

    [Fact]
    public async Task Created_project_is_published_over_git_and_its_release_and_draft_files_download()
    {
        // Git will not commit without an author and committer identity, so these variables supply
        // one for the whole process; they stay set after the test.
        foreach (var (name, value) in new[] { ("GIT_AUTHOR_NAME", "Test"), ("GIT_AUTHOR_EMAIL", "test@example.invalid"), ("GIT_COMMITTER_NAME", "Test"), ("GIT_COMMITTER_EMAIL", "test@example.invalid") })
            Environment.SetEnvironmentVariable(name, value);
        var key = await SignInAsync();
        using var transport = new CloudTransport(_url, key);
        var client = new ProjectClient(transport);
        var store = new Workspace(Path.Combine(_root, "workspace"), client, key);

        var project = await client.CreateAsync(" Board ", "blank design");
        Assert.Equal([project.PublicId], (await client.ListAsync()).Select(p => p.PublicId));
        var checkout = await store.CheckoutAsync(project);
        await store.InitializeAsync(project, checkout);
        var git = store.GitFor(project);
        // Tags the initial checkout as v1.0, commits a one-newline change on a new rework branch,
        // then pushes both the tag and the branch.
        await git.RunAsync(checkout, true, "tag", "v1.0");
        await git.RunAsync(checkout, true, "checkout", "-q", "-b", "rework");
        File.AppendAllText(Path.Combine(checkout, "design.kicad_sch"), "\n");
        await git.RunAsync(checkout, true, "commit", "-qam", "rework");
        await git.RunAsync(checkout, true, "push", client.GitUrl(project), "refs/tags/v1.0", "HEAD:refs/heads/rework");

        var sources = await client.GetFileSourcesAsync(project);
        // The three sources are the default branch, a release built from the v1.0 tag, and a draft
        // from the pushed rework branch, in that order.
        Assert.Equal(["Repository · default branch", "Release 1.0 · v1.0", "Draft · rework · revision 2"], sources.Sources.Select(s => s.DisplayName));
        var draft = await client.GetFilesAsync(sources.Sources[2]);
        // The rework commit only appended to an existing file, so the draft still holds exactly
        // the starter files.
        Assert.Equal(Workspace.StarterFiles().Keys.Order(), draft.Files.Select(f => f.FileName).Order());
        var schematic = draft.Files.Single(f => f.FileName == "design.kicad_sch");
        var saved = Path.Combine(_root, "saved.kicad_sch");
        await client.DownloadFileAsync(draft, schematic, saved);
        // The downloaded schematic must match the checkout byte for byte, appended newline
        // included, which shows it came from the draft and not from the default branch or the v1.0
        // release.
        Assert.Equal(File.ReadAllBytes(Path.Combine(checkout, "design.kicad_sch")), File.ReadAllBytes(saved));

        using var stranger = new CloudTransport(_url, "not-the-key");
        Assert.Equal(401, (await Assert.ThrowsAsync<PluginException>(() => new ProjectClient(stranger).ListAsync())).StatusCode);
        // The git endpoint checks the same key, so a clone with a key sign-in never issued must
        // end with a non-zero exit code.
        var clone = await new TorlaVo.KiCad.Core.Git(client.GitUrl(project), "not-the-key").RunAsync(_root, false, "clone", "-q", client.GitUrl(project), Path.Combine(_root, "refused"));
        Assert.NotEqual(0, clone.ExitCode);
    }

    [Fact]
    public async Task Newer_release_is_found_downloaded_and_verified_and_a_wrong_hash_is_refused()
    {
        // The stable 1.1.0 release gets no .sha256 file. The testing 1.2.0 release gets a declared
        // hash, and the test expects its download to be refused with integrity_failure.
        Publish("1.1.0", "stable", null);
        Publish("1.2.0", "testing", new string('0', 64));
        // allowLoopbackDevelopment lets the client use this plain-http loopback address.
        using var client = new AddInReleaseClient(_url, allowLoopbackDevelopment: true);

        var stable = await client.GetActiveReleaseAsync("linux-x64", "stable");
        // 1.1.0 counts as newer than an installed 1.0.0.
        Assert.True(AddInReleaseClient.IsNewerThan(stable, "1.0.0"));
        var package = await client.DownloadAsync(stable, Path.Combine(_root, "downloads"));
        // The archive on disk must have exactly the size the release record announces.
        Assert.Equal(stable.SizeBytes, new FileInfo(package.ArchivePath).Length);

        var wrong = await client.GetActiveReleaseAsync("linux-x64", "testing");
        Assert.Equal("integrity_failure", (await Assert.ThrowsAsync<PluginException>(() => client.DownloadAsync(wrong, Path.Combine(_root, "downloads")))).ErrorCode);
        // Publish writes only linux-x64.zip, so asking for win-x64 gets 404.
        Assert.Equal(404, (await Assert.ThrowsAsync<PluginException>(() => client.GetActiveReleaseAsync("win-x64", "stable"))).StatusCode);
    }

    /// <summary>
    /// Writes one release into the releases folder the server was started with. It writes
    /// release.json with the channel and notes, and a linux-x64.zip holding metadata that names the
    /// version plus a few plugin files. When a hash is given, it also writes a .sha256 file beside
    /// the zip. The $$ raw strings use {{ }} for interpolation, so single braces stay literal JSON.
    /// </summary>
    private void Publish(string version, string channel, string? declaredSha256)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "releases", version)).FullName;
        File.WriteAllText(Path.Combine(folder, "release.json"), $$"""{"channel":"{{channel}}","minimumKiCadVersion":"9.0.0","releaseNotes":"{{version}}"}""");
        using (var zip = ZipFile.Open(Path.Combine(folder, "linux-x64.zip"), ZipArchiveMode.Create))
            foreach (var (name, text) in new[] {
                ("metadata.json", $$"""{"identifier":"com.torlavo.kicad","versions":[{"version":"{{version}}"}]}"""),
                ("plugins/plugin.json", "{}"), ("plugins/bin/TorlaVoKiCADPlugin.exe", version), ("resources/icon.png", "icon") })
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
        if (declaredSha256 is not null) File.WriteAllText(Path.Combine(folder, "linux-x64.zip.sha256"), declaredSha256);
    }
}
