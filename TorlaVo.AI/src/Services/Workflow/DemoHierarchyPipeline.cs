using System.Globalization;
using System.IO.Compression;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Hierarchy;
using TorlaVo.AI.Power;
using TorlaVo.AI.Power.Materialization;
using TorlaVo.Core.Library;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Power;
using TorlaVo.Core.Power.Decoupling;
using TorlaVo.Core.Power.Materialization;
using TorlaVo.Core.Power.Selection;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// The demo pipeline: assemble the demo shield IR, compile it to a flat schematic, load it as a
/// hierarchy, run the power pipeline, apply it (rail regulators + decoupling), and return the
/// generated sheets.
/// </summary>
public static class DemoHierarchyPipeline
{
    /// <summary>
    /// Assemble, compile, power-plan and materialize the demo design into <paramref name="projectDir"/>,
    /// returning the populated design, the decoupling plan and a library service already scanning
    /// that project — without generating sheets. <see cref="GenerateAsync"/> picks up where this
    /// leaves off and produces the hierarchical schematic.
    /// </summary>
    public static async Task<DemoMaterializedDesign> MaterializeAsync(string projectDir, CancellationToken cancellationToken = default)
    {
        var design = BoardDesignAssembler.AssembleDemoShield();
        // The demo shield's symbols and footprints are copied into the project before the first
        // scan, so the compiler can resolve them from the project libraries.
        await HarvestAndScanAsync(design, projectDir).ConfigureAwait(false);
        var library = new LibraryService();
        library.Configure(projectDir);
        await library.ScanLibrariesAsync().ConfigureAwait(false);
        var compiled = await SchematicCompiler.CompileAsync(design, projectDir, library: library).ConfigureAwait(false);
        var root = SchematicHierarchyLoader.LoadHierarchy(compiled.SchematicPath);
        // The loaded hierarchy as a power budget + decoupling plan. Load currents are read from
        // the parts' "Current" annotation.
        var lookup = new AnnotationCurrentLookup("Current");
        var budget = PowerBudgetCalculator.Analyze(PowerTreeBuilder.Build(root, lookup));
        var selection = SelectRegulators(budget, new TorlaVo.Core.Power.Catalog.CatalogRegulatorCandidateSource());
        var plan = DecouplingPlanner.Plan(root, budget, new HeuristicDecouplingAdvisor());
        // Selection can name a part whose symbol the demo did not require. When that adds a lib
        // id, the project libraries are rebuilt and rescanned before materialization resolves
        // symbols.
        var registeredSelectedSymbols = RegisterSelectedRegulatorSymbols(design, selection);
        if (registeredSelectedSymbols)
        {
            await HarvestAndScanAsync(design, projectDir).ConfigureAwait(false);
            library = new LibraryService();
            library.Configure(projectDir);
            await library.ScanLibrariesAsync().ConfigureAwait(false);
        }
        // A demo regulator job per selected solution. Each rail is planned as an LDO rail from
        // +5V to +3V3, using the selected part when one was found.
        var powerPlan = BuildDemoPowerPlan(design, selection);
        // Jobs come from the demo plan, not the budget rows, so every rail is an LDO from +5V to
        // +3V3 at 1 A whatever the budget converter was.
        var jobs = PowerDomainAssembler.BuildMaterializationJobs(powerPlan, selection);
        var resolver = new LibrarySymbolResolver(library);
        var warnings = await RegulatorMaterializer.MaterializeAsync(design, jobs, resolver, cancellationToken).ConfigureAwait(false);
        // Materialization can add regulator parts with new libraries, so the project is harvested
        // and scanned again. The returned library service then sees them when GenerateAsync places
        // the sheets.
        await HarvestAndScanAsync(design, projectDir).ConfigureAwait(false);
        library = new LibraryService();
        library.Configure(projectDir);
        await library.ScanLibrariesAsync().ConfigureAwait(false);
        return new DemoMaterializedDesign(design, plan, library, selection, warnings);
    }

    /// <summary>
    /// Materializes the demo design and generates its hierarchical sheets, merging the
    /// materialization warnings with the generator's.
    /// </summary>
    public static async Task<DemoHierarchyResult> GenerateAsync(string projectDir, CancellationToken cancellationToken = default)
    {
        var materialized = await MaterializeAsync(projectDir, cancellationToken).ConfigureAwait(false);
        var generated = await HierarchicalSchematicGenerator.GenerateAsync(
            materialized.Design, materialized.Plan, projectDir, materialized.Library, null).ConfigureAwait(false);
        // The materialization warnings come before the generator's. Only Root and TextFinalization
        // are carried over from the generator result.
        var merged = new HierarchyGenerationResult(generated.Root, materialized.Warnings.Concat(generated.Warnings).ToList())
        {
            TextFinalization = generated.TextFinalization,
        };
        return new DemoHierarchyResult(merged, materialized.Selection);
    }

    /// <summary>
    /// Builds the project libraries in <paramref name="outputDir"/> from the board's required
    /// symbol library ids and footprint nicknames.
    /// </summary>
    private static async Task HarvestAndScanAsync(BoardDesign design, string outputDir)
    {
        await BoardAssetLibraryBuilder.BuildProjectLibrariesAsync(
            outputDir,
            design.RequiredSymbolLibIds
                .Select(id => id.Split(':'))
                .Where(p => p.Length == 2)
                .Select(p => new RequiredSymbol(p[0], p[1]))
                .ToList(),
            design.RequiredFootprintNicknames.Select(n => new RequiredFootprint(n)).ToList()).ConfigureAwait(false);
    }

