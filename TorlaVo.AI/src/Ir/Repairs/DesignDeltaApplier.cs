/*
 * Applies design deltas in two phases. Board-size deltas rewrite the spec's dimensions before the
 * board is assembled. The remaining deltas are then routed by kind through the s_appliers table to
 * handlers that change the assembled BoardDesign in place. AssembleWithDeltasAsync drives the
 * sequence: it gets the deltas, updates the spec, picks an assembler by archetype, scans libraries
 * only when a rail insert is present, applies the deltas, and logs and forwards the ones that were
 * not applied. Text values use a "WxH" or "dxXdy" millimetre form.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

using TorlaVo.AI.Ir.Synthesis;
using TorlaVo.AI.Models.Electrical;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Power;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.AI.Specification;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model.Padstack;

using Serilog;

namespace TorlaVo.AI.Ir.Repairs;

/// <summary>
/// Applies validated design deltas to the mutable design model. Intent-level deltas update
/// the <see cref="DesignSpec"/> (assembly re-runs with the new intent); realization-level
/// deltas mutate the live <see cref="BoardDesign"/>. Misapplications flow to the advisor as
/// feedback -- they never crash the design loop.
/// </summary>
public static class DesignDeltaApplier
{
    /// <summary>
    /// Millimetre-to-nanometre scale used by TryParseBias, so 1.5 mm becomes 1_500_000 nm.
    /// </summary>
    private const long NmPerMm = 1_000_000L;
    /// <summary>
    /// Detail text reported for any kind that has no entry in s_appliers.
    /// </summary>
    private const string ApplierNotAvailable = "applier not available";

    private static readonly ILogger s_log = Log.Logger.ForContext(typeof(DesignDeltaApplier));

    /// <summary>
    /// Both cases of x are accepted as the pair separator, so "30x20" and "30X20" parse alike.
    /// </summary>
    private static readonly char[] s_pairSeparators = ['x', 'X'];

    /// <summary>
    /// Realization-level applier registry. Each registered handler mutates the live
    /// <see cref="BoardDesign"/> in place and reports a structured outcome. Unregistered
    /// kinds yield NotApplied feedback rather than throwing.
    /// </summary>
    private static readonly Dictionary<DesignDeltaKind, Func<
        BoardDesign,
        DesignDelta,
        DeltaApplyContext,
        CancellationToken,
        Task<DeltaOutcome>>> s_appliers = new()
    {
        [DesignDeltaKind.SetZoneConnection] = static (design, delta, _, _) =>
            Task.FromResult(ApplySetZoneConnection(design, delta)),
        [DesignDeltaKind.BiasPlacement] = static (design, delta, _, _) =>
            Task.FromResult(ApplyBiasPlacement(design, delta)),
        [DesignDeltaKind.AddDecoupling] = static (design, delta, _, _) =>
            Task.FromResult(AddDecouplingApplier.Apply(design, delta.Target) with { Delta = delta }),
        [DesignDeltaKind.InsertBlock] = static async (design, delta, context, ct) =>
            await InsertBlockApplier.ApplyAsync(design, delta.Target, context.Catalog, ct)
                                    .ConfigureAwait(false) with { Delta = delta },
        [DesignDeltaKind.InsertRailBlock] = static async (design, delta, context, ct) =>
            await PowerDomainAssembler.ApplyInsertRailBlockAsync(
                                          design,
                                          delta.Target,
                                          context.Catalog,
                                          context.Library,
                                          delta.VinV,
                                          delta.VoutV,
                                          delta.IoutA,
                                          ct)
                                      .ConfigureAwait(false) with { Delta = delta }
    };

    /// <summary>
    /// Applies the spec-level deltas (board reshape) to the workflow spec before assembly
    /// re-runs with the updated requirements.
    /// </summary>
    public static int ApplyToSpec(DesignSpec spec, IReadOnlyList<DesignDelta> deltas)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(deltas);

        int applied = 0;

        // Deltas are processed in list order, so the last valid SetBoardSize wins. For example,
        // ["30x20", "bad", "40x25"] leaves the spec at 40 by 25 mm and returns 2, because the
        // unparsable entry is skipped without error.
        foreach (DesignDelta delta in deltas)
        {
            // Only SetBoardSize is handled here, and only when both numbers parse and are
            // positive. Every other kind passes through untouched for ApplyToDesignAsync.
            if (delta.Kind == DesignDeltaKind.SetBoardSize &&
                TryParseSize(delta.Value, out double width, out double height))
            {
                spec.BoardWidthMm = width;
                spec.BoardHeightMm = height;
                applied++;
            }
        }

        // The count covers only deltas that actually changed the spec; AssembleWithDeltasAsync
        // ignores it.
        return applied;
    }

    /// <summary>
    /// Applies the realization-level deltas to the assembled board design.
    /// </summary>
    public static async Task<IReadOnlyList<DeltaOutcome>> ApplyToDesignAsync(
        BoardDesign design,
        IReadOnlyList<DesignDelta> deltas,
        DeltaApplyContext context,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(deltas);
        ArgumentNullException.ThrowIfNull(context);

        // Every branch of the loop adds exactly one outcome, so the result matches the input
        // deltas one-to-one and in the same order.
        var outcomes = new List<DeltaOutcome>(deltas.Count);

        foreach (DesignDelta delta in deltas)
        {
            // Cancellation is checked between deltas only. Deltas already applied stay in the
            // design, so a cancelled run can leave it partly changed.
            ct.ThrowIfCancellationRequested();

            // The AddDecoupling, InsertBlock and InsertRailBlock handlers copy the source delta
            // onto their outcome with a with-expression, so every outcome refers back to its
            // delta.
            if (s_appliers.TryGetValue(delta.Kind, out var apply))
            {
                outcomes.Add(await apply(design, delta, context, ct).ConfigureAwait(false));
                continue;
            }

            // SetBoardSize has no handler, so it lands here with a detail pointing to ApplyToSpec
            // rather than the generic text.
            outcomes.Add(new DeltaOutcome(delta, false, UnregisteredDetail(delta.Kind)));
        }

        return outcomes;
    }

    /// <summary>
    /// Assembles the board from the spec, then applies the persisted deltas. Un-appliable
    /// deltas are logged and, when <paramref name="notApplied"/> is supplied, reported to the
    /// caller (feedback to the advisor) instead of being swallowed.
    /// </summary>
    public static async Task<BoardDesign> AssembleWithDeltasAsync(
        DesignWorkflow workflow,
        BlockAuthoringHook? hook,
        CancellationToken ct = default,
        SynthesisContext? synthesis = null,
        IList<DeltaOutcome>? notApplied = null,
        IReadOnlyList<DesignDelta>? deltas = null)
    {
        ArgumentNullException.ThrowIfNull(workflow);

        // When the caller already has deltas in memory, use those verbatim instead of reading
        // the persisted sidecar. The spec mutations happen below either way.
        deltas ??= await DesignDeltaStore.LoadAsync(workflow.ProjectPath, workflow.WorkflowId, ct)
                                         .ConfigureAwait(false);
        // The spec must be updated before assembly so the assemblers build the board at the new
        // size. This changes workflow.Spec itself, not a copy.
        ApplyToSpec(workflow.Spec, deltas);

        // The pin allocation feeds the default assembler and is also passed to the delta handlers
        // through DeltaApplyContext.
        PinAllocationResult pinAllocation =
            await BoardWorkflowSupport.TryLoadPinAllocationAsync(workflow).ConfigureAwait(false);

        // Only the fallback branch uses the pin allocation. For Synthesized, a missing synthesis
        // context is replaced by a catalog-only one built from the hook, which may itself be null.
        BoardDesign design = workflow.Spec.Archetype switch
        {
            DesignArchetype.StandaloneModule =>
                await BoardDesignAssembler.AssembleStandaloneModuleFromSpecAsync(
                    workflow.Spec, hook, ct).ConfigureAwait(false),
            DesignArchetype.McuModule =>
                await BoardDesignAssembler.AssembleMcuModuleFromSpecAsync(
                    workflow.Spec, hook, ct).ConfigureAwait(false),
            DesignArchetype.Synthesized =>
                await SpecSynthesizer.AssembleAsync(
                    workflow.Spec,
                    SpecificationElectricalGeneration.BindSourceSymbols(
                        workflow,
                        synthesis ?? SynthesisContext.CatalogOnly(hook)),
                    ct).ConfigureAwait(false),
            _ => await BoardDesignAssembler.AssembleFromSpecAsync(
                workflow.Spec, pinAllocation, hook, ct).ConfigureAwait(false)
        };

        // Rail inserts may reference library symbols the session didn't need at import time;
        // scan only when such a delta exists (keeps the common path scan-free).
        LibraryService? library = null;
        // The library service is built only when a rail insert needs it. Otherwise the context
        // carries a null library.
        if (deltas.Any(static d => d.Kind == DesignDeltaKind.InsertRailBlock))
        {
            library = new LibraryService();
            library.Configure(workflow.ProjectPath);
            await library.ScanLibrariesAsync().ConfigureAwait(false);
        }

        // The catalog comes from the hook, so it is null when no hook was given.
        IReadOnlyList<DeltaOutcome> outcomes = await ApplyToDesignAsync(
            design,
            deltas,
            new DeltaApplyContext(hook?.Catalog, pinAllocation, library),
            ct).ConfigureAwait(false);

        // Successful outcomes are skipped. Each failed one is logged with its kind, target and
        // detail, and is also added to notApplied when a list was supplied. SetBoardSize deltas
        // reach this loop too, carrying the ApplyToSpec detail.
        foreach (DeltaOutcome outcome in outcomes)
        {
            if (outcome.Applied)
                continue;
            s_log.Warning(
                "Design delta not applied during assembly: kind={Kind} target={Target} detail={Detail}",
                outcome.Delta.Kind,
                outcome.Delta.Target,
                outcome.Detail);
            notApplied?.Add(outcome);
        }

        // The returned design already carries every delta that applied.
        return design;
    }

    private static DeltaOutcome ApplySetZoneConnection(BoardDesign design, DesignDelta delta)
    {
        // The trimmed target is the dictionary key, so " GND " and "GND" address the same net.
        string net = delta.Target.Trim();
        if (net.Length == 0)
            return new DeltaOutcome(delta, false, "SetZoneConnection requires a net name in Target.");

        if (!TryParseZoneConnection(delta.Value, out ZoneConnection connection))
            return new DeltaOutcome(
                delta, false,
                $"Unrecognized zone connection '{delta.Value}' (expected 'thermal' or 'solid').");

        // The indexer replaces any earlier override for the net, so the latest delta wins.
        design.ZoneConnectionOverrides[net] = connection;
        return new DeltaOutcome(delta, true, $"Zone connection for net '{net}' set to {connection}.");
    }

    private static DeltaOutcome ApplyBiasPlacement(BoardDesign design, DesignDelta delta)
    {
        // Leading and trailing spaces are removed from the reference before it is checked and used
        // as a key.
        string reference = delta.Target.Trim();
        if (reference.Length == 0)
            return new DeltaOutcome(delta, false, "BiasPlacement requires a reference designator in Target.");

        if (!TryParseBias(delta.Value, out Vector2L bias))
            return new DeltaOutcome(
                delta, false,
                $"Malformed BiasPlacement value '{delta.Value}' (expected \"dxXdy\" in mm).");

        // The bias replaces any earlier one rather than adding to it. For example, "1.5x-2" stores
        // (1_500_000, -2_000_000) nm.
        design.PlacementBiases[reference] = bias;
        return new DeltaOutcome(delta, true, $"Placement bias for '{reference}' set to ({bias.X} nm, {bias.Y} nm).");
    }

    /// <summary>
    /// Explains a missing handler, distinguishing the spec-level SetBoardSize kind from kinds with
    /// no applier at all.
    /// </summary>
    private static string UnregisteredDetail(DesignDeltaKind kind)
        => kind == DesignDeltaKind.SetBoardSize
            ? "SetBoardSize is a spec-level delta; applied via ApplyToSpec."
            : ApplierNotAvailable;

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " Solid " maps to Solid. The ThermalRelief
    /// assigned on failure only fills the out parameter.
    /// </summary>
    private static bool TryParseZoneConnection(string value, out ZoneConnection connection)
    {
        switch (value.Trim().ToLowerInvariant())
        {
            case "thermal":
                connection = ZoneConnection.ThermalRelief;
                return true;

            case "solid":
                connection = ZoneConnection.Solid;
                return true;

            default:
                connection = ZoneConnection.ThermalRelief;
                return false;
        }
    }

    /// <summary>
    /// Unlike TryParseSize, zero and negative offsets are allowed here, since a bias may shift a
    /// part in any direction.
    /// </summary>
    private static bool TryParseBias(string value, out Vector2L bias)
    {
        bias = default;

        if (string.IsNullOrWhiteSpace(value))
            return false;

        string[] parts = value.Split(s_pairSeparators);
        // Exactly one separator is required, so "1x2x3" and "12" are rejected.
        if (parts.Length != 2)
            return false;

        // Invariant culture makes '.' the decimal point whatever the machine locale, and
        // NumberStyles.Float also accepts signs and exponents.
        if (double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double dxMm) &&
            double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double dyMm))
        {
            // Math.Round uses its default midpoint-to-even rounding before the cast. For example,
            // 0.0000005 mm gives 0.5 nm, which rounds to 0.
            bias = new Vector2L(
                (long)Math.Round(dxMm * NmPerMm),
                (long)Math.Round(dyMm * NmPerMm));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Both values must be strictly positive, so "0x20" and "-5x20" fail. On failure the out values
    /// may still hold partly parsed numbers, which ApplyToSpec never reads.
    /// </summary>
    private static bool TryParseSize(string value, out double widthMm, out double heightMm)
    {
        widthMm = 0;
        heightMm = 0;

        if (string.IsNullOrWhiteSpace(value))
            return false;

        string[] parts = value.Split(s_pairSeparators);
        if (parts.Length != 2)
            return false;

        return double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out widthMm) &&
               double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out heightMm) &&
               widthMm > 0 && heightMm > 0;
    }
}
