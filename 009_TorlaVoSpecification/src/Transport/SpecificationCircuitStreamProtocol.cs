/*
 * Frames research updates as newline-delimited canonical JSON. Encode validates a frame and adds
 * the trailing newline. ReadAsync splits a byte stream at each newline, decodes strict UTF-8,
 * validates each frame, requires sequence numbers 1, 2, 3 and so on, and ends at the "result"
 * frame.
 */
using System.Runtime.CompilerServices;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification.Transport;

public static class SpecificationCircuitStreamProtocol
{
    public const string MediaType = "application/vnd.torlavo.circuit-stream.v1+ndjson";
    public const int MaximumFrames = 128;
    public const int MaximumFrameBytes = 8 * 1024 * 1024 + 16 * 1024;
    private const int MaximumStreamBytes = 128 * 1024 * 1024;

    public static byte[] Encode(SpecificationCircuitStreamFrame frame)
    {
        frame.Validate();
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(CanonicalDesignJson.Serialize(frame) + "\n");
        // The size includes the newline, so the JSON itself may be at most MaximumFrameBytes - 1
        // bytes.
        if (bytes.Length > MaximumFrameBytes) throw new SpecificationPayloadTooLargeException();
        return bytes;
    }

    public static async IAsyncEnumerable<SpecificationCircuitStreamFrame> ReadAsync(Stream stream, [EnumeratorCancellation] CancellationToken token = default)
    {
        using MemoryStream line = new();
        byte[] buffer = new byte[8192];
        int total = 0, expected = 0; bool sawResult = false;
        while (true)
        {
            int count = await stream.ReadAsync(buffer, token).ConfigureAwait(false);
            if (count == 0) break;
            total += count;
            // Caps raw bytes read, however they split into frames.
            if (total > MaximumStreamBytes) throw new SpecificationPayloadTooLargeException();
            int start = 0;
            for (int i = 0; i < count; i++)
            {
                if (buffer[i] != 10) continue;
                Append(buffer, start, i - start, line); start = i + 1;
                // Any newline after the result frame throws, even one ending an empty line.
                if (sawResult) throw new InvalidDataException("The research stream continued after its final result.");
                SpecificationCircuitStreamFrame value = CanonicalDesignJson.Deserialize<SpecificationCircuitStreamFrame>(new System.Text.UTF8Encoding(false, true).GetString(line.GetBuffer(), 0, checked((int)line.Length)))!;
                // The first frame must carry Sequence 1; gaps, repeats or reordering throw.
                value.Validate(); if (value.Sequence != ++expected) throw new InvalidDataException("The research update sequence is incomplete."); sawResult = value.Kind == "result";
                line.SetLength(0); yield return value;
            }
            // Bytes after this chunk's last newline carry over to the next read.
            Append(buffer, start, count - start, line);
        }
        // Leftover bytes mean a final line without its newline.
        if (line.Length != 0 || !sawResult) throw new EndOfStreamException("Research ended before a complete result arrived. Earlier saved work is unchanged.");
    }

    private static void Append(byte[] bytes, int start, int count, MemoryStream line)
    {
        // The line excludes its newline, so >= matches Encode's limit, which includes it.
        if (line.Length + count >= MaximumFrameBytes) throw new SpecificationPayloadTooLargeException();
        line.Write(bytes, start, count);
    }
}
