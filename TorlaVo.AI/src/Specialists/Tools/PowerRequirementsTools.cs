using System.ComponentModel;
using Microsoft.SemanticKernel;
using TorlaVo.AI.Power;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Power;
using TorlaVo.Core.Power.Requirements;

namespace TorlaVo.AI.Specialists.Tools;

/// <summary>
/// Tools over a design's persisted <see cref="PowerRequirements"/>
/// (<c>power-requirements.json</c>): <see cref="GetPowerRequirements"/> reads the stored
/// requirements, and <see cref="RefreshPowerRequirementsAsync"/> re-derives them from the current
/// design, saves them, and reports each load's current provenance.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="GetPowerRequirements"/> is read-only: it loads the current
/// <c>power-requirements.json</c> through <see cref="PowerRequirementsStore.Load"/> — a missing
/// file is a reported miss (<c>ok=false</c>), so the agent collects the requirements from the
/// user — and projects the persisted shape onto the tool surface: the input source (kind plus
/// Vmin/Vnom/Vmax), the output rails (net, voltage, tolerance, ripple), the loads (reference,
/// rail, typical/peak current in mA, and the current's source), the constraints, and the
/// priority ordering. Enums are reported by name. A corrupt file is a reported miss naming the
/// parse error.
/// </para>
/// <para>
/// <see cref="RefreshPowerRequirementsAsync"/> runs
/// <see cref="PowerRequirementsPrefill.PrefillFromDesign"/> over the current schematic, saves the
/// result to <c>power-requirements.json</c>, and reports every load's provenance tag, its
/// typical/peak current in mA, and an optional note. When a datasheet tier is wired, the refresh
/// first awaits its prefetch over the design's symbols (capped per run) and passes the tier to the
/// prefill; the prefetch summary is returned with the result. A load without a resolved current
/// is reported as <c>Missing</c>; no figure is invented.
/// </para>
/// <para>
/// Every failure is a structured <c>ok=false</c> result carrying the tool name and the message.
/// </para>
/// </remarks>
public sealed class PowerRequirementsTools
{
    private const string ToolName = "get_power_requirements";
    private const string RefreshToolName = "refresh_power_requirements";
    private const string Missing = "Missing";

    private readonly Func<string?> _workflowDirectoryProvider;
    private readonly Func<Schematic?>? _schematicProvider;
    private readonly DatasheetCurrentTierAdapter? _datasheetTier;

    /// <summary>
    /// Initialises the tools over the live workflow directory, the design source to re-derive
    /// from, and (when configured) the datasheet current tier.
    /// </summary>
    /// <param name="workflowDirectoryProvider">
    /// Called on every invocation for the workflow directory holding
    /// <c>power-requirements.json</c>, or null/whitespace when no workflow is open;
    /// both tools then return a structured <c>ok=false</c>.
    /// </param>
    /// <param name="schematicProvider">
    /// Called on every refresh for the design's root schematic, or null when no design is
    /// available; <see cref="RefreshPowerRequirementsAsync"/> then returns a structured miss.
    /// Unused by <see cref="GetPowerRequirements"/>.
    /// </param>
    /// <param name="datasheetTier">
    /// The datasheet-sourced current tier the refresh prefetches and passes to the prefill.
    /// Null when none is configured: the refresh then runs without it.
    /// </param>
    public PowerRequirementsTools(
        Func<string?> workflowDirectoryProvider,
        Func<Schematic?>? schematicProvider = null,
        DatasheetCurrentTierAdapter? datasheetTier = null)
    {
        ArgumentNullException.ThrowIfNull(workflowDirectoryProvider);

        _workflowDirectoryProvider = workflowDirectoryProvider;
        _schematicProvider = schematicProvider;
        _datasheetTier = datasheetTier;
    }

    /// <summary>
    /// Returns the design's persisted power requirements — input source, rails, loads with
    /// current provenance, constraints, and priority ordering — for the requirements-establishment
    /// grounding. Read-only: never mutates the project.
    /// </summary>
    [KernelFunction(ToolName)]
    [Description("Reads the design's persisted power requirements (power-requirements.json): the input source (kind and Vmin/Vnom/Vmax), the output rails (net, voltage, tolerance, ripple), the loads (net/component, rail, typical/peak current in mA, and the current's provenance: Annotation/Estimated/Datasheet/UserStated), the constraints, and the priority ordering. Returns an error when no requirements file exists, in which case gather the requirements from the user directly.")]
    public string GetPowerRequirements()
    {
        var workflowDirectory = _workflowDirectoryProvider();
        // A null or whitespace directory means no workflow is open. The tool returns before
        // building a store, so no path is ever formed from an empty directory.
        if (string.IsNullOrWhiteSpace(workflowDirectory))
        {
            return SpecialistToolJson.Fail(
                "no workflow is open, so there is no power-requirements.json to read; gather the source, rails, loads, and priorities from the user directly.",
                ToolName);
        }

        var store = new PowerRequirementsStore(workflowDirectory);
        // The existence check comes before Load, so a file that is absent is reported as "gather
        // from the user" and not as a parse error; a file that exists but is unreadable goes to
        // the catch below.
        if (!store.Exists)
        {
            return SpecialistToolJson.Fail(
                "no power-requirements.json exists for this workflow yet; gather the source, rails, loads, and priorities from the user directly.",
                ToolName);
        }

        PowerRequirements requirements;
        try
        {
            requirements = store.Load();
        }
        catch (PowerRequirementsException ex)
        {
            return SpecialistToolJson.Fail(
                SpecialistToolJson.Inv($"power-requirements.json could not be read: {ex.Message}"),
                ToolName);
        }

        // Serialize and Fail both return JSON strings, so the agent always receives either a
        // payload or an ok=false object.
        return SpecialistToolJson.Serialize(Project(requirements));
    }

