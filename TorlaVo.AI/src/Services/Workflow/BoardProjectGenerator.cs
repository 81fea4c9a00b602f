/*
 * Builds a demo project folder that can be opened in KiCad. It scaffolds a project, assembles the
 * demo shield design, and copies the symbols and footprints that design needs into project-local
 * libraries. It then scans those libraries, compiles the schematic, and generates and routes the
 * board. Last, it overwrites the project file with fixed design rules. The order matters: the scan
 * must follow the copy, the schematic and board steps need the scanned library, and the project
 * file needs the root sheet UUID that the schematic compile returns.
 */
using System.Globalization;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Persistence;
using TorlaVo.AI.Services.Project;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Library;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>Result of generating a full demo project (schematic, board, routing).</summary>
public sealed class BoardProjectPaths
{
    /// <summary>
    /// ProjectFile and BoardPath are made absolute before they are returned. SchematicPath is
    /// passed on exactly as the schematic compiler returns it.
    /// </summary>
    public required string ProjectFile { get; init; }
    public required string SchematicPath { get; init; }
    public required string BoardPath { get; init; }
    public required BoardRouteOutcome RouteOutcome { get; init; }
}

/// <summary>
/// Demo orchestration for the full real-KiCad project layout. Authoring is from
/// <c>BoardDesignAssembler.AssembleDemoShield</c> only.
/// </summary>
public static class BoardProjectGenerator
{
    /// <summary>
    /// These millimetre values are used only in the project file. Track width and via diameter fill
    /// both the Default net class and the minimum rules, while the copper clearance goes only into
    /// the net class; min_clearance stays 0.0 in the template.
    /// </summary>
    private const double CopperClearanceMm = 0.2;
    private const double TrackWidthMm = 0.25;
    private const double ViaDiameterMm = 0.8;
    private const double ViaDrillMm = 0.4;

    /// <summary>
    /// Emits a complete, KiCad-openable project folder into <paramref name="projectDir"/>.
    /// </summary>
    public static async Task<BoardProjectPaths> GenerateDemoShieldProjectAsync(
        string projectDir,
        string projectName,
        CancellationToken cancellationToken = default)
    {
        // Null, empty and whitespace-only names are rejected before anything is written to disk.
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectName);

        // Create the workspace
        var (_, proPath, _, scaffoldBoardPath) = await ProjectScaffoldingService
            .CreateProjectAsync(projectName, projectDir)
            .ConfigureAwait(false);

        // Every later step works in the folder that holds the scaffolded board file, not in
        // projectDir as given. The null-forgiving operator assumes that path has a directory part.
        string actualProjectDir = Path.GetDirectoryName(scaffoldBoardPath)!;

        // 1. Assemble board design (authored from catalog)
        BoardDesign design = BoardDesignAssembler.AssembleDemoShield();

        // 2. Harvest schematic assets from catalog
        await HarvestSchematicAssetsAsync(actualProjectDir, design).ConfigureAwait(false);

        // 3. Scan project-local libraries
        var library = new LibraryService();
        // The scan runs after harvesting, so the library service sees the files that were just
        // copied into the project.
        library.Configure(actualProjectDir, null);
        await library.ScanLibrariesAsync().ConfigureAwait(false);

        // 4. Compile schematic
        var schResult = await SchematicGenerator.CompileSchematicIntoProjectAsync(
            actualProjectDir, projectName, library).ConfigureAwait(false);

        // 5. Generate and route board
        EditHistory history = new();
        // The cancellation token reaches only this step; scaffolding, harvesting and the schematic
        // compile run to the end regardless. The edit history is local, so the recorded edits are
        // dropped once the method returns.
        var (boardPath, outcome) = await BoardGenerator.GenerateAndRouteDemoShieldBoardAsync(
            actualProjectDir, projectName, library, history, cancellationToken).ConfigureAwait(false);

        // 6. Write .kicad_pro with correct clearances
        await WriteProjectFileAsync(proPath, projectName, schResult.RootSheetUuid).ConfigureAwait(false);

