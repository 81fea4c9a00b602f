/*
 * Adds six manufacturing-output articles to the help database: Gerber, drill, PDF/SVG, BOM, STEP
 * and pick-and-place export. AddExportArticles follows the same pattern as AddAdvancedArticles: it
 * takes an existing instance and appends one HelpArticle per Add call to Articles, in the order
 * written. Every entry uses the Export category, so a category filter brings all six together. The
 * articles point to each other through RelatedArticles Ids such as export-gerber and export-bom,
 * which must match an article Id character for character to connect.
 */
namespace TorlaVo.Core.Help;

public partial class HelpDatabase
{
    /// <summary>
    /// Like AddAdvancedArticles, this method is private and static. It can only be reached from
    /// inside HelpDatabase, and it touches nothing except the Articles of the instance passed in.
    /// It makes no duplicate-Id check before each Add.
    /// </summary>
    private static void AddExportArticles(HelpDatabase db)
    {
        // The Gerber article is the most linked entry in this group: the drill, PDF/SVG and
        // pick-and-place articles all list export-gerber. Its Id therefore acts as the hub of the
        // export set, and renaming it means editing those three lists. Its body also refers the
        // reader to the drill article by title rather than by Id.
        db.Articles.Add(new HelpArticle
        {
            Id = "export-gerber",
            Title = "Exporting Gerber Files",
            Category = HelpCategory.Export,
            Tags = ["gerber", "export", "fabrication", "manufacturing", "RS-274X"],
            Body = """
            Gerber files are the standard format for PCB fabrication.

            Exporting Gerbers:
            1. Go to File > Export > Gerbers
            2. Select which layers to export:
               - Copper layers (F.Cu, B.Cu, inner layers)
               - Solder mask (F.Mask, B.Mask)
               - Silkscreen (F.SilkS, B.SilkS)
               - Paste (F.Paste, B.Paste) — for stencils
               - Edge.Cuts — board outline
            3. Set output directory
            4. Click Export

            Gerber Settings:
            - Format: RS-274X (standard) or X2 (extended with metadata)
            - Coordinate precision: 4.6 format (4 integer, 6 decimal digits)
            - Plot references/values: Include component text on silkscreen
            - Subtract solder mask from silkscreen: Prevents text on exposed pads

            File Naming:
            Each layer produces a separate Gerber file:
            - .gtl / .gbl — Top/bottom copper
            - .gts / .gbs — Top/bottom solder mask
            - .gto / .gbo — Top/bottom silkscreen
            - .gm1 — Board outline

            Tips:
            - Always include Edge.Cuts (board outline)
            - Generate drill files separately (see Drill Files article)
            - Use a Gerber viewer to verify files before sending to fabrication
            """,
            RelatedArticles = ["export-drill", "export-pnp", "howto-manufacturing"]
        });

        // Within this file, only the Gerber article lists this drill article's Id. The Gerber body
        // points to a Drill Files article by wording, so both the Id link and that sentence refer
        // to this entry and should change together.
        db.Articles.Add(new HelpArticle
        {
            Id = "export-drill",
            Title = "Generating Drill Files",
            Category = HelpCategory.Export,
            Tags = ["drill", "Excellon", "hole", "via", "through-hole", "NC drill"],
            Body = """
            Drill files define the location and size of all holes on the PCB.

            Generating Drill Files:
            1. Go to File > Export > Drill Files
            2. Configure options:
               - Format: Excellon (standard) or Gerber X2
               - Drill units: Millimeters or inches
               - Zero suppression: Leading or trailing
               - Merge PTH and NPTH: Combine plated and non-plated holes
            3. Set output directory
            4. Click Export

            Drill Types:
            - PTH (Plated Through Hole): Vias and through-hole component holes
            - NPTH (Non-Plated Through Hole): Mounting holes and slots

            Drill Map:
            Optionally generate a drill map — a visual chart showing hole locations and sizes for verification.

            Tips:
            - Most fabricators prefer separate PTH and NPTH files
            - Verify hole counts against your design
            - Include drill files with your Gerber package
            - Slot holes (oblong) are included automatically
            """,
            RelatedArticles = ["export-gerber", "howto-manufacturing", "ref-file-formats"]
        });

        // Like every body here, this is a raw string literal, so backslashes and single or double
        // quotes are taken as they stand with no escape processing. A run of three or more quotes
        // inside the text would need a longer delimiter of four or more quotes. Menu paths with
        // greater-than signs, such as File > Plot, also need no special handling.
        db.Articles.Add(new HelpArticle
        {
            Id = "export-pdf-svg",
            Title = "Exporting PDF/SVG",
            Category = HelpCategory.Export,
            Tags = ["PDF", "SVG", "print", "plot", "documentation", "drawing"],
            Body = """
            Export your board or schematic as PDF or SVG for documentation and review.

            Exporting PDF:
            1. Go to File > Export > Export PDF (Ctrl+Shift+E)
            2. The current view is exported as a PDF file
            3. Choose a save location

            Exporting SVG:
            1. Go to File > Export > Export SVG
            2. Similar to PDF but in scalable vector format

            Plot Options:
            For more control, use File > Plot:
            - Select specific layers to include
            - Choose output format (PDF, SVG, Gerber, DXF, HPGL)
            - Set scaling and mirroring options
            - Include/exclude component text

            Layer Visibility:
            The exported file reflects current layer visibility settings. To customize what appears:
            1. Toggle layers in the Layer panel
            2. Then export

            Tips:
            - PDF is best for sharing with non-technical stakeholders
            - SVG is ideal for embedding in documentation or web pages
            - Use Plot for multi-layer or assembly drawing exports
            - Print options are available under File > Print
            """,
            RelatedArticles = ["export-gerber", "export-bom", "getting-started-interface"]
        });

        // Both the PDF/SVG and the pick-and-place articles list this BOM article's Id, so it is
        // reached from either. Its Tags include CSV, which the pick-and-place article also
        // carries.
        db.Articles.Add(new HelpArticle
        {
            Id = "export-bom",
            Title = "Exporting BOM",
            Category = HelpCategory.Export,
            Tags = ["BOM", "bill of materials", "CSV", "components", "parts list"],
            Body = """
            A Bill of Materials (BOM) lists all components needed to assemble the board.

            Basic BOM Export:
            1. Go to File > Export > BOM (.csv)
            2. Choose a save location
            3. The BOM is generated in CSV format

            Enhanced BOM:
            1. Go to File > Export > BOM (Enhanced)
            2. Configure field selection:
               - Reference, Value, Footprint (always included)
               - Custom fields: Manufacturer, MPN, Description, etc.
            3. Group options: Group identical components
            4. Sort options: By reference or value

            BOM Fields:
            Standard columns include:
            - Reference: R1, R2, C1, etc.
            - Value: 10k, 100nF, STM32F407
            - Footprint: Package type
            - Quantity: Count of identical parts

            Tips:
            - Add manufacturer and part number fields in the schematic for a complete BOM
            - Use the Enhanced BOM dialog for customized output
            - Group identical components to reduce line items
            - BOM is generated from schematic data, not the PCB
            """,
            RelatedArticles = ["sch-symbol-properties", "export-pnp", "howto-manufacturing"]
        });

        // This STEP article and adv-3d-viewer list each other. Its body repeats the Alt+3 shortcut
        // stated in the 3D viewer article, so a change to that shortcut must be edited in both
        // bodies.
        db.Articles.Add(new HelpArticle
        {
            Id = "export-step",
            Title = "Exporting STEP 3D",
            Category = HelpCategory.Export,
            Tags = ["STEP", "3D", "assembly", "mechanical", "CAD", "MCAD"],
            Body = """
            STEP export creates a 3D model of the assembled PCB for mechanical CAD integration.

            Exporting STEP:
            1. Go to File > Export > STEP (.step)
            2. Configure options:
               - Include board body
               - Include component 3D models
               - Origin: Board origin or auxiliary axis origin
            3. Click Export

            3D Model Requirements:
            Each footprint can have one or more 3D models assigned:
            - Supported formats: .step, .stp, .wrl
            - Models are positioned relative to the footprint anchor
            - Assign models in the footprint properties

            Tips:
            - STEP files can be imported into SolidWorks, Fusion 360, FreeCAD, etc.
            - Verify 3D model assignments in the 3D Viewer (Alt+3) before exporting
            - Missing models appear as empty boxes in the 3D view
            - Use the model offset and rotation fields for fine-tuning model placement
            """,
            RelatedArticles = ["adv-3d-viewer", "pcb-editing-properties", "ref-file-formats"]
        });

        // The pick-and-place article comes last in the method, so it is added after the other five
        // export entries. It shares the CSV tag with the BOM article and the assembly tag with the
        // STEP article, so each of those words appears in the Tags of more than one export entry.
        db.Articles.Add(new HelpArticle
        {
            Id = "export-pnp",
            Title = "Exporting Pick and Place",
            Category = HelpCategory.Export,
            Tags = ["pick and place", "PnP", "placement", "assembly", "SMT", "CSV"],
            Body = """
            Pick and place files provide component positions for automated PCB assembly.

            Exporting Pick and Place:
            1. Go to File > Export > Pick and Place (.csv)
            2. Choose a save location
            3. The file is generated with one row per component

            File Contents:
            Each row includes:
            - Reference designator (R1, U1, etc.)
            - Value
            - Package/Footprint
            - X position (mm)
            - Y position (mm)
            - Rotation angle (degrees)
            - Side (Top/Bottom)

            Coordinate Origin:
            Positions are relative to the board origin:
            - Default: Lower-left corner of the board
            - Auxiliary axis origin: Set in Board Setup for custom origin

            Tips:
            - Assembly houses may require specific column ordering — check their template
            - Verify positions against the assembly drawing
            - Separate top and bottom files may be needed
            - Component rotation conventions may differ between manufacturers
            """,
            RelatedArticles = ["export-gerber", "export-bom", "howto-manufacturing"]
        });
    }
}
