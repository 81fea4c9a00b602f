using System.Globalization;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Blocks;
using TorlaVo.AI.Ir.Blocks.Declarative;
using TorlaVo.AI.Ir.Repairs;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Power.Materialization;
using TorlaVo.Core.Power.Selection;

namespace TorlaVo.AI.Power;

/// <summary>
/// Assembly half of the typed power pipeline: turns a selected power plan into
/// materialization jobs and inserts a rail block into a board design, with the
/// library-backed schematic symbol resolution, the PWR_FLAG power-rail flag and
/// the foreign-driver check of an assembled rail.
/// </summary>
public static class PowerDomainAssembler
{
    /// <summary>Ground net handed to every built rail block.</summary>
    const string DefaultGroundNet = "GND";

    /// <summary>Allowed relative deviation of a requested output voltage from the block's authored output.</summary>
    const double VoltageMatchTolerance = 0.02;

    static readonly Serilog.ILogger s_log = Serilog.Log.Logger.ForContext(typeof(PowerDomainAssembler));

    /// <summary>One job per selected regulator, joining the plan rail's net names,
    /// managed <c>BlockInstance</c> and operating point to the materializer's
    /// <see cref="ConverterSite"/>.</summary>
    /// <exception cref="ArgumentNullException">Any argument is <see langword="null"/>.</exception>
    public static IReadOnlyList<ConverterMaterializationJob> BuildMaterializationJobs(
        PowerDomainPlan plan,
        RegulatorSelectionReport selection)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(selection);

        var jobs = new List<ConverterMaterializationJob>();
        foreach (RegulatorSolution solution in selection.Solutions)
        {
            // The plan rail is matched to the solution by its reference.
            PowerRailPlan? rail = plan.Rails.FirstOrDefault(r => string.Equals(r.Reference, solution.Reference, StringComparison.Ordinal));
            // A solution whose reference matches no plan rail produces no job, so the job count
            // can be lower than the solution count.
            if (rail is null)
                continue; // defensive: an inconsistent selection report

            var site = new ConverterSite(
                solution.Reference,
                rail.InputNet,
                rail.RailNet,
                rail.GroundNet,
                rail.OwningBlockInstanceId,
                rail.ReplacePartRefDes,
                rail.InputVoltage,
                rail.OutputVoltage,
                rail.OutputCurrent);
            jobs.Add(new ConverterMaterializationJob(solution, site));
        }

