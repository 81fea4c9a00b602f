namespace TorlaVo.KiCad.Core;

public sealed partial class NativeGitCredentials
{
    /// <summary>
    /// Lets Git outside Companion reach the checkout's TorlaVo remote: the remote is recorded under
    /// its endpoint (so Refresh and Forget find it), the key is kept in the system credential store
    /// on Windows and macOS, and the checkout's Git config names the x-token user for that remote.
    /// The settings cover the whole checkout of document. Returns a note for the status line.
    /// </summary>
    public async Task<string> ConfigureAsync(string root, string document, string endpoint, string remote, string key)
    {
        Validate(endpoint, remote);
        var records = Load();
        var remotes = records.TryGetValue(endpoint, out var known) ? known : records[endpoint] = [];
        if (!remotes.Contains(remote))
        {
            remotes.Add(remote);
            Files.WriteJson(_registry, records);
        }
        await new WorkspaceGit(root).RunAsync(root, true, CancellationToken.None,
            ["config", "--local", "credential." + remote + ".username", "x-token"]).ConfigureAwait(false);
        if (OperatingSystem.IsWindows())
        {
            WindowsSecret.Write(remote + ":torlavo", "", System.Text.Encoding.UTF8.GetBytes(key));
            return "Git in this checkout can push with your stored sign-in.";
        }
        if (OperatingSystem.IsMacOS())
        {
            MacSecret.Set(remote + ":torlavo", "x-token", key);
            return "Git in this checkout can push with your stored sign-in.";
        }
        return "When Git asks for this checkout's password, use your API key (user x-token).";
    }
}
