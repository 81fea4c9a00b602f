namespace TorlaVo.AI.Specialists.Tools;

using System.ComponentModel;
using System.Linq;

using TorlaVo.AI.Ir.Blocks.Declarative;
using TorlaVo.AI.Power;

using Microsoft.SemanticKernel;

/// <summary>Kernel seam over the declarative power-rail block family — lists the gated rail blocks and materializes one into the project's assemble source of truth via <see cref="RailBlockProjectInserter"/>. Mutating tool in the Power specialist.</summary>
/// <remarks>
/// This is the rail / energy-conversion specialist's MUTATING authoring tool (the power twin of <see cref="AnalogSynthesisTools"/>): it lists the gated <c>*_rail</c> family (<c>ldo_rail</c>, <c>buck_rail</c>, <c>boost_rail</c> — each labelled with a topology inferred from its id) and inserts a chosen block into the OPEN PROJECT's design under construction rather than hardcoding any topology — the block is a pre-gated template, so the specialist never invents a regulator circuit. On a successful insert it returns the produced schematic path, the ERC error count, whether it replaced an existing delta, and the assembled part count — honestly "no project/assemble target open" when there is no design to author into.
/// </remarks>
public sealed class PowerSynthesisTools : IMutatingTool
{
    /// <summary>
    /// These names are the kernel function names the model calls. Renaming them changes the tool
    /// contract, and the names also appear in every failure payload.
    /// </summary>
    private const string ListToolName = "list_rail_blocks";
    private const string InsertToolName = "insert_rail_block";
    /// <summary>
    /// The list filter and the InferTopology stem slice both use this suffix. InferTopology assumes
    /// every id it receives ends with it.
    /// </summary>
    private const string RailBlockSuffix = "_rail";

    private readonly Func<CancellationToken, Task<BlockCatalog?>> _catalogProvider;
    /// <summary>
    /// This is read on every insert rather than captured once, so opening or closing a design
    /// between calls takes effect without rebuilding the tool.
    /// </summary>
    private readonly Func<string?> _projectDirectoryProvider;

    /// <summary>Creates the tool set.</summary>
    /// <param name="catalogProvider">Supplies the on-demand declarative block catalog.</param>
    /// <param name="projectDirectoryProvider">Supplies the workspace directory of the open design (null until a design is open — the mutating tool reports no-design rather than fabricating a target).</param>
    public PowerSynthesisTools(
        Func<CancellationToken, Task<BlockCatalog?>> catalogProvider,
        Func<string?> projectDirectoryProvider)
    {
        ArgumentNullException.ThrowIfNull(catalogProvider);
        ArgumentNullException.ThrowIfNull(projectDirectoryProvider);
        this._catalogProvider = catalogProvider;
        this._projectDirectoryProvider = projectDirectoryProvider;
    }

    /// <summary>Lists the gated <c>*_rail</c> power blocks (ldo_rail, buck_rail, boost_rail) with their inferred topology, ordinally sorted.</summary>
    [KernelFunction(ListToolName), Description("Lists the gated declarative power rail blocks available to materialize a supply circuit (the *_rail family: ldo_rail, buck_rail, boost_rail), each with its inferred topology. These are pre-gated templates (hard ERC=0, DQA-floored) the specialist instantiates for a chosen catalog part. Returns count and blocks[].")]
    public async Task<string> ListRailBlocksAsync(CancellationToken cancellationToken = default)
    {
        // The catalog is fetched on each call and may be null. A null catalog is reported as a
        // tool failure, not as an empty list.
        var catalog = await this._catalogProvider(cancellationToken).ConfigureAwait(false);
        if (catalog is null)
        {
            return SpecialistToolJson.Fail("the block catalog is unavailable in this session.", ListToolName);
        }

        // The suffix match is ordinal and case-sensitive, so an id ending in "_Rail" is excluded.
        // The ordinal sort keeps the listing order stable across cultures.
        var railIds = catalog.Ids
            .Where(id => id.EndsWith(RailBlockSuffix, StringComparison.Ordinal))
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToList();
        var result = new ListResult(railIds.Count, railIds.Select(id => new RailBlockInfo(id, InferTopology(id))).ToList());
        return SpecialistToolJson.Serialize(result);
    }

