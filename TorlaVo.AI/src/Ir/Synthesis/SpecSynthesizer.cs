using TorlaVo.AI.Ir.Synthesis.Packaging;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Library;

namespace TorlaVo.AI.Ir.Synthesis;

/// <summary>
/// Atomic spec-synthesis assembler composing <see cref="SpecPartExtractor"/>,
/// <see cref="FunctionalBlockSynthesizer"/>, and <see cref="NetPlanner.Apply"/>
/// into the terminal <see cref="BoardDesign"/> consumed by Layer-5 emitters.
/// </summary>
public static class SpecSynthesizer
{
    /// <summary>
    /// Deterministic parts-only assembly — no inference, no model. Each extracted
    /// <see cref="SynthesisPart"/> becomes a <see cref="DesignPart"/> and its
    /// <see cref="SynthesisNet"/>s land as <see cref="BoardNet"/>s. No block synthesis.
    /// </summary>
    /// <param name="spec">The design specification to assemble.</param>
    /// <returns>Terminal board design with parts, nets, and notes — ready for Layer-5 emission.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="spec"/> is null.</exception>
    /// <exception cref="InvalidDataException">Spec contains malformed directives.</exception>
    public static BoardDesign Assemble(DesignSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);

        SpecExtraction extraction = SpecPartExtractor.Extract(spec);

        var design = new BoardDesign
        {
            Title = string.IsNullOrWhiteSpace(spec.BoardFamily) ? null : spec.BoardFamily,
        };

        foreach (SynthesisPart part in extraction.Parts)
            design.Parts.Add(FunctionalBlockSynthesizer.ToDesignPart(part));