        return new BoardProjectPaths
        {
            ProjectFile = Path.GetFullPath(proPath),
            SchematicPath = schResult.SchematicPath,
            BoardPath = Path.GetFullPath(boardPath),
            RouteOutcome = outcome
        };
    }

    /// <summary>
    /// Turns the design's asset lists into harvest targets and copies them into the project. It
    /// fails only when a symbol cannot be found; unresolved footprints are not checked here.
    /// </summary>
    private static async Task HarvestSchematicAssetsAsync(string projectDir, BoardDesign design)
    {
        var symbolTargets = new List<RequiredSymbol>();
        foreach (string lib in design.RequiredSymbolLibIds)
        {
            // The id is split at its first colon, so "Device:R" becomes library "Device" and
            // symbol "R". An id with no colon (-1) or with a leading colon (0) is skipped without
            // any error.
            int idx = lib.IndexOf(':', StringComparison.Ordinal);
            if (idx > 0)
            {
                symbolTargets.Add(new RequiredSymbol(lib[..idx], lib[(idx + 1)..]));
            }
        }

        var footprintTargets = new List<RequiredFootprint>();
        foreach (string fp in design.RequiredFootprintNicknames)
        {
            // Footprint nicknames are passed through as they are, with no splitting.
            footprintTargets.Add(new RequiredFootprint(fp));
        }

        BoardAssetLibraryResult prep = await BoardAssetLibraryBuilder
            .BuildProjectLibrariesAsync(projectDir, symbolTargets, footprintTargets)
            .ConfigureAwait(false);

        // All unresolved symbols are listed in one message. They are only reported after the whole
        // build has run, so whatever libraries were built stay on disk.
        if (prep.UnresolvedSymbols.Count > 0)
        {
            throw new System.InvalidOperationException(
                "Could not harvest required symbols: " + string.Join(", ", prep.UnresolvedSymbols));
        }
    }

    private static async Task WriteProjectFileAsync(string proPath, string projectName, Guid rootSheetUuid)
    {
        // The "D" format gives 32 hex digits in hyphenated groups with no braces. The same string
        // is used in both top_level_sheets and sheets.
        string rootUuidStr = rootSheetUuid.ToString("D");
        string proFileName = projectName + ".kicad_pro";
        string schFileName = projectName + ".kicad_sch";

        // The format "0.0##" keeps at least one and at most three decimals, so 0.2 becomes "0.2"
        // and 0.25 becomes "0.25". The invariant culture keeps '.' as the decimal separator, as
        // JSON requires.
        string clearanceMm = CopperClearanceMm.ToString("0.0##", CultureInfo.InvariantCulture);
        string traceMm = TrackWidthMm.ToString("0.0##", CultureInfo.InvariantCulture);
        string viaDiaMm = ViaDiameterMm.ToString("0.0##", CultureInfo.InvariantCulture);
        string viaDrillMm = ViaDrillMm.ToString("0.0##", CultureInfo.InvariantCulture);

        // Doubled braces are literal braces for string.Format. The slots are {0} clearance, {1}
        // track width, {2} via diameter, {3} via drill, {4} root sheet UUID, {5} schematic file
        // name, {6} project name and {7} project file name. Because this is a raw string literal,
        // quotes and backslashes such as \"%I\" reach the JSON unchanged.
        const string proJsonTemplate = """
{{
  "board": {{
    "3dviewports": [],
    "design_settings": {{
      "defaults": {{}},
      "diff_pair_dimensions": [],
      "drc_exclusions": [],
      "meta": {{
        "version": 2
      }},
      "rules": {{
        "max_error": 0.005,
        "min_clearance": 0.0,
        "min_copper_edge_clearance": 0.5,
        "min_track_width": {1},
        "min_via_diameter": {2}
      }},
      "track_widths": [],
      "via_dimensions": []
    }},
    "ipc2581": {{
      "dist": "",
      "distpn": "",
      "internal_id": "",
      "mfg": "",
      "mpn": ""
    }},
    "layer_pairs": [],
    "layer_presets": [],
    "viewports": []
  }},
  "boards": [],
  "cvpcb": {{
    "equivalence_files": []
  }},
  "erc": {{
    "erc_exclusions": [],
    "meta": {{
      "version": 0
    }},
    "pin_map": [],
    "rule_severities": {{}}
  }},
  "libraries": {{
    "pinned_footprint_libs": [],
    "pinned_symbol_libs": []
  }},
  "meta": {{
    "filename": "{7}",
    "version": 3
  }},
  "net_settings": {{
    "classes": [
      {{
        "bus_width": 12,
        "clearance": {0},
        "diff_pair_gap": 0.25,
        "diff_pair_via_gap": 0.25,
        "diff_pair_width": 0.2,
        "line_style": 0,
        "microvia_diameter": 0.3,
        "microvia_drill": 0.1,
        "name": "Default",
        "pcb_color": "rgba(0, 0, 0, 0.000)",
        "priority": 2147483647,
        "schematic_color": "rgba(0, 0, 0, 0.000)",
        "track_width": {1},
        "tuning_profile": "",
        "via_diameter": {2},
        "via_drill": {3},
        "wire_width": 6
      }}
    ],
    "meta": {{
      "version": 5
    }},
    "net_colors": null,
    "netclass_assignments": null,
    "netclass_patterns": []
  }},
  "pcbnew": {{
    "last_paths": {{
      "gencad": "",
      "idf": "",
      "netlist": "",
      "plot": "",
      "pos_files": "",
      "specctra_dsn": "",
      "step": "",
      "svg": "",
      "vrml": ""
    }},
    "page_layout_descr_file": ""
  }},
  "schematic": {{
    "annotate_start_num": 0,
    "bom_export_filename": "",
    "bom_fmt_presets": [],
    "bom_fmt_settings": {{
      "field_delimiter": ",",
      "keep_line_breaks": false,
      "keep_tabs": false,
      "name": "CSV",
      "ref_delimiter": ",",
      "ref_range_delimiter": "",
      "string_delimiter": "\""
    }},
    "bom_presets": [],
    "bom_settings": {{
      "exclude_dnp": false,
      "fields_ordered": [],
      "filter_string": "",
      "group_symbols": true,
      "include_excluded_from_bom": false,
      "name": "",
      "sort_asc": false,
      "sort_field": ""
    }},
    "bus_aliases": {{}},
    "connection_grid_size": 50.0,
    "drawing": {{
      "dashed_lines_dash_length_ratio": 12.0,
      "dashed_lines_gap_length_ratio": 3.0,
      "default_bus_thickness": 12.0,
      "default_junction_size": 36.0,
      "default_line_thickness": 6.0,
      "default_text_size": 50.0,
      "default_wire_thickness": 6.0,
      "field_names": [],
      "label_size_ratio": 0.25,
      "pin_symbol_size": 0.0,
      "text_offset_ratio": 0.08
    }},
    "legacy_lib_dir": "",
    "legacy_lib_list": [],
    "meta": {{
      "version": 1
    }},
    "net_format_name": "",
    "page_layout_descr_file": "",
    "plot_directory": "",
    "spice_current_sheet_as_root": false,
    "spice_external_command": "spice \"%I\"",
    "spice_model_current_sheet_as_root": true,
    "spice_save_all_currents": false,
    "spice_save_all_dissipations": false,
    "spice_save_all_voltages": false,
    "subpart_first_id": 65,
    "subpart_id_separator": 0,
    "top_level_sheets": [
      {{
        "filename": "{5}",
        "name": "{6}",
        "uuid": "{4}"
      }}
    ],
    "variants": []
  }},
  "sheets": [
    [
      "{4}",
      "{6}"
    ]
  ],
  "text_variables": {{}}
}}
""";

        // The arguments must stay in slot order, because moving one would put a value in the wrong
        // JSON field without any error.
        string json = string.Format(
            CultureInfo.InvariantCulture,
            proJsonTemplate,
            clearanceMm,
            traceMm,
            viaDiaMm,
            viaDrillMm,
            rootUuidStr,
            schFileName,
            projectName,
            proFileName);

        // This replaces the project file that scaffolding created at proPath, so the design rules
        // written here are the ones KiCad loads.
        await File.WriteAllTextAsync(proPath, json).ConfigureAwait(false);
    }
}
