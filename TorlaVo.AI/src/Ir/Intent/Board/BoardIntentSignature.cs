using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.Interfaces;
using System.Text;

namespace TorlaVo.AI.Ir.Intent.Board;

/// <summary>
/// Stable hash of the placement-affecting design structure, used to key board-intent-plan proposals
/// so a proposal for one design is never applied to another. Invariant to block order, part order
/// and pin-map order.
/// </summary>
public static class BoardIntentSignature
{
    /// <summary>
    /// Changing this prefix changes every signature, so stored proposals would no longer match any
    /// design.
    /// </summary>
    public const string SchemaVersion = "board-intent-plan/v1";

    /// <summary>
    /// SHA-256 (lowercase hex) over the schema-versioned canonical form
    /// <c>board-intent-plan/v1[|block[|refdes,value,symbol,net;net…]…][|physical:&lt;trim(hash)&gt;]</c>,
    /// blocks and parts in ordinal order, distinct nets sorted within a part segment. The
    /// <c>|physical:&lt;hash&gt;</c> segment is appended ONLY when <paramref name="physicalScopeHash"/> is
    /// non-blank — a null/blank hash yields the netlist-only signature.
    /// </summary>
    public static string For(BoardDesign design, string? physicalScopeHash = null)
    {
        ArgumentNullException.ThrowIfNull(design);

        var sb = new StringBuilder(SchemaVersion);
        // Sorting blocks and parts by ordinal id makes the hash independent of enumeration order.
        // Ordinal sorting also keeps it independent of culture.
        foreach (var (blockId, parts) in ConnectorAnchoredLayoutPlanner.SynthesizedIntentBlocks(design).OrderBy(b => b.Instance, StringComparer.Ordinal))
        {
            sb.Append('|').Append(blockId);
            foreach (var p in parts.OrderBy(x => x.RefDes, StringComparer.Ordinal))
            {
                // Pin-to-net order and repeated nets do not affect the hash. Only the set of nets
                // a part touches counts, so swapping nets between a part's pins leaves the
                // signature unchanged.
                var nets = string.Join(';', p.PinNets.Values.Distinct().OrderBy(n => n, StringComparer.Ordinal));
                // Fields are joined with ',' and '|' without escaping, so a value containing those
                // characters can make two different structures produce the same text.
                sb.Append('|').Append(p.RefDes).Append(',')
                  .Append(p.Value).Append(',')
                  .Append(p.SymbolLibId).Append(',')
                  .Append(nets);
            }
        }

        // physical:<hash> only when provided, so a missing hash yields the netlist-only signature.
        if (!string.IsNullOrWhiteSpace(physicalScopeHash))
            sb.Append("|physical:").Append(physicalScopeHash.Trim());

        // UTF-8 plus lowercase hex yields a 64-character string that is stable across platforms
        // and processes.
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }
}
