using System.Diagnostics;

namespace TorlaVo.Git.Specification;

/// <summary>
/// Runs one Git plumbing command over binary standard input and output, for packing, indexing
/// and listing the objects of a specification transfer.
/// </summary>
internal static class SpecificationGitTransferCommand
{
    internal static byte[] Run(
        string repositoryDirectory, IReadOnlyList<string> arguments, ReadOnlyMemory<byte> input,
        int maximumOutputBytes, CancellationToken cancellationToken)
    {
        ProcessStartInfo start = new("git")
        {
            WorkingDirectory = repositoryDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        if (OperatingSystem.IsWindows())
        {
            start.ArgumentList.Add("-c");
            start.ArgumentList.Add("core.longpaths=true");
        }
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        // As in SpecificationGitCommand, Git must find its repository from the directory alone.
        foreach (var variable in new[] { "GIT_DIR", "GIT_WORK_TREE", "GIT_INDEX_FILE", "GIT_COMMON_DIR", "GIT_NAMESPACE", "GIT_OBJECT_DIRECTORY", "GIT_ALTERNATE_OBJECT_DIRECTORIES" })
            start.Environment.Remove(variable);
        using var process = Process.Start(start) ?? throw new IOException("Unable to start Git.");
        using var cancel = cancellationToken.Register(() => { try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } });
        // Output and errors drain while input is written, so neither pipe can stall the child.
        var stdout = Task.Run(() => ReadBounded(process.StandardOutput.BaseStream, maximumOutputBytes, process));
        var stderr = process.StandardError.ReadToEndAsync();
        try
        {
            process.StandardInput.BaseStream.Write(input.Span);
            process.StandardInput.Close();
        }
        catch (IOException)
        {
            // The child stopped reading (it failed, was cancelled or overflowed its output); the
            // checks below say which.
        }
        process.WaitForExit();
        cancellationToken.ThrowIfCancellationRequested();
        var output = stdout.GetAwaiter().GetResult();
        var error = stderr.GetAwaiter().GetResult();
        if (output is null) throw new InvalidDataException("Git transfer output exceeds its supported size limit.");
        if (process.ExitCode != 0) throw new InvalidOperationException("Git transfer command failed. " + error.Trim());
        return output;
    }

    /// <summary>Reads the stream to its end, or returns null and stops the process past the limit.</summary>
    private static byte[]? ReadBounded(Stream stream, int maximumBytes, Process process)
    {
        using MemoryStream memory = new();
        var buffer = new byte[81920];
        int read;
        while ((read = stream.Read(buffer)) > 0)
        {
            if (memory.Length + read > maximumBytes)
            {
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                return null;
            }
            memory.Write(buffer, 0, read);
        }
        return memory.ToArray();
    }
}