    /// <summary>
    /// Re-derives the design's power requirements from the current project schematic, persists
    /// <c>power-requirements.json</c>, and reports every load's current provenance
    /// (<c>Annotation</c> | <c>Estimated</c> | <c>Datasheet</c> | <c>Missing</c>) with its
    /// typical/peak figures in mA, so the <c>power-agent</c> can ask the user only for what
    /// remains missing. Unresolved currents stay <c>Missing</c> — never invented.
    /// </summary>
    [KernelFunction(RefreshToolName)]
    [Description("Re-derives the design's power requirements from the current project schematic and saves power-requirements.json, then returns every load with its current provenance tag (Annotation | Estimated | Datasheet | Missing), typical/peak current in mA, and an optional provenance note (e.g. a datasheet maximum-rating caveat). Runs the estimator chain: a Current annotation wins, else per-family heuristics, else — when a datasheet backend is configured — the part's maximum continuous current (mA) read from cached datasheet facts (capped at a handful of backend fetches per run; skipped parts are reported, never silently dropped, via the result's datasheetPrefetch field), else the load is left Missing (never invented). Use this to establish or update the requirements from the design before asking the user only for the Missing figures. Returns an error when no workflow or design is open.")]
    public async Task<string> RefreshPowerRequirementsAsync(
        CancellationToken cancellationToken = default)
    {
        var workflowDirectory = _workflowDirectoryProvider();
        if (string.IsNullOrWhiteSpace(workflowDirectory))
        {
            return SpecialistToolJson.Fail(
                "no workflow is open, so there is nowhere to persist power-requirements.json; gather the source, rails, loads, and priorities from the user directly.",
                RefreshToolName);
        }

        // With no provider configured, the refresh is treated the same as having no design and
        // fails before any prefetch or save.
        var schematic = _schematicProvider?.Invoke();
        if (schematic is null)
        {
            return SpecialistToolJson.Fail(
                "no design schematic is available to derive requirements from; open a generated project or gather the requirements from the user directly.",
                RefreshToolName);
        }

        // The datasheet tier is asynchronous while the prefill behind it is synchronous:
        // prefetch first — bounded by the per-run cap — before running the prefill.
        DatasheetCurrentTier? datasheetTier = null;
        // This stays false whenever no datasheet tier is wired, so the payload shows whether a
        // Datasheet tag was possible at all in this run.
        var datasheetTierUsed = false;
        DatasheetPrefetchResult? prefetch = null;
        if (_datasheetTier is not null)
        {
            // Symbols are gathered from every sheet in the hierarchy, starting at the root, not
            // only from the root sheet, so that loads on sub-sheets can also get datasheet
            // currents.
            var symbols = SchematicHierarchy.EnumerateSheets(schematic, "root")
                .SelectMany(static sheet => sheet.Schematic.Symbols)
                .ToList();
            // At most 5 symbols are fetched from the datasheet backend per refresh; symbols
            // skipped because of the cap are listed in the prefetch summary rather than dropped
            // silently. The cap keeps a single tool call from firing an unbounded number of
            // backend requests on a large design.
            prefetch = await _datasheetTier.PrefetchAsync(symbols, 5, cancellationToken)
                .ConfigureAwait(false);
            // The tier is taken only after the prefetch has completed, because the synchronous
            // prefill can read only the facts already cached; taking it first would leave it
            // without the fetched figures.
            datasheetTier = _datasheetTier.Tier;
            datasheetTierUsed = true;
        }

        var resolved = PowerRequirementsPrefill.PrefillFromDesign(
            schematic,
            workflowDirectory,
            datasheetTier);

        // The save overwrites power-requirements.json with the freshly derived requirements;
        // anything the user stated earlier survives only if the prefill carries it over.
        var store = new PowerRequirementsStore(workflowDirectory);
        try
        {
            // A save failure is returned as a miss and nothing is reported as resolved, so the
            // agent never acts on figures that were not persisted.
            store.Save(resolved.Requirements);
        }
        catch (PowerRequirementsException ex)
        {
            return SpecialistToolJson.Fail(
                SpecialistToolJson.Inv($"power-requirements.json could not be saved: {ex.Message}"),
                RefreshToolName);
        }

        return SpecialistToolJson.Serialize(
            ProjectRefresh(resolved.Requirements, datasheetTierUsed, store.FilePath, prefetch));
    }

