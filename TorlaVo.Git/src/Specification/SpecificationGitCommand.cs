/*
 * Runs the git command-line tool in the project directory with the given arguments and optional
 * standard-input text, and returns its standard output. A nonzero exit code raises
 * InvalidOperationException carrying the trimmed standard error; a run longer than 15 seconds
 * kills the process tree and raises IOException.
 */
using System.Diagnostics;
using System.Text;

namespace TorlaVo.Git.Specification;

internal static class SpecificationGitCommand
{
    internal static string Run(string projectDirectory, IReadOnlyList<string> arguments, string? input = null)
    {
        ProcessStartInfo start = new("git")
        {
            WorkingDirectory = projectDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        if (OperatingSystem.IsWindows())
        {
            // On Windows, the -c setting goes ahead of the caller's arguments because Git only
            // accepts configuration overrides before the subcommand.
            start.ArgumentList.Add("-c");
            start.ArgumentList.Add("core.longpaths=true");
        }
        foreach (string arg in arguments)
            start.ArgumentList.Add(arg);
        // Removing these inherited variables makes Git locate the repository from WorkingDirectory
        // instead of any paths set in the parent process's environment.
        foreach (string variable in new[] { "GIT_DIR", "GIT_WORK_TREE", "GIT_INDEX_FILE", "GIT_COMMON_DIR", "GIT_NAMESPACE" })
            start.Environment.Remove(variable);
        using Process process = Process.Start(start) ?? throw new IOException("Unable to start Git.");
        // Both output streams start draining before input is written or the process is awaited, so
        // a full pipe buffer cannot stall Git.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (input is not null) process.StandardInput.Write(input);
        // Closing standard input even when no input was given lets Git see end of input rather
        // than wait for it.
        process.StandardInput.Close();
        if (!process.WaitForExit(15000))
        { process.Kill(entireProcessTree: true); throw new IOException("Git reference operation timed out; refresh before retrying with the same operation ID."); }
        string output = stdout.GetAwaiter().GetResult();
        string error = stderr.GetAwaiter().GetResult();
        if (process.ExitCode != 0) throw new InvalidOperationException("Git reference operation failed. The expected revision may have changed. " + error.Trim());
        return output;
    }
}