        // Nets are applied after all parts exist so pin refs can reach every part.
        NetPlanner.Apply(design, extraction.Nets);
        // Owner binding, grouping and power flags run in this order after nets, matching every
        // assembly path.
        DecouplingOwnerBinder.Apply(design, extraction.DecouplingOwners);
        SynthesisFunctionalGrouping.Apply(design);
        SynthesisPowerFlags.Emit(design, extraction.Rails);
        return design;
    }

    /// <summary>
    /// Assembles a design, synthesising functional block instances via
    /// <paramref name="hook"/> in a catalog-only synthesis context.
    /// </summary>
    /// <param name="spec">The design specification to assemble.</param>
    /// <param name="hook">Block authoring hook for hooked LLM synthesis.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Terminal board design with parts, nets, block instances, and notes.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="spec"/> is null.</exception>
    /// <exception cref="InvalidDataException">Spec contains malformed directives.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="ct"/> was cancelled.</exception>
    public static async Task<BoardDesign> AssembleAsync(
        DesignSpec spec, BlockAuthoringHook hook, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(spec);

        SpecExtraction extraction = SpecPartExtractor.Extract(spec);

        var design = new BoardDesign
        {
            Title = string.IsNullOrWhiteSpace(spec.BoardFamily) ? null : spec.BoardFamily,
        };

        foreach (SynthesisPart part in extraction.Parts)
            design.Parts.Add(FunctionalBlockSynthesizer.ToDesignPart(part));

        IReadOnlyList<SynthesisBlockRequest> allBlocks =
            WithBridgedCenterpieces(spec, extraction);

        // The context is only created when there is at least one block to synthesize.
        if (allBlocks.Count > 0)
        {
            // Catalog-only context with no fallback resolver and an empty project directory.
            var context = SynthesisContext.CatalogOnly(hook, null!, string.Empty);
            foreach (SynthesisBlockRequest block in allBlocks)
                await FunctionalBlockSynthesizer.SynthesizeBlockAsync(
                    design, block, context.Hook, context.Fallback, ct)
                    .ConfigureAwait(false);
        }

        NetPlanner.Apply(design, extraction.Nets);
        DecouplingOwnerBinder.Apply(design, extraction.DecouplingOwners);
        SynthesisFunctionalGrouping.Apply(design);
        SynthesisPowerFlags.Emit(design, extraction.Rails);
        return design;
    }

    /// <summary>
    /// Assembles a design using an explicit <see cref="SynthesisContext"/>. The atomic
    /// entry point that unifies hook ownership with the fallback ladder. When the
    /// context's fallback resolver supports package negotiation, parts whose requested
    /// base symbol is absent from the loaded libraries are corrected deterministically
    /// before any design state is authored, and the corrected symbol is preserved on
    /// the emitted <see cref="DesignPart"/>. Without the resolver no correction is
    /// attempted and behaviour is byte-identical to the uncorrected path.
    /// </summary>
    /// <param name="spec">The design specification to assemble.</param>
    /// <param name="context">Synthesis context with hook and fallback resolver.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Terminal board design with parts, nets, block instances, and notes.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="spec"/> or <paramref name="context"/> is null.</exception>
    /// <exception cref="InvalidDataException">Spec contains malformed directives.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="ct"/> was cancelled.</exception>
    public static async Task<BoardDesign> AssembleAsync(
        DesignSpec spec, SynthesisContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(context);

        SpecExtraction extraction = SpecPartExtractor.Extract(spec);

        var design = new BoardDesign
        {
            Title = string.IsNullOrWhiteSpace(spec.BoardFamily) ? null : spec.BoardFamily,
        };

        var correctedDecisions = new List<PackageDecision>();
        // Symbol correction only happens when the fallback is a StockCatalogPartResolver; any
        // other fallback leaves parts as extracted.
        StockCatalogPartResolver? stockResolver = context.Fallback as StockCatalogPartResolver;
        IReadOnlyList<SynthesisPart> synthesisParts = stockResolver is null
            ? extraction.Parts
            : await CorrectAbsentSymbolPartsAsync(
                extraction.Parts,
                stockResolver.Library,
                stockResolver.Constraint,
                stockResolver.ProjectDir,
                correctedDecisions,
                stockResolver.Geometry,
                ct).ConfigureAwait(false);

        // Corrections are consumed in order: the corrector appends one decision per replaced part,
        // so the nth changed part takes the nth decision.
        var correctedCursor = 0;
        for (var i = 0; i < synthesisParts.Count; i++)
        {
            SynthesisPart synthesisPart = synthesisParts[i];
            IReadOnlyDictionary<string, string>? sourceLibIds = context.SourceSymbolLibIds;
            string? sourceSymbolLibId = sourceLibIds switch
            {
                null => null,
                _ => sourceLibIds.GetValueOrDefault(synthesisPart.RefDes)
            };
            design.Parts.Add(FunctionalBlockSynthesizer.ToDesignPart(
                synthesisPart, sourceSymbolLibId));
            // A changed part is detected by reference, because the corrector returns the original
            // instance for every part it left alone.
            if (!ReferenceEquals(synthesisPart, extraction.Parts[i]))
            {
                // Keyed by RefDes, so a later part with the same RefDes overwrites the earlier
                // decision.
                design.PackageDecisions[synthesisPart.RefDes] = correctedDecisions[correctedCursor];
                correctedCursor++;
            }
        }

        // Audit corrections are recorded once per corrected part, in extraction order
        foreach (PackageDecision correction in correctedDecisions)
        {
            design.Notes.Add(
                $"PART directive corrected: base '{correction.BasePartName}' had no exact symbol; " +
                $"resolved to '{correction.ChosenSymbolLibId}' ({correction.Rationale})");
        }

        // Blocks run after parts are added, and for this overload even when the list is empty
        // nothing is synthesized.
        IReadOnlyList<SynthesisBlockRequest> allBlocks =
            WithBridgedCenterpieces(spec, extraction);

        foreach (SynthesisBlockRequest block in allBlocks)
            await FunctionalBlockSynthesizer.SynthesizeBlockAsync(
                design, block, context.Hook, context.Fallback, ct).ConfigureAwait(false);

        NetPlanner.Apply(design, extraction.Nets);
        DecouplingOwnerBinder.Apply(design, extraction.DecouplingOwners);
        SynthesisFunctionalGrouping.Apply(design);
        SynthesisPowerFlags.Emit(design, extraction.Rails);
        return design;
    }

    /// <summary>
    /// Appends the block requests bridged from uncovered functional centerpieces
    /// to the extracted block-request set.
    /// </summary>
    private static IReadOnlyList<SynthesisBlockRequest> WithBridgedCenterpieces(
        DesignSpec spec, SpecExtraction extraction)
    {
        // Centerpiece bridging sees the whole extraction so it can tell which centerpieces are
        // already covered.
        IReadOnlyList<SynthesisBlockRequest> bridged =
            CenterpieceRequirementBridge.BridgeUncoveredCenterpieces(spec, extraction);
        // With nothing bridged the extracted list is returned as is, avoiding a copy.
        return bridged.Count == 0
            ? extraction.Blocks
            : extraction.Blocks.Concat(bridged).ToArray();
    }

    internal static async Task<IReadOnlyList<SynthesisPart>> CorrectAbsentSymbolPartsAsync(
        IReadOnlyList<SynthesisPart> parts,
        LibraryService? library,
        PackageConstraint constraint,
        string projectDir,
        List<PackageDecision> decisions,
        IFootprintGeometryReader? geometry,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(parts);
        ArgumentNullException.ThrowIfNull(decisions);

        // Without a library nothing is checked, and the same list instance comes back, so no part
        // counts as changed.
        if (library is null)
            return parts;

        var selector = new PackageVariantSelector(library, geometry);
        var corrected = new List<SynthesisPart>(parts.Count);
        foreach (SynthesisPart part in parts)
        {
            ct.ThrowIfCancellationRequested();
            (string libraryName, string symbolName) = SplitSymbolLibId(part.SymbolLibId);
            bool exists = await library.GetSymbolAsync(libraryName, symbolName)
                .ConfigureAwait(false) is not null;
            if (exists)
            {
                corrected.Add(part);
                continue;
            }

            // Only the symbol name, not the library, drives variant selection.
            PackageDecision? decision = await selector.SelectAsync(
                symbolName, constraint, projectDir, ct).ConfigureAwait(false);
            // When no variant fits, the original instance is kept and no decision is recorded,
            // keeping decisions aligned with changed parts.
            if (decision is null)
            {
                corrected.Add(part);
                continue;
            }

            decisions.Add(decision);
            // A copy is made with new symbol and footprint ids, so the returned element differs by
            // reference from its input.
            corrected.Add(part with
            {
                SymbolLibId = decision.ChosenSymbolLibId,
                FootprintLibId = decision.ChosenFootprintLibId,
            });
        }

        return corrected;
    }

    private static (string Library, string SymbolName) SplitSymbolLibId(string symbolLibId)
    {
        int colon = symbolLibId.IndexOf(':', StringComparison.Ordinal);
        return colon >= 0
            ? (symbolLibId[..colon], symbolLibId[(colon + 1)..])
            : (symbolLibId, symbolLibId);
    }
}
