using TorlaVo.AI.Configuration;
using TorlaVo.AI.Gateway;
using TorlaVo.AI.Ir.Blocks.Declarative;

namespace TorlaVo.AI.Ir.Synthesis;

/// <summary>
/// Wires a configured <see cref="AiProviderSettings"/> into the live <see cref="BlockAuthor"/>.
/// Returns the dry-run author when no gateway is configured, so the synthesis pipeline can call
/// the author unconditionally.
/// </summary>
public static class BlockAuthorFactory
{
    public static BlockAuthor From(
        AiProviderSettings settings, IBlockSymbolLookup symbols, HttpClient? http = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(symbols);
        // A null sender means no gateway is set up for the block-author route, which selects the
        // dry-run author below.
        var sender = AuthorGatewaySender.TryCreate(settings, http, settings.BlockAuthorRoute);
        return sender is null
            ? BlockAuthor.CreateDryRun(new System.Text.StringBuilder(), symbols)
            : new BlockAuthor(sender, symbols);
    }
}
