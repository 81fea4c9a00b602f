/*
 * Checks the catalog, the target format, the anchor part and the catalog entry in that order, and
 * returns a not-applied outcome for the first one that fails. Otherwise it walks the anchor's
 * distinct signal nets and skips any net already covered by an ESD instance of that connector. For
 * each remaining net it builds, flattens and registers a new instance, changing the design in
 * place. The returned Task is always already completed. When there are no signal nets, or every
 * net is already covered, the result still counts as applied.
 */
using System.Globalization;
using TorlaVo.AI.Ir.Blocks;
using TorlaVo.AI.Ir.Blocks.Declarative;
using TorlaVo.Core.DesignQuality;

namespace TorlaVo.AI.Ir.Repairs;

// Applies an InsertBlock delta whose target names a block and an anchor connector
// ("blockId@ConnectorRef"): the catalog block is instantiated once per unprotected signal net of
// that connector. Grows the net-level design (BoardDesign + RequiredSymbolLibIds +
// RequiredFootprintNicknames) via the shared BoardDesignAssembler flattening helper.
public static class InsertBlockApplier
{
    private const string NetGnd = "GND";
    /// <summary>
    /// Builds instance labels such as "J1_ESD1". The same prefix is how existing protection is
    /// found and numbered.
    /// </summary>
    private const string EsdInfix = "_ESD";

    public static Task<DeltaOutcome> ApplyAsync(
        BoardDesign design,
        string target,
        BlockCatalog catalog,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(target);

        // A missing catalog becomes a not-applied outcome, while a null design or target throws.
        if (catalog == null)
        {
            return Task.FromResult(NotApplied(target, "InsertBlock has no block catalog available."));
        }

        if (!TryParseTarget(target, out string blockId, out string connectorRef))
        {
            return Task.FromResult(NotApplied(target, $"InsertBlock target '{target}' is malformed (expected \"blockId@ConnectorRef\")."));
        }

        // Refdes is matched exactly and ordinally, and the first match wins.
        DesignPart? anchor = design.Parts.FirstOrDefault(p => string.Equals(p.RefDes, connectorRef, StringComparison.Ordinal));
        if (anchor == null)
        {
            return Task.FromResult(NotApplied(target, $"InsertBlock anchor connector '{connectorRef}' not found."));
        }

        if (!catalog.TryGet(blockId, out ICircuitBlock? block))
        {
            return Task.FromResult(NotApplied(target, $"InsertBlock block '{blockId}' is not in the catalog."));
        }

        // Distinct makes a net on several pins, for example USB_DP on pins 2 and 3, get a single
        // instance.
        var signalNets = anchor.PinNets.Values.Where(IsSignalNet).Distinct(StringComparer.Ordinal).ToList();
        if (signalNets.Count == 0)
        {
            // Reported as applied even though nothing changed.
            return Task.FromResult(new DeltaOutcome(DeltaFor(target), true, $"Connector '{connectorRef}' has no signal nets to protect."));
        }

        // Computed once and then advanced locally, so new labels continue after the highest
        // existing suffix.
        int esdIndex = NextEsdIndex(design, connectorRef);
        var protectedNets = new List<string>();
        foreach (string net in signalNets)
        {
            ct.ThrowIfCancellationRequested();

            // The check runs against the design as it stands. Since the nets are distinct, this
            // catches protection from earlier runs, which keeps reruns from adding duplicates.
            if (IsNetProtected(design, connectorRef, net))
            {
                continue; // idempotent: re-running must not stack duplicate ESD arrays
            }

            string instanceLabel = $"{connectorRef}{EsdInfix}{esdIndex.ToString(CultureInfo.InvariantCulture)}";
            esdIndex++;

            // Non-null here because TryGet returned true.
            IrModule built = block!.Build(new BlockInputs { InstanceLabel = instanceLabel, SignalNet = net, GroundNet = NetGnd });
            BoardDesignAssembler.FlattenModule(design, built, instanceLabel);
            RegisterModuleAssets(design, built);
            protectedNets.Add(net);
        }

        // Every signal net already had protection, so the design is unchanged.
        if (protectedNets.Count == 0)
        {
            return Task.FromResult(new DeltaOutcome(DeltaFor(target), true, "already protected"));
        }

        return Task.FromResult(new DeltaOutcome(DeltaFor(target), true, $"Inserted {protectedNets.Count} {blockId} device(s) on {string.Join(", ", protectedNets)} for '{connectorRef}'."));
    }

