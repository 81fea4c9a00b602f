/*
 * Makes a prefixed identifier by letting the caller fill a fresh writer, hashing its text as UTF-8
 * with SHA-256, then appending lowercase hex.
 */
namespace TorlaVo.AI.Ir.Layout;

internal static class StableIdentityHash
{
    internal static string Create(string prefix, Action<StableIdentityWriter> append)
    {
        var writer = new StableIdentityWriter();
        append(writer);
        byte[] bytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(writer.ToString()));
        return prefix + Convert.ToHexStringLower(bytes);
    }
}