    /// <summary>
    /// Projects the persisted requirements onto the refresh's tool surface: the loads with
    /// their current provenance and typical/peak figures in mA. A load without a current carries
    /// the <c>Missing</c> tag.
    /// </summary>
    /// <param name="requirements">The freshly derived and persisted requirements.</param>
    /// <param name="datasheetTierUsed">True when the run's chain included the datasheet tier.</param>
    /// <param name="file">Full path of the saved <c>power-requirements.json</c>.</param>
    /// <param name="prefetch">
    /// The run's datasheet-prefetch summary (null when no datasheet tier is wired).
    /// </param>
    private static RefreshSummary ProjectRefresh(
        PowerRequirements requirements,
        bool datasheetTierUsed,
        string file,
        DatasheetPrefetchResult? prefetch)
    {
        var loads = requirements.Loads.Select(l => new RefreshLoadSummary(
                Reference: l.Reference,
                RailNet: l.RailNet,
                TypicalMa: l.Current?.TypicalMa,
                PeakMa: l.Current?.PeakMa,
                Source: l.Current?.Source.ToString() ?? Missing,
                Note: l.Current?.Note))
            .ToList();

        return new RefreshSummary(
            File: file,
            DatasheetTierUsed: datasheetTierUsed,
            RailCount: requirements.Rails.Count,
            LoadCount: loads.Count,
            ResolvedCount: loads.Count(l => l.Source != Missing),
            MissingCount: loads.Count(l => l.Source == Missing),
            Loads: loads,
            DatasheetPrefetch: prefetch);
    }

    /// <summary>
    /// Projects a <see cref="PowerRequirements"/> value onto the tool surface: enums as their
    /// names, rails and loads in stored order, priorities in their stored ordering.
    /// </summary>
    private static RequirementsSummary Project(PowerRequirements requirements)
    {
        // The source is optional in the stored requirements; when it is absent, the payload
        // carries null instead of a source with empty voltages.
        var source = requirements.Source is { } s
            ? new SourceSummary(Kind: s.Kind.ToString(), s.VminV, s.VnomV, s.VmaxV)
            : null;

        var rails = requirements.Rails
            .Select(r => new RailSummary(r.Net, r.VoltageV, r.TolerancePercent, r.MaxRippleMv))
            .ToList();

        var loads = requirements.Loads
            .Select(l => new LoadSummary(
                Reference: l.Reference,
                RailNet: l.RailNet,
                TypicalMa: l.Current?.TypicalMa,
                PeakMa: l.Current?.PeakMa,
                Source: l.Current?.Source.ToString(),
                Missing: l.Missing))
            .ToList();

        return new RequirementsSummary(
            Version: requirements.Version,
            Source: source,
            Rails: rails,
            Loads: loads,
            Constraints: requirements.Constraints,
            Priorities: requirements.Priorities.Order
                .Select(p => p.ToString())
                .ToList());
    }

    /// <summary>The success payload: the project's stored shape, enums as names.</summary>
    private sealed record RequirementsSummary(
        string Version,
        SourceSummary? Source,
        IReadOnlyList<RailSummary> Rails,
        IReadOnlyList<LoadSummary> Loads,
        IReadOnlyList<string> Constraints,
        IReadOnlyList<string> Priorities);

    /// <summary>The input source: its kind and voltage operating range in V.</summary>
    private sealed record SourceSummary(
        string Kind,
        double? VminV,
        double? VnomV,
        double? VmaxV);

    /// <summary>An output rail.</summary>
    private sealed record RailSummary(
        string Net,
        double? VoltageV,
        double? TolerancePercent,
        double? MaxRippleMv);

    /// <summary>A load and its current; Source is null when the load has no current recorded.</summary>
    private sealed record LoadSummary(
        string Reference,
        string RailNet,
        double? TypicalMa,
        double? PeakMa,
        string? Source,
        bool Missing);

    /// <summary>
    /// The refresh's success payload: the file's path, whether the datasheet tier was used, the
    /// counts, each load with its current provenance tag and typical/peak figures in mA, and the
    /// datasheet-prefetch summary.
    /// </summary>
    private sealed record RefreshSummary(
        string File,
        bool DatasheetTierUsed,
        int RailCount,
        int LoadCount,
        int ResolvedCount,
        int MissingCount,
        IReadOnlyList<RefreshLoadSummary> Loads,
        DatasheetPrefetchResult? DatasheetPrefetch);

    /// <summary>
    /// One load of the refresh; Source is the persisted provenance name, or <c>Missing</c> when
    /// the load has no current.
    /// </summary>
    private sealed record RefreshLoadSummary(
        string Reference,
        string RailNet,
        double? TypicalMa,
        double? PeakMa,
        string Source,
        string? Note);
}
