/*
 * Fills a help database with eight how-to articles, each built with a HelpArticle object
 * initializer and appended to the database's Articles collection in the order written. Every
 * article sets the same six members: a string Id, a Title, the Category HelpCategory.HowTo, a Tags
 * collection, a Body written as a raw string literal, and a RelatedArticles list of Id strings.
 * The method receives its target database as a parameter, so it is static and touches no state
 * other than that one collection. Articles point to each other only through Id text, so any Id
 * here is a value that other RelatedArticles lists may repeat word for word.
 */
namespace TorlaVo.Core.Help;

/// <summary>
/// Static database of help articles for the built-in help viewer.
/// </summary>
public partial class HelpDatabase
{
    /// <summary>
    /// The db argument must be non-null, because the first statement already reads db.Articles.
    /// Nothing here checks whether an article with the same Id is already present, so what a second
    /// call on the same database does depends on the Articles collection itself. Each Add stands
    /// alone, so articles can be reordered, removed or inserted without touching the others, as
    /// long as the RelatedArticles lists that name a changed Id are updated to match.
    /// </summary>
    private static void AddHowToArticles(HelpDatabase db)
    {
        // Body is a raw string literal. Because the closing triple quote sits at the same
        // indentation as the text, C# strips that shared indent from every line. The numbered
        // steps end up flush left and the dash bullets keep their three extra spaces.
        // RelatedArticles names howto-manufacturing, which is added further down in this method.
        // howto-4layer-stackup links back to howto-create-pcb, so renaming this Id means editing
        // that list as well.
        db.Articles.Add(new HelpArticle
        {
            Id = "howto-create-pcb",
            Title = "How to: Create a New PCB from Scratch",
            Category = HelpCategory.HowTo,
            Tags = ["new", "PCB", "create", "scratch", "beginner", "tutorial"],
            Body = """
                Step-by-step guide to creating a new PCB layout.

                1. Create the Schematic First:
                   - File > New Schematic
                   - Place symbols (A key) for all components
                   - Wire connections (W key) between pins
                   - Add power symbols (P key) for VCC, GND
                   - Annotate (Tools > Annotate)
                   - Run ERC (Inspect > Electrical Rules Check)
                   - Assign footprints to all symbols

                2. Create the Board:
                   - File > New Board
                   - Board Setup: configure layers, design rules, stackup
                   - Import the netlist from the schematic

                3. Place Components:
                   - Move footprints (M key) to their approximate positions
                   - Consider signal flow and thermal requirements
                   - Align and distribute (Edit > Align)
                   - Lock critical components (L key)

                4. Draw the Board Outline:
                   - Select Edge.Cuts layer
                   - Draw the board shape using lines, arcs, or rectangles

                5. Route Tracks:
                   - Route traces (X key) following the ratsnest
                   - Use differential pair routing for high-speed signals
                   - Place vias (V) to switch layers

                6. Pour Ground Planes:
                   - Draw zones (N key) on copper layers
                   - Assign to GND net
                   - Fill zones (B key)

                7. Verify:
                   - Run DRC (Inspect > Design Rules Check)
                   - Check 3D viewer (Alt+3)
                   - Export fabrication files
                """,
            RelatedArticles = ["getting-started-welcome", "pcb-routing-tracks", "pcb-drawing-zones", "howto-manufacturing"],
        });

        // This Id has no howto- prefix, unlike the other seven in this method, and no
        // RelatedArticles list here names it, so any link to it has to spell import-altium-eagle
        // exactly. The Tags put the file extensions PcbDoc and brd next to ordinary words. The
        // Body lists four import routes, each with its own numbered steps starting again at 1,
        // followed by shared After Import and Tips sections.
        db.Articles.Add(new HelpArticle
        {
            Id = "import-altium-eagle",
            Title = "How to: Import an Altium/Eagle Board",
            Category = HelpCategory.HowTo,
            Tags = ["import", "Altium", "Eagle", "migration", "convert", "PcbDoc", "brd"],
            Body = """
                TorlaVo can import boards from several other EDA tools.

                Importing Eagle Boards:
                1. Go to File > Import > Eagle Board (.brd XML)
                2. Select the .brd file (must be Eagle XML format, not binary)
                3. The board is converted and opened in a new tab
                4. Review the conversion — check for any missing features

                Importing Altium Boards:
                1. Go to File > Import > Altium Designer (.PcbDoc)
                2. Select the .PcbDoc file
                3. The importer reads the Compound File Binary format
                4. Tracks, pads, vias, zones, and text are converted

                Importing KiCad Legacy:
                1. Go to File > Import > KiCad Legacy Board (.brd)
                2. Select the older .brd format file
                3. Converted to the modern .kicad_pcb format

                Importing Specctra Sessions:
                1. Export a .dsn from KiCad, route in a Specctra router
                2. Go to File > Import > Specctra Session (.ses)
                3. The routed tracks are imported back

                After Import:
                - Verify all components and tracks are present
                - Run DRC to check for rule violations
                - Some features may not have direct equivalents
                - Save as .kicad_pcb for continued editing

                Tips:
                - Back up original files before importing
                - Complex designs may need manual cleanup
                - Zone fills may need to be regenerated
                """,
            RelatedArticles = ["getting-started-open-project", "pcb-drc", "ref-file-formats"],
        });

        // The stackup figures in the Body (35 um outer copper, 17.5 um inner, about 1.0 mm core,
        // about 0.2 mm prepreg, about 1.6 mm total, dielectric constant 4.5) are plain text.
        // Nothing in this method computes or checks them, so changing them only changes what the
        // reader sees. howto-via-stitching lists this Id, and this article in turn links back to
        // howto-create-pcb.
        db.Articles.Add(new HelpArticle
        {
            Id = "howto-4layer-stackup",
            Title = "How to: Set Up a 4-Layer Stackup",
            Category = HelpCategory.HowTo,
            Tags = ["stackup", "4-layer", "layer", "impedance", "signal", "ground", "power"],
            Body = """
                A 4-layer PCB is the most common multi-layer configuration.

                Standard 4-Layer Stackup:
                - Layer 1 (F.Cu): Signal + components
                - Layer 2 (In1.Cu): Ground plane
                - Layer 3 (In2.Cu): Power plane
                - Layer 4 (B.Cu): Signal + components

                Setup Steps:
                1. Open Board Setup > Layers
                2. Set the number of copper layers to 4
                3. Enable In1.Cu and In2.Cu
                4. Name the layers (e.g., Signal Top, GND, Power, Signal Bottom)

                Configure Stackup:
                1. Go to Board Setup > Physical Stackup
                2. Set layer thicknesses:
                   - Outer copper: 35 um (1 oz)
                   - Inner copper: 17.5 um (0.5 oz)
                   - Core: ~1.0 mm (FR-4)
                   - Prepreg: ~0.2 mm
                3. Set dielectric constant (typically 4.5 for FR-4)
                4. Total board thickness should be ~1.6 mm

                Design Guidelines:
                - Route signals on outer layers (L1, L4)
                - Keep ground plane solid (L2) — avoid splits
                - Use power plane (L3) for VCC distribution
                - Place bypass capacitors near IC power pins
                - Use vias to connect to inner planes

                Tips:
                - A solid ground plane improves signal integrity
                - Route high-speed signals adjacent to the ground plane
                - Consider impedance requirements for the stackup
                """,
            RelatedArticles = ["pcb-board-setup", "adv-net-classes", "howto-create-pcb"],
        });

        // Some tags contain spaces, such as "via stitching" and "copper pour". Each is a single
        // entry in the collection, not two separate words. The Body writes the pitch rule as
        // lambda/20 in plain ASCII rather than with a Greek letter. RelatedArticles includes
        // howto-4layer-stackup, which is added just above, so this article and that one are linked
        // within this method.
        db.Articles.Add(new HelpArticle
        {
            Id = "howto-via-stitching",
            Title = "How to: Add Via Stitching to Ground Planes",
            Category = HelpCategory.HowTo,
            Tags = ["via stitching", "ground", "plane", "EMI", "shielding", "copper pour"],
            Body = """
                Via stitching connects ground planes on different layers, improving EMI performance and thermal conductivity.

                What Is Via Stitching?
                Via stitching places an array of vias through ground zones to connect the ground planes on all copper layers, creating a low-impedance return path.

                Manual Via Stitching:
                1. Select the Via tool (V)
                2. Set via size in the toolbar (typically 0.3-0.5mm drill)
                3. Click to place vias in the ground zone area
                4. Space vias evenly (3-5mm pitch for most designs)
                5. Ensure vias connect to the ground net

                Best Practices:
                - Place vias at regular intervals (grid pattern)
                - Increase density near high-speed signal transitions
                - Place vias along board edges for EMI shielding
                - Use smaller vias for via stitching (saves space)
                - Typical via stitching pitch: lambda/20 at the highest frequency

                Via Stitching Near Components:
                - Add stitching vias near IC ground pads
                - Place near decoupling capacitors
                - Create a via fence around sensitive circuits

                After Placing:
                - Fill zones (B key) to connect vias to ground pour
                - Run DRC to verify no violations
                - Check that all stitching vias are connected in the net inspector

                Tips:
                - Via stitching is most beneficial on 4+ layer boards
                - Consider thermal via arrays under power components
                - Do not place stitching vias too close to signal vias
                """,
            RelatedArticles = ["pcb-drawing-zones", "howto-4layer-stackup", "pcb-board-setup"],
        });

        // The Body quotes layer names such as F.Fab, F.CrtYd and F.SilkS and the designator text
        // REF** literally. Inside a raw string literal, characters like the asterisks and periods
        // need no escaping. The three sub-bullets under step 3 are indented deeper than the
        // numbered steps, and that indent survives the raw-literal indentation removal because it
        // lies beyond the closing delimiter's column.
        db.Articles.Add(new HelpArticle
        {
            Id = "howto-custom-footprints",
            Title = "How to: Create Custom Footprints",
            Category = HelpCategory.HowTo,
            Tags = ["footprint", "custom", "create", "pad", "land pattern", "editor"],
            Body = """
                Create custom footprints when standard library parts are not available.

                Opening the Footprint Editor:
                1. File > New Footprint
                2. A blank footprint editor opens

                Creating Pads:
                1. Select the pad tool
                2. Click to place a pad
                3. Set pad properties:
                   - Type: SMD, Through-hole, NPTH
                   - Shape: Round, Oval, Rectangle, Trapezoid, Custom
                   - Size: Pad dimensions
                   - Drill: Hole size for through-hole pads
                   - Net: Assigned during PCB layout
                4. Number pads sequentially (1, 2, 3...)

                Drawing Outlines:
                1. Switch to the Fab layer (F.Fab)
                2. Draw the component body outline
                3. Switch to Courtyard (F.CrtYd) and draw the clearance boundary
                4. Add silkscreen (F.SilkS) markings

                Reference and Value:
                - Place REF** text on F.SilkS for the designator
                - Place the value text on F.Fab

                3D Model:
                Assign a 3D model in the footprint properties for visualization.

                Tips:
                - Follow IPC-7351 for standard pad dimensions
                - Use the datasheet mechanical drawing as reference
                - Courtyard should extend 0.25mm beyond the pads
                - Test by placing the footprint on a board
                """,
            RelatedArticles = ["pcb-placing-footprints", "getting-started-libraries", "ref-file-formats"],
        });

        // Step numbers in the Body are plain text. The checklist runs 1 to 4, Fabrication Files
        // restarts at 1 to 3, and the count then carries on from 4 to 9 across the Assembly Files
        // and Additional Outputs headings. Inserting a step therefore means renumbering every
        // later step by hand. howto-create-pcb lists this Id. None of the four export- ids in
        // RelatedArticles is added by this method.
        db.Articles.Add(new HelpArticle
        {
            Id = "howto-manufacturing",
            Title = "How to: Generate Manufacturing Files",
            Category = HelpCategory.HowTo,
            Tags = ["manufacturing", "fabrication", "Gerber", "drill", "BOM", "PnP", "assembly"],
            Body = """
                Complete guide to generating all files needed for PCB fabrication and assembly.

                Pre-Export Checklist:
                1. Run DRC — fix all errors
                2. Verify board outline is complete (Edge.Cuts layer)
                3. Check all footprints have correct models
                4. Verify silkscreen is readable and not overlapping pads

                Fabrication Files:
                1. Gerbers: File > Export > Gerbers
                   - Select all required layers
                   - Use RS-274X format
                2. Drill files: File > Export > Drill Files
                   - Excellon format, separate PTH/NPTH
                3. Board outline: Included in Gerber export (Edge.Cuts)

                Assembly Files:
                4. BOM: File > Export > BOM (.csv)
                   - Include reference, value, footprint, quantity
                5. Pick and Place: File > Export > Pick and Place (.csv)
                   - Component positions and rotations
                6. Assembly Drawing: File > Export > Assembly Drawing
                   - Visual reference for hand assembly

                Additional Outputs:
                7. Fabrication drawing: Plot with dimensions and notes
                8. IPC-2581: File > Export > IPC-2581 (integrated format)
                9. ODB++: File > Export > ODB++ (alternative to Gerbers)

                Verification:
                - Open Gerbers in the Gerber Viewer (File > Gerber Viewer)
                - Verify drill file with the drill map
                - Check BOM against schematic component count
                - Review 3D viewer one final time

                Tips:
                - Create a zip of all fab files for the manufacturer
                - Include a README with stackup and special instructions
                - Keep a copy of the exact files sent to manufacturing
                """,
            RelatedArticles = ["export-gerber", "export-drill", "export-bom", "export-pnp"],
        });

        // The Body contains em dashes, which are non-ASCII characters and sit directly in the raw
        // string. Every violation type follows the same layout: a heading, a one-line cause, then
        // a Fix line with alternatives, so a new entry should keep that shape. None of the three
        // ids in RelatedArticles is among those added by this method.
        db.Articles.Add(new HelpArticle
        {
            Id = "howto-drc-fix",
            Title = "How to: Run DRC and Fix Violations",
            Category = HelpCategory.HowTo,
            Tags = ["DRC", "fix", "violation", "clearance", "error", "troubleshoot"],
            Body = """
                Step-by-step guide to running DRC and resolving common violations.

                Running DRC:
                1. Go to Inspect > Design Rules Check
                2. Wait for the check to complete
                3. Review results in the DRC panel

                Fixing Common Violations:

                Clearance Violations:
                - Two copper items are too close together
                - Fix: Move one item or adjust the route
                - Alternatively: Increase the trace/pad clearance in Board Setup

                Track Width Too Small:
                - A track is narrower than the minimum
                - Fix: Select the track and increase its width
                - Or update the net class minimum width

                Unconnected Nets:
                - Missing routing connections
                - Fix: Route the remaining connections (shown as ratsnest lines)
                - Check for missing vias or broken traces

                Courtyard Overlap:
                - Two components are placed too close
                - Fix: Move one component to increase spacing
                - Check footprint courtyard definitions

                Silk on Pad:
                - Silkscreen text overlaps exposed copper
                - Fix: Move or resize the silkscreen text
                - Or adjust silkscreen clearance settings

                Workflow:
                1. Click each violation to navigate to it
                2. Fix the issue
                3. Re-run DRC to verify the fix
                4. Repeat until no violations remain

                Tips:
                - Address errors first, then warnings
                - Some violations can be excluded if intentional
                - DRC is non-destructive — it only reports, never modifies
                """,
            RelatedArticles = ["pcb-drc", "adv-custom-drc", "ref-drc-rules"],
        });

        // This is the last Add in the method. The Body contains double-quoted names such as
        // "Basic", "Premium" and "EU". A raw literal opened with three quotes allows single quote
        // characters without escaping. Text holding a run of three quotes would need a longer
        // delimiter. The Tags include both "DNP" and "do not place" as separate entries, so the
        // abbreviation and the spelled-out phrase each appear in the collection.
        db.Articles.Add(new HelpArticle
        {
            Id = "howto-design-variants",
            Title = "How to: Use Design Variants",
            Category = HelpCategory.HowTo,
            Tags = ["variant", "design", "configuration", "DNP", "do not place", "BOM"],
            Body = """
                Design variants allow multiple configurations of the same PCB (e.g., different feature sets or regional options).

                Understanding Variants:
                A variant defines which components are placed (fitted) and which are not placed (DNP - Do Not Place) for a specific build configuration.

                Setting Up Variants:
                1. Go to Project > Design Variants
                2. Create a new variant (e.g., "Basic", "Premium", "EU")
                3. For each variant, mark components as:
                   - Fitted: Component is placed normally
                   - DNP: Component is excluded from this variant

                Using Variants:
                - Switch between variants to see which components are active
                - BOM export respects the active variant
                - Pick and place export excludes DNP components
                - DNP components appear dimmed in the editor

                Common Use Cases:
                - Feature tiers: Basic model vs. premium model
                - Regional variants: Different power supplies for different markets
                - Debug builds: Include test points and debug headers
                - Cost reduction: Optional features removed for budget versions

                Tips:
                - The default variant includes all components
                - Variants affect BOM and assembly outputs, not the physical PCB
                - Document variant differences in the assembly notes
                - Each variant can have different component values
                """,
            RelatedArticles = ["export-bom", "export-pnp", "sch-symbol-properties"],
        });
    }
}
