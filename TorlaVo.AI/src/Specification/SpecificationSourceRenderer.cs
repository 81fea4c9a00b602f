/*
 * Renders a PDF page by launching this application again in worker mode, sending the framed
 * request on its standard input and reading a JSON image from its standard output. The document
 * bytes are re-hashed first, the child gets a trimmed environment, and both output streams are
 * read with size limits while the input is written. The whole exchange runs under one deadline
 * linked to the caller's token. The returned image is validated; a timeout kills the process tree
 * and surfaces as TimeoutException, while caller cancellation stays OperationCanceledException.
 */
namespace TorlaVo.AI.Specification;

using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Specification;
using System.Buffers;
using System.Buffers.Binary;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Runs the PDF engine in a fresh, bounded process and then validates the returned PNG locally.</summary>
public static class SpecificationSourceRenderer
{
    internal static readonly byte[] Magic = "PBA-PDF1\n"u8.ToArray();
    /// <summary>
    /// The worker uses these same options to write and this side uses them to read, so unknown
    /// properties, missing required constructor parameters and nesting deeper than eight levels are
    /// rejected on the way back.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 8
    };
    public const string WorkerArgument = "--torlavo-render-source-page";
    public static readonly TimeSpan MaximumDuration = TimeSpan.FromSeconds(30);

    public static Task<SpecificationSourceImage> RenderAsync(
        SpecificationReadableDocument source,
        int page,
        CancellationToken token = default) => RenderAsync(source, page, CreateWorker, MaximumDuration, token);

    internal static async Task<SpecificationSourceImage> RenderAsync(
        SpecificationReadableDocument source,
        int page,
        Func<ProcessStartInfo> worker,
        TimeSpan timeout,
        CancellationToken token)
    {
        // The captured bytes are hashed here, so the worker renders exactly the bytes the
        // document's Hash records.
        var bytes = source.Content.ToArray();
        if (ArtifactHash.Compute(bytes).ToString() != source.Document.Hash)
        {
            throw new InvalidDataException("The source document changed before rendering.");
        }

        var start = worker();
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        using var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
        tokenSource.CancelAfter(timeout);
        using var process = new Process { StartInfo = start, EnableRaisingEvents = true };
        process.Start();
        // Both pipes are being read before any input is written, so the child cannot stall on a
        // full output or error pipe. Standard error is only drained; its content is never used.
        var stdout = ReadBoundedAsync(process.StandardOutput.BaseStream, 16 * 1024 * 1024, tokenSource.Token);
        var stderr = ReadBoundedAsync(process.StandardError.BaseStream, 1024 * 1024, tokenSource.Token);
        try
        {
            // With the nine-byte magic the header is 17 bytes, with the page at offset 9 and the
            // document length at offset 13, both little-endian, matching what the worker reads.
            var header = new byte[Magic.Length + 8];
            Magic.CopyTo(header, 0);
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(Magic.Length), page);
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(Magic.Length + 4), bytes.Length);
            await process.StandardInput.BaseStream.WriteAsync(header, tokenSource.Token).ConfigureAwait(false);
            await process.StandardInput.BaseStream.WriteAsync(bytes, tokenSource.Token).ConfigureAwait(false);
            await process.StandardInput.BaseStream.FlushAsync(tokenSource.Token).ConfigureAwait(false);
            // Closing the input delivers end of stream, which the worker requires right after the
            // declared bytes.
            process.StandardInput.Close();
            await process.WaitForExitAsync(tokenSource.Token).ConfigureAwait(false);
            var streams = await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
            var output = streams[0];
            if (process.ExitCode != 0 || output.Length > 16 * 1024 * 1024)
            {
                throw new InvalidOperationException("The source page could not be rendered safely.");
            }

            var image = JsonSerializer.Deserialize<SpecificationSourceImage>(output, JsonOptions)
                ?? throw new InvalidDataException("The render worker returned no image.");
            image.Validate();
            return image;
        }
        catch (OperationCanceledException)
        {
            try
            {
                // Killing can fail if the process has already exited or cannot be terminated.
                // Either way, the cancellation is still reported below.
                process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }

            // If the caller's token fired, cancellation is rethrown. Otherwise the linked token
            // fired from the timeout, which is reported as TimeoutException.
            token.ThrowIfCancellationRequested();
            throw new TimeoutException("The page renderer exceeded its execution budget.");
        }
    }

    internal static ProcessStartInfo CreateWorker()
    {
        var executable = Environment.ProcessPath
            ?? throw new InvalidOperationException("The application executable could not be identified.");
        var start = new ProcessStartInfo(executable);
        // When the app runs under the dotnet host, the entry assembly path must come first so that
        // the child starts the same application.
        if (Path.GetFileNameWithoutExtension(executable).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
        {
            start.ArgumentList.Add(Assembly.GetEntryAssembly()?.Location
                ?? throw new InvalidOperationException("The application assembly could not be identified."));
        }

        start.ArgumentList.Add(WorkerArgument);
        // The child inherits none of the parent's variables except those listed that are set; an
        // unset name is simply left out.
        start.Environment.Clear();
        foreach (var name in new[]
        {
            "PATH",
            "SystemRoot",
            "WINDIR",
            "TEMP",
            "TMP",
            "HOME",
            "USERPROFILE",
            "DOTNET_ROOT",
            "LD_LIBRARY_PATH"
        })
        {
            var value = Environment.GetEnvironmentVariable(name);
            if (value is not null)
            {
                start.Environment[name] = value;
            }
        }

        return start;
    }

    private static async Task<byte[]> ReadBoundedAsync(Stream stream, int maximum, CancellationToken token)
    {
        using var result = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            // The check runs before writing, so a stream of exactly the maximum is accepted, and
            // the first chunk that would go past it throws InvalidDataException.
            if (result.Length + read > maximum)
            {
                throw new InvalidDataException("The page renderer exceeded its response budget.");
            }

            await result.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
        }

        return result.ToArray();
    }
}