        return jobs;
    }

    /// <summary>
    /// <c>InsertRailBlock</c>: look <c>target</c> (<c>"&lt;blockId&gt;@&lt;instanceLabel&gt;"</c>)
    /// up in <paramref name="catalog"/>, build it and flatten it into
    /// <paramref name="design"/> (<see cref="BoardDesignAssembler.FlattenModule"/>),
    /// register the new module's schematic symbol/footprint requirements, and add a
    /// PWR_FLAG on every new rail net. With a library, a <b>foreign-driver check</b>
    /// rejects the insert when the new module drives a net an existing part already drives.
    ///
    /// <paramref name="vinV"/> / <paramref name="voutV"/> / <paramref name="ioutA"/>
    /// default to <see langword="null"/>, meaning "build with the block's authored
    /// defaults". Each given value must be finite and ≥ 0; <paramref name="voutV"/>
    /// must match the block's authored output within ±2%. <paramref name="vinV"/>
    /// and <paramref name="ioutA"/> are passed to the block build.
    ///
    /// Failed checks return a non-applied <see cref="DeltaOutcome"/> with a
    /// message in <see cref="DeltaOutcome.Detail"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="design"/> or
    /// <paramref name="target"/> is <see langword="null"/>.</exception>
    /// <remarks>
    /// The library-dependent check runs against a scratch combination of
    /// <paramref name="design"/>'s existing parts and the module's new ones;
    /// <paramref name="design"/> is only changed once the checks pass.
    /// </remarks>
    public static async Task<DeltaOutcome> ApplyInsertRailBlockAsync(
        BoardDesign design,
        string target,
        BlockCatalog catalog,
        LibraryService? library = null,
        double? vinV = null,
        double? voutV = null,
        double? ioutA = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(target);

        if (catalog is null)
            return NotApplied(target, "InsertRailBlock has no block catalog available.");

        if (!TryParseTarget(target, out string blockId, out string instanceLabel))
            return NotApplied(
                target,
                $"InsertRailBlock target '{target}' is malformed (expected \"blockId@instanceLabel\").");

        if (!catalog.TryGet(blockId, out ICircuitBlock block))
            return NotApplied(target, $"InsertRailBlock block '{blockId}' is not in the catalog.");

        // Null is valid and means the authored default. Only a supplied NaN, an infinity or a
        // negative value is rejected.
        if (NonFiniteOrNegative(vinV) || NonFiniteOrNegative(voutV) || NonFiniteOrNegative(ioutA))
            return NotApplied(
                target,
                $"InsertRailBlock target '{target}' has an invalid parameter (vinV={FormatOptional(vinV)}, " +
                $"voutV={FormatOptional(voutV)}, ioutA={FormatOptional(ioutA)}); each must be finite and " +
                ">= 0 (null = the block's authored default).");

        // Numeric match against the block's authored output: a mismatched voutV
        // must not silently build a wrong rail. voutV itself is not fed to Build().
        double? authoredOut = AuthoredOutputVoltageV(block);
        // The check runs only when both values exist. Non-declarative blocks have no authored
        // output, so any finite voutV of at least 0 is accepted for them unchecked.
        if (voutV.HasValue && authoredOut.HasValue)
        {
            double wanted = voutV.Value;
            double authored = authoredOut.Value;
            // Tolerance is relative to the authored output, so the band widens with voltage: at
            // 3.3 V authored, 3.3 × 0.02 = 0.066 V, so 3.25 V passes and 3.2 V fails. An authored
            // output of 0 V allows no deviation at all.
            if (Math.Abs(wanted - authored) > authored * VoltageMatchTolerance)
                return NotApplied(
                    target,
                    $"InsertRailBlock target '{target}' rejected: requested output {FormatVolts(wanted)} does " +
                    $"not match block '{blockId}' authored output {FormatVolts(authored)} " +
                    $"(within {VoltageMatchTolerance.ToString("P0", CultureInfo.InvariantCulture)}); choose a rail block whose output matches the requested voltage.");
        }

        // already_present: this target's module is already materialised.
        if (design.Parts.Any(p => string.Equals(
                p.BlockInstance, instanceLabel, StringComparison.Ordinal)))
            return new DeltaOutcome(
                DeltaFor(target), Applied: true,
                Detail: $"Rail block '{blockId}' already present as '{instanceLabel}'.");

        // This is the last point where cancelling leaves design untouched. After the awaited
        // library load, no further cancellation check runs before the design is changed.
        ct.ThrowIfCancellationRequested();

        // A caller-supplied vinV / ioutA is the intended operating point and is
        // passed through BlockInputs; null vinV builds with the authored supply.
        double supply = vinV ?? AuthoredSupply(block);
        ICircuitBlock built = block;
        IrModule module = built.Build(new BlockInputs
        {
            InstanceLabel = instanceLabel,
            GroundNet = DefaultGroundNet,
            SupplyVoltageV = supply,
            OutputCurrentA = ioutA,
        });

        // Foreign-driver collision (library required): the new module's symbols
        // are loaded together with the existing design's in one library round-trip
        // on a scratch combination — `design` is untouched until the check clears.
        if (library is not null)
        {
            // The scratch design holds both the existing and the probe parts, so one load covers
            // both calls to ComputePowerOutputNets. The dictionary is keyed by the loaded entries,
            // and the shared "?prefix" refs of the probe parts do not matter here.
            Dictionary<string, LibSymbol> loaded = await LoadCombinedSymbolsAsync(design, module, library)
                .ConfigureAwait(false);

            string? foreignDriverRail = FindForeignDriverCollision(design, module, loaded, out string? driverDesc);
            if (foreignDriverRail is not null)
                return NotApplied(
                    target,
                    $"InsertRailBlock target '{target}' rejected: rail '{foreignDriverRail}' already driven by {driverDesc}; " +
                    "choose a different output voltage/net or remove the existing regulator.");
        }
        else
        {
            // No library → the foreign-driver collision check is skipped; surface
            // that this insert bypassed it.
            s_log.Warning(
                "InsertRailBlock '{Target}' materializing without a library — foreign-driver collision check skipped for rail net(s): {Rails}.",
                target,
                string.Join(", ", GetModuleRailNets(module)));
        }

        // Order matters: flatten first, then register assets, then add flags. EnsureRailPowerFlags
        // counts #FLG refs and existing flags in the design as it stands after the flatten.
        BoardDesignAssembler.FlattenModule(design, module, instanceLabel);
        RegisterModuleAssets(design, module);
        EnsureRailPowerFlags(design, module);

        return new DeltaOutcome(
            DeltaFor(target), Applied: true,
            Detail: $"Inserted {module.Parts.Count} part(s) of rail block '{blockId}' as '{instanceLabel}'.");
    }

    /// <summary>
    /// Load the schematic symbols for the existing design parts together with
    /// the module's new parts, so the result covers the post-insertion design.
    /// The caller decides what an absent entry means.
    /// </summary>
    static Task<Dictionary<string, LibSymbol>> LoadCombinedSymbolsAsync(
        BoardDesign design,
        IrModule module,
        LibraryService library)
    {
        var combined = new BoardDesign();
        combined.Parts.AddRange(design.Parts);
        combined.Parts.AddRange(module.Parts.Select(ToProbeDesignPart));

        // The empty Schematic and the empty list passed here are throwaway arguments, and the
        // combined design is never attached to the real one.
        return SchematicCompiler.LoadSymbolsAsync(combined, library, new Schematic(), new List<string>());
    }

    /// <summary>
    /// Does the candidate module drive a net that an existing part already drives?
    /// Returns the colliding net (and a description of the existing driver) or
    /// <see langword="null"/> if the insert is clear.
    /// </summary>
    static string? FindForeignDriverCollision(
        BoardDesign design,
        IrModule module,
        IReadOnlyDictionary<string, LibSymbol> loaded,
        out string? driverDesc)
    {
        HashSet<string> existing = SchematicCompiler.ComputePowerOutputNets(design, loaded);

        // driver-only view of the module.
        var moduleOnly = new BoardDesign();
        moduleOnly.Parts.AddRange(module.Parts.Select(ToProbeDesignPart));

        // Only the first colliding net is reported. FirstOrDefault follows the set's iteration
        // order, so with several collisions, which one is named is not fixed.
        string? collision = SchematicCompiler.ComputePowerOutputNets(moduleOnly, loaded).FirstOrDefault(existing.Contains);
        if (collision is null)
        {
            driverDesc = null;
            return null;
        }

        (string Ref, string Pin)? existingDriver = SchematicCompiler.FindPowerOutputDriver(design, loaded, collision);
        // The driver lookup runs against the real design only, so the reported driver is always an
        // existing part and never one of the module's own parts.
        driverDesc = existingDriver is { } d ? $"{d.Ref} pin {d.Pin}" : "an existing part";
        return collision;
    }

    /// <summary>
    /// ERC: give every rail net of the module that has no flag yet a
    /// <c>power:PWR_FLAG</c> marker, and register the <c>power:PWR_FLAG</c> and
    /// <c>power:&lt;net&gt;</c> symbols. Idempotent on re-apply.
    /// </summary>
    static void EnsureRailPowerFlags(BoardDesign design, IrModule module)
    {
        // Flags already driving a net are collected from every PWR_FLAG part on the board, not
        // just this module's. A rail that any existing flag touches gets no second flag, which
        // keeps a re-apply idempotent.
        var flagged = new HashSet<string>(
            design.Parts.Where(IsPowerFlagPart).SelectMany(p => p.PinNets.Values),
            StringComparer.Ordinal);

        // Numbering starts after the count of existing #FLG parts, not after the highest index.
        // With #FLG1 and #FLG3 present, the next flag is #FLG3 again, so gaps in the numbering can
        // produce a duplicate ref.
        int nextFlagIndex = 1 + design.Parts.Count(p => p.RefDes.StartsWith("#FLG", StringComparison.Ordinal));
        foreach (string rail in GetModuleRailNets(module))
        {
            if (flagged.Contains(rail))
                continue;

            design.Parts.Add(new DesignPart
            {
                RefDes = $"#FLG{nextFlagIndex++}",
                Value = "PWR_FLAG",
                SymbolLibId = "power:PWR_FLAG",
                FootprintLibId = "",
                BlockInstance = "POWER",
                PinNets = new Dictionary<string, string>(StringComparer.Ordinal) { ["1"] = rail },
            });
            design.Nets.Add(rail);
            flagged.Add(rail);

            RegisterRequiredSymbol(design, "power:PWR_FLAG");
            RegisterRequiredSymbol(design, $"power:{rail}");
        }
    }

    /// <summary>
    /// Ground nets count as rail nets here, so GND also gets a PWR_FLAG and a power:GND symbol
    /// requirement if no flag touches it yet.
    /// </summary>
    static List<string> GetModuleRailNets(IrModule module) =>
        module.Parts.SelectMany(p => p.PinNets.Values)
            .Where(n => PowerNetClassifier.IsPositiveRail(n) || PowerNetClassifier.IsGround(n))
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>Synthetic compile-only part straight from an
    /// <see cref="IrPart"/> — the same fields the production flatten maps, but
    /// under a throwaway ref (the module's parts do not exist on the real board yet).</summary>
    static DesignPart ToProbeDesignPart(IrPart part) => new()
    {
        RefDes = "?" + part.ReferencePrefix,
        Value = part.Value,
        SymbolLibId = part.SymbolLibId,
        FootprintLibId = part.FootprintLibId,
        BlockInstance = "PROBE",
        PinNets = new Dictionary<string, string>(part.PinNets, StringComparer.Ordinal),
    };

    static bool IsPowerFlagPart(DesignPart part) =>
        part.SemanticSymbolLibId.Equals("power:PWR_FLAG", StringComparison.Ordinal);

    /// <summary>
    /// Parse a <c>"&lt;blockId&gt;@&lt;instanceLabel&gt;"</c> target. Exactly one
    /// <c>@</c> is supported (the instance suffix names the managed
    /// <see cref="DesignPart.BlockInstance"/>).
    /// </summary>
    static bool TryParseTarget(string target, out string blockId, out string instanceLabel)
    {
        blockId = "";
        instanceLabel = "";
        // A target with zero or more than one '@' fails, and so does one whose halves are empty
        // after trimming. For example, "a@b@c" and "@x" are both rejected.
        string[] parts = target.Split('@');
        if (parts.Length != 2)
            return false;

        blockId = parts[0].Trim();
        instanceLabel = parts[1].Trim();
        return blockId.Length > 0 && instanceLabel.Length > 0;
    }

    /// <summary>The <c>vinV</c> default for a block build: a declarative
    /// block's authored supply, else <see cref="BlockInputs"/>'s nominal.</summary>
    static double AuthoredSupply(ICircuitBlock block) =>
        block is DeclarativeCircuitBlock declarative
            ? DeclarativeCircuitBlock.AuthoredSupplyVoltageV(declarative.Spec)
            : new BlockInputs().SupplyVoltageV;

    /// <summary>The authored output of a <see cref="DeclarativeCircuitBlock"/>;
    /// <see langword="null"/> for other blocks, which have no authored value
    /// to compare against.</summary>
    static double? AuthoredOutputVoltageV(ICircuitBlock block) =>
        block is DeclarativeCircuitBlock declarative
            ? DeclarativeCircuitBlock.AuthoredOutputVoltageV(declarative.Spec)
            : null;

    static string FormatVolts(double volts) =>
        string.Create(CultureInfo.InvariantCulture, $"{volts:0.###} V");

    static bool NonFiniteOrNegative(double? value) =>
        value is { } v && (!double.IsFinite(v) || v < 0d);

    static string FormatOptional(double? value) =>
        value?.ToString("0.###", CultureInfo.InvariantCulture) ?? "null";

    static void RegisterModuleAssets(BoardDesign design, IrModule module)
    {
        foreach (IrPart part in module.Parts)
        {
            RegisterRequiredSymbol(design, part.SymbolLibId);
            RegisterRequiredFootprint(design, part.FootprintLibId);
        }
    }

    static void RegisterRequiredSymbol(BoardDesign design, string libId)
    {
        // Null or empty symbol ids are skipped. The ordinal Contains check keeps the list free of
        // duplicates.
        if (string.IsNullOrEmpty(libId))
            return;

        if (!design.RequiredSymbolLibIds.Contains(libId, StringComparer.Ordinal))
            design.RequiredSymbolLibIds.Add(libId);
    }

    static void RegisterRequiredFootprint(BoardDesign design, string footprintLibId)
    {
        int sepIndex = footprintLibId.IndexOf(':', StringComparison.Ordinal);
        // An id with no ':' or a leading ':' registers nothing, so an empty footprint id such as a
        // PWR_FLAG's is skipped.
        if (sepIndex <= 0)
            return;

        string nickname = footprintLibId[..sepIndex];
        if (!design.RequiredFootprintNicknames.Contains(nickname, StringComparer.Ordinal))
            design.RequiredFootprintNicknames.Add(nickname);
    }

    static DesignDelta DeltaFor(string target) =>
        new(DesignDeltaKind.InsertRailBlock, target, "", "", null, null, null);

    static DeltaOutcome NotApplied(string target, string detail) =>
        new(DeltaFor(target), Applied: false, Detail: detail);
}