    /// <summary>
    /// Pick a regulator per budget-converter row using the candidate/scorer types.
    /// Each found solution carries the picked part, the required support passives, and any
    /// assumptions the passive sizing produced.
    /// </summary>
    private static RegulatorSelectionReport SelectRegulators(PowerBudgetReport budget, TorlaVo.Core.Power.Catalog.CatalogRegulatorCandidateSource source)
    {
        var report = new RegulatorSelectionReport();
        foreach (var c in budget.Converters)
        {
            var spec = RegulatorSpec.FromConverter(c);
            // A converter whose input or output voltage is unknown still gets a solution row with
            // Found false, so the report keeps one row per converter.
            if (spec is null)
            {
                report.Solutions.Add(new RegulatorSolution
                {
                    Reference = c.Reference,
                    Found = false,
                    Reasons = new[] { "converter in/out voltage unknown; cannot select a part" },
                });
                continue;
            }

            // This blocks synchronously on the candidate source, and cancellation is not passed
            // through.
            var candidates = source.ProposeAsync(spec, CancellationToken.None).GetAwaiter().GetResult();
            var (ok, winner, reasons) = RegulatorScorer.Pick(spec, candidates);
            // A pick that reports success but has no winner is treated as not found, using the
            // scorer's reasons.
            if (!ok || winner is null)
            {
                report.Solutions.Add(new RegulatorSolution { Reference = c.Reference, Found = false, Reasons = reasons });
                continue;
            }

            var (support, sizing) = PassiveSizer.Size(spec, winner);
            report.Solutions.Add(new RegulatorSolution
            {
                Reference = c.Reference,
                Found = true,
                Part = winner,
                Support = support,
                Assumptions = sizing,
            });
        }
        return report;
    }

    /// <summary>
    /// Builds one fixed LDO rail per selection row, whether or not a part was found. When none was
    /// found, the rail falls back to the AMS1117-3.3 MPN.
    /// </summary>
    private static PowerDomainPlan BuildDemoPowerPlan(BoardDesign design, RegulatorSelectionReport selection)
    {
        var plan = new PowerDomainPlan();
        foreach (RegulatorSolution solution in selection.Solutions)
        {
            // The heavy load is the first "U" part in the U_LDO block. It is null when the block
            // has no such part.
            DesignPart? ldoPart = design.Parts.FirstOrDefault(p => p.BlockInstance == "U_LDO" && p.RefDes.StartsWith('U'));
            plan.Rails.Add(new PowerRailPlan(
                Reference: solution.Reference,
                RailNet: "+3V3",
                InputNet: "+5V",
                GroundNet: "GND",
                Kind: ConverterKind.Ldo,
                DomainKey: "ldo_rail",
                PreferredPartMpn: solution.Part?.Mpn ?? "AMS1117-3.3",
                InputVoltage: 5.0,
                OutputVoltage: 3.3,
                OutputCurrent: 1.0,
                OwningBlockInstanceId: "U_LDO",
                HeavyLoadRefDes: ldoPart?.RefDes,
                Array.Empty<RailDecouplingPlan>()));
        }
        return plan;
    }

    /// <summary>
    /// Adds "nickname:MPN" for each found part whose symbol exists under the symbol root. Returns
    /// true only when a new lib id was added, which tells the caller a rescan is needed.
    /// </summary>
    private static bool RegisterSelectedRegulatorSymbols(BoardDesign design, RegulatorSelectionReport selection)
    {
        string? symbolRoot = BoardAssetLibraryBuilder.LocateSymbolRoot();
        if (symbolRoot is null)
        {
            // With no symbol root, nothing can be located, so the lib ids are left unchanged.
            return false;
        }

        var changed = false;
        foreach (RegulatorSolution solution in selection.Solutions)
        {
            if (!solution.Found || solution.Part is null)
            {
                continue;
            }
            string symbolName = solution.Part.Mpn;
            string? nickname = LocateSymbolNickname(symbolRoot, symbolName);
            if (nickname is null)
            {
                continue;
            }
            string libId = string.Create(CultureInfo.InvariantCulture, $"{nickname}:{symbolName}");
            // Ordinal check so that repeat calls don't add the same lib id twice.
            if (!design.RequiredSymbolLibIds.Contains(libId, StringComparer.Ordinal))
            {
                design.RequiredSymbolLibIds.Add(libId);
                changed = true;
            }
        }
        return changed;
    }

    private static string? LocateSymbolNickname(string symbolRoot, string symbolName)
    {
        // A .kicad_symdir that holds a file named after the symbol wins. The symbol name is
        // matched against the file name only, and the file is not parsed.
        string? dir = Directory.EnumerateDirectories(symbolRoot, "*.kicad_symdir")
            .FirstOrDefault(dir => File.Exists(Path.Combine(dir, symbolName + ".kicad_sym")));
        if (dir is not null)
        {
            return Path.GetFileNameWithoutExtension(dir);
        }

        // The fallback parses each flat .kicad_sym file and matches the symbol name
        // case-insensitively. The first file that contains it supplies the nickname.
        string? file = Directory.EnumerateFiles(symbolRoot, "*.kicad_sym")
            .FirstOrDefault(file => LibraryFileContainsSymbol(file, symbolName));
        return file is null ? null : Path.GetFileNameWithoutExtension(file);
    }

    private static bool LibraryFileContainsSymbol(string path, string symbolName)
    {
        // A file that cannot be parsed or read counts as not containing the symbol, so one bad
        // file does not stop the search.
        try { return KicadSymLibParser.ParseFile(path).Symbols.Any(s => s.Name.Equals(symbolName, StringComparison.OrdinalIgnoreCase)); }
        catch (ParseException) { return false; }
        catch (IOException) { return false; }
    }
}