    private static bool TryParseTarget(string target, out string blockId, out string connectorRef)
    {
        blockId = "";
        connectorRef = "";
        // "tvs@J1" gives "tvs" and "J1". "a@b@c" has three parts and is rejected, and " @J1" trims
        // to an empty block id and fails.
        string[] parts = target.Split('@');
        if (parts.Length != 2)
        {
            return false;
        }

        blockId = parts[0].Trim();
        connectorRef = parts[1].Trim();
        return blockId.Length > 0 && connectorRef.Length > 0;
    }

    /// <summary>
    /// Leaves out blank nets, "NC" in any case, and nets the classifier treats as positive rails or
    /// ground.
    /// </summary>
    private static bool IsSignalNet(string net) =>
        !string.IsNullOrWhiteSpace(net)
        && !string.Equals(net, "NC", StringComparison.OrdinalIgnoreCase)
        && !PowerNetClassifier.IsPositiveRail(net)
        && !PowerNetClassifier.IsGround(net);

    private static bool IsNetProtected(BoardDesign design, string connectorRef, string net)
    {
        string prefix = connectorRef + EsdInfix;
        // A part counts as protection only if its instance has the connector's ESD prefix and one
        // of its pins is on this net.
        return design.Parts.Any(p =>
            p.BlockInstance.StartsWith(prefix, StringComparison.Ordinal)
            && p.PinNets.Values.Contains(net, StringComparer.Ordinal));
    }

    private static int NextEsdIndex(BoardDesign design, string connectorRef)
    {
        string prefix = connectorRef + EsdInfix;
        // Example: instances J1_ESD1 and J1_ESD3 give a maximum of 3, so the next index is 4. A
        // suffix that doesn't parse (sign, spaces, letters or overflow) counts as 0, and with no
        // instances the result is 1.
        return design.Parts
            .Select(p => p.BlockInstance)
            .Where(bi => bi.StartsWith(prefix, StringComparison.Ordinal))
            .Select(bi => int.TryParse(bi[prefix.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : 0)
            .DefaultIfEmpty(0)
            .Max() + 1;
    }

    private static void RegisterModuleAssets(BoardDesign design, IrModule module)
    {
        foreach (IrPart part in module.Parts)
        {
            RegisterRequiredSymbol(design, part.SymbolLibId);
            RegisterRequiredFootprint(design, part.FootprintLibId);
        }
    }

    private static void RegisterRequiredSymbol(BoardDesign design, string libId)
    {
        // Empty ids are skipped, and an id already listed is not added twice (ordinal match).
        if (string.IsNullOrEmpty(libId) || design.RequiredSymbolLibIds.Contains(libId, StringComparer.Ordinal))
        {
            return;
        }

        design.RequiredSymbolLibIds.Add(libId);
    }

    private static void RegisterRequiredFootprint(BoardDesign design, string footprintLibId)
    {
        // The nickname is the text before the first colon, so "Lib:Fp" gives "Lib". Ids with no
        // colon or a leading colon are not registered.
        int sep = footprintLibId.IndexOf(':', StringComparison.Ordinal);
        if (sep <= 0)
        {
            return;
        }

        string nickname = footprintLibId[..sep];
        if (design.RequiredFootprintNicknames.Contains(nickname, StringComparer.Ordinal))
        {
            return;
        }

        design.RequiredFootprintNicknames.Add(nickname);
    }

    /// <summary>
    /// Value and rationale stay empty because the outcome only echoes the target.
    /// </summary>
    private static DesignDelta DeltaFor(string target) => new(DesignDeltaKind.InsertBlock, target, Value: "", Rationale: "");

    /// <summary>
    /// Marks the delta as not applied and gives the reason in the detail text.
    /// </summary>
    private static DeltaOutcome NotApplied(string target, string detail) => new(DeltaFor(target), Applied: false, Detail: detail);
}
