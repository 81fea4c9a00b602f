/*
 * Encodes and decodes research progress as newline-delimited JSON frames. Encode validates a
 * frame, serializes it canonically and appends a newline. ReadAsync splits incoming bytes on
 * newlines, decodes each line as strict UTF-8, validates it, requires sequence numbers counting up
 * from 1, and rejects data after a "paused" or "complete" frame. Oversized frames, or a whole
 * response over the shared maximum, raise SpecificationPayloadTooLargeException.
 */
using System.Runtime.CompilerServices;
using System.Text;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification.Transport;

/// <summary>Bounds newline-delimited research progress responses.</summary>
public static class SpecificationResearchStreamProtocol
{
    public const string MediaType = "application/vnd.torlavo.research-stream.v1+ndjson";
    public const int MaximumFrames = 512;
    public const int MaximumFrameBytes = 16 * 1024 * 1024 + 16 * 1024;

    public static byte[] Encode(SpecificationResearchStreamFrame frame)
    {
        frame.Validate();
        var bytes = System.Text.Encoding.UTF8.GetBytes(CanonicalDesignJson.Serialize(frame) + "\n");
        // The length includes the trailing newline and must stay strictly below the limit.
        return bytes.Length < MaximumFrameBytes ? bytes : throw new SpecificationPayloadTooLargeException();
    }

    public static async IAsyncEnumerable<SpecificationResearchStreamFrame> ReadAsync(
        Stream stream,
        [EnumeratorCancellation] CancellationToken token = default)
    {
        using var line = new MemoryStream();
        var buffer = new byte[8192];
        var total = 0;
        var sequence = 0;
        var terminal = false;
        while (true)
        {
            var read = await stream.ReadAsync(buffer, token).ConfigureAwait(false);
            if (read is 0)
            {
                // A clean end needs an empty pending line and a terminal frame already read, so
                // unterminated trailing bytes count as truncation.
                if (line.Length is not 0 || !terminal)
                    throw new EndOfStreamException(
                        "The connection ended before a research response arrived. Refresh saved research to resume its last checkpoint.");

                yield break;
            }

            total += read;
            if (total > SpecificationRemoteProtocol.MaximumResponseBytes)
            {
                throw new SpecificationPayloadTooLargeException();
            }

            var start = 0;
            for (var i = 0; i < read; i++)
            {
                if (buffer[i] is not (byte)'\n')
                {
                    continue;
                }

                // Bytes before the newline complete the pending line; the newline itself is never
                // buffered.
                Append(start, i - start);
                start = i + 1;
                if (terminal)
                {
                    throw new InvalidDataException(
                        "The research stream continued after its terminal response.");
                }

                var frame = CanonicalDesignJson.Deserialize<SpecificationResearchStreamFrame>(
                    new UTF8Encoding(false, true).GetString(line.GetBuffer(), 0, (int)line.Length));
                frame.Validate();
                // Sequences must run 1, 2, 3 with no gaps, so frames 1 then 3 fail here.
                if (frame.Sequence != ++sequence)
                {
                    throw new InvalidDataException("The research update sequence is incomplete.");
                }

                terminal = frame.Kind is "paused" or "complete";
                // Clearing only after decoding lets the same buffer collect the next line.
                line.SetLength(0);
                yield return frame;
            }

            // Bytes after the last newline carry over to the next read.
            Append(start, read - start);
        }

        void Append(int start, int count)
        {
            if (line.Length + count >= MaximumFrameBytes)
            {
                throw new SpecificationPayloadTooLargeException();
            }

            line.Write(buffer, start, count);
        }
    }
}
