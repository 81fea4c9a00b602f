using TorlaVo.AI.Ir.Blocks;
using TorlaVo.AI.Ir.Blocks.Declarative;
using TorlaVo.AI.Ir.Synthesis.Packaging;

namespace TorlaVo.AI.Ir.Synthesis;

/// <summary>
/// Block-level synthesis: a role keyword found in the hook's catalog is built into an
/// <see cref="IrModule"/> and flattened into the design; otherwise an AI-authored block is tried,
/// then a part-level fallback, and finally the role degrades to a precise note rather than
/// guessing parts.
/// </summary>
public static class FunctionalBlockSynthesizer
{
    private const string GroundNet = "GND";
    private const double DefaultSupplyVoltageV = 5.0;

    /// <summary>
    /// Maps an extracted <see cref="SynthesisPart"/> to a <see cref="DesignPart"/> whose block
    /// instance is its own reference designator.
    /// </summary>
    public static DesignPart ToDesignPart(SynthesisPart part, string? sourceSymbolLibId = null)
    {
        ArgumentNullException.ThrowIfNull(part);
        return new()
        {
            RefDes = part.RefDes,
            Value = part.Value,
            SymbolLibId = part.SymbolLibId,
            SourceSymbolLibId = sourceSymbolLibId,
            FootprintLibId = part.FootprintLibId,
            BlockInstance = part.RefDes,
        };
    }

    /// <summary>
    /// Synthesizes one extracted block into <paramref name="design"/>.
    /// </summary>
    /// <remarks>
    /// Resolution order:
    /// <list type="number">
    /// <item><description>Role found in the hook's catalog → the catalog block is
    /// instantiated.</description></item>
    /// <item><description>Otherwise, with a live authoring hook → one
    /// <see cref="BlockAuthoringHook.AuthorAsync"/> call; an accepted block is instantiated the
    /// same way and tagged "AI-authored this run" in a note. A request that requires a role
    /// carrier declines an authored block that does not carry the named silicon.</description></item>
    /// <item><description>Otherwise → the part-level fallback resolver.</description></item>
    /// <item><description>Otherwise → degradation note.</description></item>
    /// </list>
    /// </remarks>
    public static async Task SynthesizeBlockAsync(
        BoardDesign design, SynthesisBlockRequest request, BlockAuthoringHook hook,
        IDeterministicPartResolver fallback, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(hook);
        ArgumentNullException.ThrowIfNull(fallback);

        // Catalog ids use the normalized alphabet, so "LED Driver" looks up "led_driver".
        if (hook.Catalog.TryGet(NormalizeToBlockId(request.RoleKeyword), out var catalogBlock))
        {
            InstantiateBlock(design, catalogBlock, request.Instance);
            return;
        }

        // Recorded apart from the result so the degradation note can say authoring was tried but
        // gave nothing.
        var authoringAttempted = hook.AuthorAsync is not null;
        if (hook.AuthorAsync is not null)
        {
            var authored = await hook.AuthorAsync(request.RoleKeyword, ct).ConfigureAwait(false);
            if (authored is not null && request.RequireRoleCarrier
                && !CenterpieceRequirementBridge.BlockCarriesCandidate(authored, request.RoleKeyword))
            {
                design.Notes.Add(
                    $"Block '{request.Instance}' role '{request.RoleKeyword}': authored block " +
                    $"'{authored.Id}' does not carry the named silicon — declined.");
                // Clearing the authored block sends a declined result on to the part-level
                // fallback, just as if nothing had been authored.
                authored = null;
            }
            if (authored is not null)
            {
                InstantiateBlock(design, authored, request.Instance);
                design.Notes.Add(
                    $"Block '{request.Instance}' role '{request.RoleKeyword}': " +
                    $"'{authored.Id}' was AI-authored this run — review pending in .torlavo/pending-blocks.");
                return;
            }
        }

        // Part-level fallback: hand the request to the deterministic part resolver instead of
        // degrading to a note.
        var parts = await fallback.ResolveAsync(request, ct).ConfigureAwait(false);
        if (parts.Count > 0)
        {
            design.Parts.AddRange(parts);
            // Register every net the resolved parts' pins name.
            foreach (var part in parts)
                foreach (var net in part.PinNets.Values) design.Nets.Add(net);
            if (fallback is StockCatalogPartResolver stock && stock.Decisions.Count > 0)
                design.PackageDecisions[request.Instance] = stock.Decisions[^1];
            return;
        }

        design.Notes.Add(DegradationNote(request, authoringAttempted));
    }

    private static void InstantiateBlock(BoardDesign design, ICircuitBlock block, string instanceLabel)
    {
        // Authored blocks carry their own supply voltage; catalog blocks are built at 5 V.
        var supplyV = block is DeclarativeCircuitBlock declarative
            ? DeclarativeCircuitBlock.AuthoredSupplyVoltageV(declarative.Spec)
            : DefaultSupplyVoltageV;
        var module = block.Build(new BlockInputs
        {
            InstanceLabel = instanceLabel,
            SupplyVoltageV = supplyV,
            GroundNet = GroundNet,
        });
        BoardDesignAssembler.FlattenModule(design, module, instanceLabel);
    }

    private static string DegradationNote(SynthesisBlockRequest request, bool authoringAttempted)
    {
        var note =
            $"Block '{request.Instance}' role '{request.RoleKeyword}' is not supported by the " +
            "synthesis spine; no parts generated.";
        return authoringAttempted
            ? note + " Block authoring did not produce an accepted block."
            : note;
    }

    /// <summary>Lowercases and restricts to the authored-block identifier alphabet
    /// ([a-z0-9_]).</summary>
    private static string NormalizeToBlockId(string roleKeyword)
    {
        var sb = new System.Text.StringBuilder(roleKeyword.Length);
        foreach (var c in roleKeyword)
            sb.Append(char.IsAsciiLetterOrDigit(c) ? char.ToLowerInvariant(c) : '_');
        return sb.ToString();
    }
}
