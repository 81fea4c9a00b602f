using System.Security.Cryptography;
using System.Text;
using TorlaVo.AI.Ir.Layout;

namespace TorlaVo.AI.Ir.Intent;

/// <summary>
/// Deterministic fingerprint of a design's composition-relevant facts — exactly the inputs that
/// determine the synthesized intent blocks (connector plus each block part's reference, value, symbol and nets),
/// SORTED so the key is immune to PartList ordering and hash-map iteration order.
/// Intent composition is a pure, slow function of source, so this signature lets a plan TRUST a
/// composition SHIPPED in the design record when it covers exactly the block set composition would
/// recompute, instead of re-deriving it every load.
/// </summary>
public static class LayoutIntentSignature
{
    /// <summary>
    /// Part of the hashed input, so changing this string changes every signature and makes every
    /// stored plan stop matching.
    /// </summary>
    public const string SchemaVersion = "layout-intent-plan/v1";

    public static string For(BoardDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        var sb = new StringBuilder(SchemaVersion);
        // Blocks are sorted ordinally by connector so the key does not depend on the order the
        // planner yields them.
        foreach (var (connector, parts) in ConnectorAnchoredLayoutPlanner.SynthesizedIntentBlocks(design).OrderBy(b => b.Item1, StringComparer.Ordinal))
        {
            sb.Append('|').Append(connector);
            foreach (var part in parts.OrderBy(p => p.RefDes, StringComparer.Ordinal))
            {
                // Nets are de-duplicated and sorted, so two pins on one net or a reordered pin map
                // give the same key.
                sb.Append('|').Append(part.RefDes).Append(',').Append(part.Value).Append(',').Append(part.SymbolLibId).Append(',')
                  .Append(string.Join(';', part.PinNets.Values.Distinct().OrderBy(n => n, StringComparer.Ordinal)));
            }
        }
        // Lowercase hex of SHA-256, always 64 characters, so it can be compared as a plain string.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }
}
