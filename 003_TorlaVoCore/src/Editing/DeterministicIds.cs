using System.Security.Cryptography;
using System.Text;

namespace TorlaVo.Core.Editing;

/// <summary>
/// Name-based uuids (RFC 4122 version 5, SHA-1, under one fixed namespace): the same name always
/// gives the same uuid, so an edit replayed from the same inputs creates items with the same ids.
/// </summary>
public static class DeterministicIds
{
    private static readonly Guid s_namespace = new("6f1c3b52-2a8e-5d4b-9c1e-7a0d3f5e8b21");

    public static Guid FromName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        byte[] space = s_namespace.ToByteArray(bigEndian: true);
        byte[] text = Encoding.UTF8.GetBytes(name);
        byte[] input = new byte[space.Length + text.Length];
        space.CopyTo(input, 0);
        text.CopyTo(input, space.Length);
        byte[] hash = SHA1.HashData(input);
        byte[] bytes = hash[..16];
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes, bigEndian: true);
    }
}
