/*
 * Supplies one group of built-in help content: a static helper on the partial HelpDatabase builds
 * nine HelpArticle objects with object initializers and adds each one to the Articles collection
 * of the database passed in. Each article carries an Id string, a title, a HelpCategory, an array
 * of tags, a verbatim multi-line body and an array of related article Id strings. Most entries use
 * HelpCategory.Reference, but the Git, dimensions and cross-probing articles are filed under Git,
 * PcbEditor and SchematicEditor. The method reads no other state and makes no checks, so its
 * caller decides when, and how many times, these articles are added.
 */
using System;
using System.Linq;

namespace TorlaVo.Core.Help;

public partial class HelpDatabase
{
    /// <summary>
    /// Because the method is static, it works on the db parameter instead of this; it only appends
    /// to db.Articles and returns nothing. A null db throws NullReferenceException at the first
    /// Add. Calling it twice on the same database adds every article a second time with the same Id
    /// values, because nothing here looks for entries that already exist.
    /// </summary>
    private static void AddReferenceArticles(HelpDatabase db)
    {
        // The body is a verbatim string, so its line breaks and dash bullets are stored exactly as
        // typed, and any double quote added to it must be written twice. Two entries share the
        // .brd extension, one for legacy KiCad boards and one for Eagle XML boards, so the text
        // tells them apart by the name in parentheses rather than by extension. None of the Id
        // strings in RelatedArticles belongs to an article added in this method.
        db.Articles.Add(new HelpArticle
        {
            Id = "ref-file-formats",
            Title = "Supported File Formats",
            Category = HelpCategory.Reference,
            Tags = ["file", "format", "extension", "import", "export", "supported"],
            Body = @"TorlaVo supports reading and writing the following file formats:

Native KiCad Formats (Read/Write):
- .kicad_pcb — PCB board layout (S-expression)
- .kicad_sch — Schematic sheet (S-expression)
- .kicad_pro — Project file (JSON)
- .kicad_sym — Symbol library (S-expression)
- .kicad_mod — Footprint library (S-expression)
- .kicad_dru — Custom DRC rules (S-expression)

Import Formats (Read Only):
- .brd (KiCad Legacy) — Older KiCad board format
- .ses (Specctra Session) — Specctra auto-router results
- .brd (Eagle XML) — Autodesk Eagle board
- .PcbDoc (Altium) — Altium Designer PCB (Compound File Binary)
- .SchDoc (Altium) — Altium Designer Schematic
- .xml (IPC-2581) — Industry standard interchange format
- .cad (GenCAD) — Generic CAD interchange
- .asc (PADS) — Mentor PADS layout
- OrCAD/Allegro text export
- Mentor Graphics formats

Export Formats (Write):
- Gerber (RS-274X, X2) — Fabrication artwork
- Excellon — Drill files
- PDF — Documentation
- SVG — Scalable vector graphics
- CSV — BOM, pick and place
- STEP (.step, .stp) — 3D assembly model
- IPC-D-356 — Netlist test format
- IPC-2581 — Fabrication interchange
- ODB++ — Fabrication data package
- Netlist — Schematic netlist

3D Model Formats:
- STEP (.step, .stp) — Standard for MCAD exchange
- VRML (.wrl) — 3D visualization
- STL (.stl) — Mesh for 3D printing
- OBJ (.obj) — Wavefront mesh",
            RelatedArticles = ["getting-started-open-project", "import-altium-eagle", "export-gerber"]
        });

        // The rule count in the body's first sentence is typed text, not computed from the list.
        // It matches the 33 numbered entries, so adding or removing a rule means renumbering the
        // list and editing that figure by hand. Numbering runs on across the category headings:
        // Copper ends at 8 and Connectivity starts at 9.
        db.Articles.Add(new HelpArticle
        {
            Id = "ref-drc-rules",
            Title = "DRC Rules Reference",
            Category = HelpCategory.Reference,
            Tags = ["DRC", "rules", "reference", "complete", "list", "all"],
            Body = @"Complete reference of all 33 built-in DRC rules.

Copper Rules:
1. Clearance: Minimum spacing between copper items
2. Track Width: Track width below minimum
3. Via Diameter: Via size below minimum
4. Via Drill: Via drill below minimum
5. Annular Ring: Via annular ring too small
6. Short Circuit: Direct copper connection between different nets
7. Min Hole Size: Drill hole below minimum
8. Hole-to-Hole: Holes too close together

Connectivity:
9. Unconnected Items: Missing electrical connections
10. Zone Connection: Pads not properly connected to zones

Placement:
11. Courtyard Overlap: Component courtyards intersecting
12. Courtyard Missing: Footprint without courtyard

Silkscreen:
13. Silk-to-Pad Clearance: Silkscreen overlapping pads
14. Silk-to-Silk Clearance: Overlapping silkscreen text
15. Text Height: Text too small to read
16. Text Thickness: Text stroke too thin

Board Edge:
17. Edge Clearance: Copper too close to board edge
18. Board Outline: Incomplete or open board outline

Manufacturing:
19. Pad Size: Pad below minimum size
20. PTH Annular Ring: Plated hole annular ring
21. NPTH Clearance: Non-plated hole clearance
22. Copper Sliver: Very thin copper that may cause etching issues
23. Starved Thermal: Insufficient thermal relief connections
24. Pad-to-Pad Clearance: Pads from different nets too close

Impedance:
25. Impedance Mismatch: Track width inconsistent with impedance target

Mechanical:
26. Board Size: Board exceeds maximum dimensions
27. Drill Aspect Ratio: Hole depth vs diameter
28. Micro Via: Micro via violations

DFM:
29. Acid Trap: Acute angles that trap etchant
30. Solder Mask Bridge: Mask opening between pads
31. Missing Solder Mask: Exposed copper without mask

Assembly:
32. Component Spacing: Components too close for assembly
33. Tombstone Risk: Unbalanced pads that may cause tombstoning",
            RelatedArticles = ["pcb-drc", "adv-custom-drc", "howto-drc-fix"]
        });

        // This follows the same pattern as the DRC article. The stated 17 matches items 1 to 17
        // spread over five headings, and the figure and the list must be kept in step when either
        // is edited. The pin compatibility matrix and the tips after the list are unnumbered and
        // do not count toward the total.
        db.Articles.Add(new HelpArticle
        {
            Id = "ref-erc-rules",
            Title = "ERC Rules Reference",
            Category = HelpCategory.Reference,
            Tags = ["ERC", "rules", "reference", "complete", "list", "pin", "electrical"],
            Body = @"Complete reference of all 17 built-in ERC rules.

Pin Compatibility:
1. Output-to-Output: Two outputs driving the same net
2. Bidirectional Conflict: Incompatible bidirectional connections
3. Power Pin Not Driven: Power input pin without a driver
4. Passive Pin Connection: Unusual passive pin configurations

Connectivity:
5. Unconnected Pin: Pin without a wire or no-connect flag
6. Wire Not Connected: Wire end not connected to anything
7. Label Not Connected: Label not connected to a wire
8. Hierarchical Label Mismatch: Sheet pin without matching label

Annotation:
9. Duplicate Reference: Same designator used by multiple symbols
10. Missing Reference: Symbol without a reference designator
11. Missing Value: Symbol without a value field
12. Missing Unit: Multi-unit symbol with unplaced units

Power:
13. Power Flag Missing: Power net without PWR_FLAG symbol
14. Different Net Names: Multiple labels on the same net

Schematic Structure:
15. Bus Entry Connection: Bus entry not connected properly
16. Global Label Unconnected: Global label not connected to a wire
17. Sheet Pin Not Connected: Sheet pin without internal connection

Pin Type Compatibility Matrix:
- Input: Can connect to Output, Bidirectional, Tri-state, Passive, Power Output
- Output: Cannot connect to another Output (conflict)
- Bidirectional: Can connect to most types
- Passive: Can connect to anything
- Power Input: Must be driven by Power Output or Output
- Power Output: Drives Power Input pins

Tips:
- Address all errors before PCB layout
- Warnings indicate potential issues worth reviewing
- Use no-connect flags for intentionally unused pins",
            RelatedArticles = ["sch-erc", "sch-placing-symbols", "sch-drawing-wires"]
        });

        // The unit figures are consistent with a 1 nm PCB unit. One mil is 25.4 µm, which gives
        // 25,400 IU, and an inch is 1,000 mils, which gives 25,400,000 IU. The schematic unit is
        // 100 nm, so 1 mm is 10,000 IU and the 1.27 mm default grid is 12,700 IU. The '~8 mils'
        // clearance line rounds 200,000 / 25,400 ≈ 7.87. Changing any one of these figures means
        // rechecking the others derived from it.
        db.Articles.Add(new HelpArticle
        {
            Id = "ref-units",
            Title = "Internal Units and Coordinates",
            Category = HelpCategory.Reference,
            Tags = ["units", "coordinates", "nanometer", "millimeter", "mil", "inch", "conversion"],
            Body = @"TorlaVo uses integer coordinates for precision, matching KiCad's internal unit system.

PCB Internal Units:
- 1 IU (internal unit) = 1 nanometer
- 1 mm = 1,000,000 IU
- 1 mil (thou) = 25,400 IU
- 1 inch = 25,400,000 IU

Schematic Internal Units:
- 1 IU = 100 nanometers
- 1 mm = 10,000 IU
- Default grid: 1.27 mm (50 mils)

Display Units:
The status bar and property editors show coordinates in your chosen display unit:
- Millimeters (default): 1.0 mm
- Mils (thousandths of an inch): 39.37 mils = 1 mm
- Inches: 0.03937 in = 1 mm

Common Conversions:
- 0.1 mm = 100 um = 3.937 mils
- 1 mil = 25.4 um = 0.0254 mm
- 0.2 mm clearance = 200,000 nm = ~8 mils
- 0.254 mm = 10 mils (common grid)
- 2.54 mm = 100 mils (standard DIP pitch)

Grid:
- PCB default grid: 0.5 mm or 1.0 mm
- Fine grid: 0.1 mm or 0.05 mm
- Press G to toggle grid snapping
- Custom grid values in Board Setup

Coordinate Origin:
- Default origin: Lower-left corner of the page
- Auxiliary axis origin: User-defined reference point
- Set in Board Setup for export reference",
            RelatedArticles = ["pcb-board-setup", "pcb-editing-properties", "getting-started-interface"]
        });

        // Menu contents are plain text and are not generated from any menu definition, so a
        // renamed or added command has to be edited here by hand. The Import line repeats the
        // import formats listed in ref-file-formats, and the Export line overlaps that article's
        // export list, so the two articles need to be updated together.
        db.Articles.Add(new HelpArticle
        {
            Id = "ref-menus",
            Title = "Menu and Toolbar Reference",
            Category = HelpCategory.Reference,
            Tags = ["menu", "toolbar", "reference", "complete", "commands"],
            Body = @"Complete reference of all menus and their items.

File Menu:
- New Project/Board/Schematic, Open, Recent Files, Recent Projects
- Import (Legacy, Specctra, Eagle, Altium, IPC-2581, GenCAD, PADS, OrCAD, Mentor)
- Save, Save As, Backup & Restore
- Page Settings, Board Setup, Schematic Setup
- Plot, Print, Export (PDF, SVG, Gerber, Drill, STEP, BOM, PnP, IPC-2581, ODB++)
- Exit

Project Menu:
- Add Layout/Schematic, Publish, Project Settings, Design Variants

Edit Menu:
- Undo, Redo, Cut, Copy, Paste, Delete, Select All
- Find (Ctrl+F), Auto-Fill Zones, Set Teardrops
- Align (Left/Right/Top/Bottom/Center H/Center V)
- Distribute (Horizontal/Vertical)

View Menu:
- Split View, Project Panel, Tool Panel (Dock/Float/Hide)
- Zoom In/Out/Fit, Dark Theme, 3D Viewer

Place Menu (Board):
- Footprint, Track, Via, Zone, Line, Arc, Rectangle, Circle, Text, Dimension, Image

Place Menu (Schematic):
- Symbol, Power Port, Wire, Bus, Bus Entry, No-Connect, Junction
- Label, Global Label, Hierarchical Label, Sheet, Net Tie, Text, Image

Route Menu:
- Route Track, Route Diff Pair, Tune Length, Tune Skew, Meander
- Complete Ratsnest, Routing Assist

Inspect Menu:
- DRC, ERC, Net Inspector, Board Statistics, Cross-Probe

Tools Menu:
- AI Chat, AI Settings, Annotate, Update PCB, Scripting Console
- Configure Paths

Git Menu:
- Init, Commit, Push, Pull, Branch, Stash, History

Plugins Menu:
- Loaded plugins appear here",
            RelatedArticles = ["getting-started-interface", "getting-started-shortcuts"]
        });

        // This article is filed under HelpCategory.Git even though its Id uses the ref- prefix, so
        // the prefix does not decide how the article is grouped. Its RelatedArticles entries,
        // adv-ai-assistant and getting-started-welcome, are not added in this method.
        db.Articles.Add(new HelpArticle
        {
            Id = "ref-git-integration",
            Title = "Git Version Control Integration",
            Category = HelpCategory.Git,
            Tags = ["git", "version control", "commit", "branch", "push", "pull", "history"],
            Body = @"TorlaVo includes built-in Git support for version controlling your designs.

Getting Started with Git:
1. Go to Git > Init to create a new repository in your project directory
2. Or use Git > Clone to clone an existing remote repository

Daily Workflow:
- Git > Commit: Save a snapshot of your current changes with a message
- Git > Push: Upload commits to the remote repository
- Git > Pull: Download changes from the remote repository
- Git > Sync: Pull then push in one step

Branching:
- Git > Branch: Create or switch branches
- Branches let you experiment without affecting the main design
- The AI assistant uses automatic safety branches for its changes

Stashing:
- Git > Stash: Temporarily shelve uncommitted changes
- Git > Stash Pop: Restore previously stashed changes

History:
- Git > History: View the commit log for the project
- See who changed what and when

Tips:
- Commit frequently with descriptive messages
- Use branches for major design changes
- KiCad files are text-based, so Git can track changes effectively
- The AI safety branching ensures AI modifications can be reviewed before merging",
            RelatedArticles = ["adv-ai-assistant", "getting-started-welcome"]
        });

        // This article is back under HelpCategory.Reference. Its RelatedArticles includes
        // ref-menus, the menu article added earlier in this same method. It also lists
        // adv-ai-assistant, which the Git article links to as well.
        db.Articles.Add(new HelpArticle
        {
            Id = "ref-scripting",
            Title = "Scripting Console",
            Category = HelpCategory.Reference,
            Tags = ["scripting", "console", "automation", "tools", "batch"],
            Body = @"TorlaVo provides a scripting console for automating repetitive tasks.

Opening the Console:
Go to Tools > Scripting Console to open the interactive scripting environment.

Capabilities:
- Access board and schematic models programmatically
- Automate component placement and routing operations
- Run batch operations across multiple items
- Generate reports and extract design data
- Execute custom DRC checks

Common Use Cases:
- Bulk-rename component references
- Move components to specific coordinates
- Generate netlists or custom reports
- Validate design against project-specific rules
- Automate export workflows

Tips:
- Scripts have access to the same model objects as the editor
- Changes made through scripts support undo/redo
- Test scripts on a copy of your design first
- Combine scripting with the AI assistant for complex operations",
            RelatedArticles = ["adv-ai-assistant", "ref-menus"]
        });

        // This article has a pcb- Id and HelpCategory.PcbEditor, even though the reference method
        // adds it. An article's grouping comes only from the Category value set here. The body's
        // Place > Dimension path also appears in the board Place menu listed in ref-menus, so both
        // texts should change together.
        db.Articles.Add(new HelpArticle
        {
            Id = "pcb-dimensions",
            Title = "Adding Dimensions and Annotations",
            Category = HelpCategory.PcbEditor,
            Tags = ["dimension", "measurement", "annotation", "leader", "board", "drawing"],
            Body = @"Dimensions annotate your board with measurement callouts for documentation.

Types of Dimensions:
- Linear: Measures distance between two points
- Leader: Points to a feature with a text callout
- Center: Marks the center of a circle or arc
- Ordinate: Shows X or Y coordinate from a datum

Placing Dimensions:
1. Select Place > Dimension from the menu
2. Click to set the first reference point
3. Click to set the second reference point
4. Move the cursor to position the dimension text
5. Click to place

Dimension Properties:
- Units: mm, mils, or inches
- Precision: Number of decimal places
- Text height and thickness
- Arrow style and size
- Layer: Usually placed on Dwgs.User or Cmts.User

Measuring Without Dimensions:
Press E to use the Measure tool for quick measurements that are not saved on the board.

Tips:
- Place dimensions on documentation layers, not copper layers
- Use consistent units throughout your documentation
- Dimensions update automatically if you move referenced items
- Include key dimensions for board outline, mounting holes, and connectors",
            RelatedArticles = ["pcb-editing-properties", "pcb-board-setup", "howto-manufacturing"]
        });

        // This is the last article added, and it is filed under HelpCategory.SchematicEditor. The
        // body's Inspect > Cross-Probe path matches the Cross-Probe item listed under Inspect in
        // ref-menus. The body also says components are matched between editors by reference
        // designator, so keep this text in line with ref-menus and with that matching rule if
        // either changes.
        db.Articles.Add(new HelpArticle
        {
            Id = "sch-cross-probing",
            Title = "Cross-Probing Between Schematic and Board",
            Category = HelpCategory.SchematicEditor,
            Tags = ["cross-probe", "navigate", "schematic", "board", "sync", "selection"],
            Body = @"Cross-probing lets you select a component in one editor and automatically navigate to it in the other.

Using Cross-Probing:
1. Open both a schematic and its associated board
2. Select a symbol in the schematic
3. Go to Inspect > Cross-Probe or press the Cross-Probe toolbar button
4. The board editor navigates to the corresponding footprint and highlights it

Reverse Cross-Probing:
- Select a footprint in the board editor
- Cross-probe to find the corresponding symbol in the schematic

Auto Cross-Probe:
Enable Inspect > Toggle Auto Cross-Probe to automatically navigate whenever you select a component. This is useful during placement when you want to see where a component sits in the schematic while arranging the board.

Tips:
- Cross-probing works with both boards and schematics open
- Components are matched by reference designator
- Annotate your schematic before cross-probing
- Auto cross-probe can be toggled off for focused editing",
            RelatedArticles = ["sch-annotating", "pcb-placing-footprints", "getting-started-interface"]
        });

    }
}