    /// <summary>Materializes a rail block into the open project's design, persists it as a durable design delta, and recompiles the schematic.</summary>
    [KernelFunction(InsertToolName), Description("Materializes a gated declarative rail block (e.g. ldo_rail) into the OPEN PROJECT'S design under construction, tagging its parts with an instance label. Persists the insert as a durable design delta so it survives regeneration; idempotent per instance label (a re-insert with new parameters replaces the prior delta). Optional vinV/voutV/ioutA (volts, volts, amps; 0 or omitted = the block's authored default) bind the calculated input voltage and output current into the block's passives; a supplied voutV that does not match the block's authored output rejects the insert. If the block's output rail is already driven by another part the insert is rejected (applied:false) with a verbatim detail naming the offending net, the existing driver, and the remedy. On success it recompiles the project schematic and returns the produced schematic path, a real ERC error count, whether it replaced an existing delta, and the assembled part count. Reports honestly when no project (or no single workflow) is open.")]
    public async Task<string> InsertRailBlockAsync(
        [Description("The rail-block id to materialize (e.g. ldo_rail, buck_rail, boost_rail).")] string? blockId,
        [Description("The block-instance label to tag the inserted parts with (e.g. PWR1).")] string? instanceLabel,
        [Description("Optional input voltage in volts; 0 or omitted = the block's authored default. Must be >= 0 (negative/non-finite rejected). Default 0.")] double vinV = 0,
        [Description("Optional output voltage in volts; 0 or omitted = skip the output-voltage coherence check. Must be >= 0 (negative/non-finite rejected). A value mismatching the block's authored output rejects the insert. Default 0.")] double voutV = 0,
        [Description("Optional output current in amps used to size current-dependent passives; 0 or omitted = the block's authored default. Must be >= 0 (negative/non-finite rejected). Default 0.")] double ioutA = 0,
        CancellationToken cancellationToken = default)
    {
        // The '@' check applies to the raw input. Whitespace around the id is only trimmed later,
        // when the inserter is called, so "  ldo_rail " passes here and reaches the inserter as
        // "ldo_rail".
        if (string.IsNullOrWhiteSpace(blockId) || blockId.Contains('@', StringComparison.Ordinal))
        {
            return SpecialistToolJson.Fail("blockId must be a non-empty block id with no '@'.", InsertToolName);
        }

        // The label gets the same treatment: blank or '@'-bearing labels are rejected, and any
        // other label is trimmed before it is used.
        if (string.IsNullOrWhiteSpace(instanceLabel) || instanceLabel.Contains('@', StringComparison.Ordinal))
        {
            return SpecialistToolJson.Fail("instanceLabel must be a non-empty label with no '@'.", InsertToolName);
        }

        // Guard uncoerced non-finite at the seam BEFORE the `> 0` branches below: NaN `> 0` is false, so a NaN would silently drop to the authored default.
        var nonFinite = SpecialistToolJson.RequireAllFinite(
            InsertToolName,
            (vinV, nameof(vinV)),
            (voutV, nameof(voutV)),
            (ioutA, nameof(ioutA)));
        // A non-null result is an already-formatted failure payload naming the offending
        // parameter, so it is returned unchanged.
        if (nonFinite is not null)
        {
            return nonFinite;
        }

        // Reject a negative magnitude at the seam BEFORE it collapses to the authored default: `Optional` drops only `<= 0`, so a silent negative would mask a caller's inverted-sign/unit bug.
        if (vinV < 0 || voutV < 0 || ioutA < 0)
        {
            return SpecialistToolJson.Fail("vinV, voutV, and ioutA must each be >= 0 (0 = the block's authored default).", InsertToolName);
        }

        // The directory provider is read here, and a null directory is left for the inserter to
        // report as NoProjectOpen. Each magnitude becomes null at 0, for example vinV=0 goes through
        // as null while vinV=5 goes through as 5.
        var outcome = await RailBlockProjectInserter.InsertAsync(
            this._projectDirectoryProvider(), blockId.Trim(), instanceLabel.Trim(), Optional(vinV), Optional(voutV), Optional(ioutA), cancellationToken).ConfigureAwait(false);

        // NoProjectOpen and NoWorkflow become failure payloads. Every other status, a rejection
        // included, is serialized as a result whose Applied flag is true only for Applied, so a
        // rejected insert still carries its Detail text and counts.
        return outcome.Status switch
        {
            RailBlockInsertStatus.NoProjectOpen or RailBlockInsertStatus.NoWorkflow
                => SpecialistToolJson.Fail(outcome.Detail, InsertToolName),
            _ => SpecialistToolJson.Serialize(new InsertResult(
                outcome.Status == RailBlockInsertStatus.Applied,
                outcome.Detail,
                blockId.Trim(),
                instanceLabel.Trim(),
                outcome.Target,
                outcome.Replaced,
                outcome.SchematicPath,
                outcome.ErcErrorCount,
                outcome.PartCount)),
        };
    }

    /// <summary>Coerces a strictly-positive model number to a nullable voltage/current default knob, leaving 0 (and any non-positive) as null so the block's authored default applies.</summary>
    private static double? Optional(double value) => value > 0 ? value : (double?)null;

    /// <summary>Infers a rail block's governing regime from its id stem (the id with the <c>_rail</c> suffix removed).</summary>
    /// <remarks>
    /// The block ids follow the <c>{ldo|buck|boost(|buckboost)}_rail</c> convention; a buck-boost would surface as <c>buckboost_rail</c>/<c>buck_boost_rail</c> and is labelled as such, else <c>unknown</c> so the specialist never mis-declares it.
    /// </remarks>
    private static string InferTopology(string id)
    {
        // This range slice throws if the id is shorter than the suffix. It is safe here only
        // because the list filter has already ensured every id ends in "_rail". For example,
        // "buck_boost_rail" gives the stem "buck_boost".
        var stem = id[..^RailBlockSuffix.Length];
        return stem switch
        {
            "ldo" => "LDO",
            "buck" => "buck",
            "boost" => "boost",
            "buckboost" or "buck_boost" => "buck-boost",
            _ => "unknown",
        };
    }

    /// <summary>
    /// Count always equals Blocks.Count, because both come from the same filtered list.
    /// </summary>
    private sealed record ListResult(int Count, IReadOnlyList<RailBlockInfo> Blocks);

    private sealed record RailBlockInfo(string Id, string Topology);

    /// <summary>
    /// These positional fields make up the serialized insert payload. Reordering or renaming them
    /// changes what the model sees.
    /// </summary>
    private sealed record InsertResult(
        bool Applied,
        string Detail,
        string BlockId,
        string InstanceLabel,
        string Target,
        bool Replaced,
        string? SchematicPath,
        int ErcErrors,
        int PartCount);
}
