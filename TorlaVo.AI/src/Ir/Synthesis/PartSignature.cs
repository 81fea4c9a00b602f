/*
 * Builds a part identity from role, value and datasheet: the parts are joined with '|', hashed
 * with SHA-256 and returned as 64 lowercase hex characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace TorlaVo.AI.Ir.Synthesis;

public static class PartSignature
{
    private const char ComponentSeparator = '|';

    public static string For(string role, string? value = null, string? datasheet = null)
    {
        ArgumentNullException.ThrowIfNull(role);

        string identity = string.Join(ComponentSeparator, Normalize(role), Normalize(value), Normalize(datasheet));
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(identity));
        return Convert.ToHexStringLower(hash);
    }

    private static string Normalize(string? component)
    {
        // Trimming and lowercasing make " 10K" and "10k" hash the same, and null and blank values
        // both become empty.
        return string.IsNullOrWhiteSpace(component) ? string.Empty : component.Trim().ToLowerInvariant();
    }
}
