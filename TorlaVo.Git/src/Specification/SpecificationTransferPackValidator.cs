using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using TorlaVo.Specification.Transport;

namespace TorlaVo.Git.Specification;

/// <summary>
/// Walks the pack of a transfer bundle before Git reads it: signature, version, object count,
/// every entry's header, base reference and zlib data, and the trailing SHA-1 of the pack.
/// </summary>
internal static class SpecificationTransferPackValidator
{
    internal static void Validate(byte[] bundle, int packOffset, CancellationToken cancellationToken)
    {
        // The last 20 bytes are the SHA-1 of everything before them within the pack.
        var end = bundle.Length - 20;
        if (packOffset < 0 || end - packOffset < 12 ||
            !bundle.AsSpan(packOffset, 4).SequenceEqual("PACK"u8) ||
            BinaryPrimitives.ReadUInt32BigEndian(bundle.AsSpan(packOffset + 4, 4)) is not (2 or 3) ||
            !SHA1.HashData(bundle.AsSpan(packOffset..end)).AsSpan().SequenceEqual(bundle.AsSpan(end)))
            throw Invalid();
        var count = BinaryPrimitives.ReadUInt32BigEndian(bundle.AsSpan(packOffset + 8, 4));
        if (count is 0 or > SpecificationGitTransferLimits.Objects) throw Invalid();
        HashSet<int> entries = [];
        long inflated = 0;
        var position = packOffset + 12;
        for (var index = 0; index < count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var entry = position;
            entries.Add(entry);
            // Type in bits 4-6 of the first byte, size in its low 4 bits and 7 more bits per
            // continuation byte.
            int next = Next(bundle, ref position, end);
            var type = (next >> 4) & 7;
            long size = next & 15;
            for (var shift = 4; (next & 0x80) != 0; shift += 7)
            {
                if (shift > 32) throw Invalid();
                next = Next(bundle, ref position, end);
                size |= (long)(next & 0x7f) << shift;
            }
            if (type == 6)
            {
                // An offset delta names its base by a backward distance, base-128 with one added
                // per continuation byte; the base must be an entry already walked.
                next = Next(bundle, ref position, end);
                long distance = next & 0x7f;
                while ((next & 0x80) != 0)
                {
                    next = Next(bundle, ref position, end);
                    distance = ((distance + 1) << 7) | (uint)(next & 0x7f);
                    if (distance > end) throw Invalid();
                }
                if (!entries.Contains(entry - (int)distance) || distance == 0) throw Invalid();
            }
            else if (type == 7)
            {
                // A reference delta names its base by a 20-byte object id.
                if ((position += 20) > end) throw Invalid();
            }
            else if (type is not (1 or 2 or 3 or 4))
            {
                throw Invalid();
            }
            if ((inflated += size) > SpecificationGitTransferLimits.ExpandedObjectBytes) throw Invalid();
            position = InflatedEnd(bundle, position, end, size);
        }
        if (position != end) throw Invalid();
    }

    private static int Next(byte[] bytes, ref int position, int end) =>
        position < end ? bytes[position++] : throw Invalid();

    /// <summary>
    /// A zlib stream closes with the Adler-32 of its inflated bytes. The entry ends at the first
    /// place those four bytes stand whose slice alone inflates to exactly the entry.
    /// </summary>
    private static int InflatedEnd(byte[] bytes, int start, int limit, long size)
    {
        var adler = Adler32(Inflate(bytes, start, limit - start, size) ?? throw Invalid());
        for (var end = start + 2; end + 4 <= limit; end++)
            if (BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(end, 4)) == adler &&
                Inflate(bytes, start, end + 4 - start, size) is not null)
                return end + 4;
        throw Invalid();
    }

    private static byte[]? Inflate(byte[] bytes, int start, int length, long size)
    {
        try
        {
            using ZLibStream zlib = new(new MemoryStream(bytes, start, length, writable: false), CompressionMode.Decompress);
            var output = new byte[size];
            zlib.ReadExactly(output);
            return zlib.ReadByte() == -1 ? output : null;
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException)
        {
            return null;
        }
    }

    private static uint Adler32(byte[] data)
    {
        uint a = 1, b = 0;
        foreach (var value in data)
        {
            a = (a + value) % 65521;
            b = (b + a) % 65521;
        }
        return (b << 16) | a;
    }

    private static InvalidDataException Invalid() =>
        new("The Git transfer pack is malformed, unsupported or exceeds its supported bounds.");
}
