/*
 * Adds eight schematic help articles to the database passed in, each built with an object
 * initializer and passed to db.Articles.Add in the order written. The method is static and acts
 * only on its db argument, so it keeps no state of its own. Each article has an Id, a title, a
 * category, tags, a multi-line raw-string body and a list of related article Ids. Those Ids link
 * the articles together: sch-erc, for example, appears in the related lists of four of the others.
 * Seven articles are filed under HelpCategory.SchematicEditor, and the ERC article is filed under
 * HelpCategory.ERC.
 */
using System;
using System.Linq;

namespace TorlaVo.Core.Help;

public partial class HelpDatabase
{
    // ..................................................................
    // Schematic editor articles (8)
    // ..................................................................

    private static void AddSchematicEditorArticles(HelpDatabase db)
    {
        // The symbol-placing article. Four other articles here name its Id in their
        // RelatedArticles: wires, annotating, ERC and symbol properties. Renaming the string means
        // changing each of those lists too. The Body is a raw string literal, so the indentation
        // of the closing triple quote is removed from every line and the text starts at column
        // zero. A content line indented less than that closing delimiter would not compile.
        db.Articles.Add(new HelpArticle
        {
            Id = "sch-placing-symbols",
            Title = "Placing Symbols",
            Category = HelpCategory.SchematicEditor,
            Tags = ["symbol", "place", "A key", "power", "library", "component"],
            Body = """
                Symbols represent electronic components on the schematic.

                Placing a Symbol:
                1. Press A or select Place > Symbol
                2. The symbol chooser opens — search by name, description, or keyword
                3. Select a symbol and click OK
                4. Move the cursor to position the symbol
                5. Click to place; press R to rotate, X/Y to mirror
                6. Press Esc when done

                Placing Power Symbols:
                1. Press P or select Place > Power Port
                2. Search for common power symbols: VCC, GND, +3V3, +5V, etc.
                3. Place on the schematic — power symbols automatically create global nets

                Symbol Properties:
                After placing, double-click to edit:
                - Reference: Component designator (R1, C1, U1)
                - Value: Component value (10k, 100nF, STM32F407)
                - Footprint: Assigned PCB footprint
                - Datasheet: URL or path to the component datasheet

                Tips:
                - Use the search filter in the chooser for fast lookup
                - Press R before placing to rotate the symbol
                - Power symbols create global nets visible across all sheets
                - Multiple units of multi-unit symbols are placed one at a time
                """,
            RelatedArticles = ["sch-drawing-wires", "sch-symbol-properties", "sch-annotating"]
        });

        // The wires and buses article. Its tags hold the shortcuts as plain text ("W key", "B
        // key"), matching the keys the body describes. Its Id is named by the placing,
        // hierarchical-sheets, ERC and labels articles. The blank lines inside the raw string stay
        // in the body as empty lines, and they separate the headed sections such as "Drawing
        // Buses:" and "Junctions:".
        db.Articles.Add(new HelpArticle
        {
            Id = "sch-drawing-wires",
            Title = "Drawing Wires and Buses",
            Category = HelpCategory.SchematicEditor,
            Tags = ["wire", "bus", "W key", "B key", "junction", "label", "connection"],
            Body = """
                Wires create electrical connections between symbol pins on the schematic.

                Drawing Wires:
                1. Press W or select Place > Wire
                2. Click to start the wire at a pin or existing wire
                3. Move the cursor and click to place segments
                4. Press / to switch the bend direction
                5. Press Esc or double-click to finish

                Drawing Buses:
                1. Press B or select Place > Bus
                2. Draw the bus like a wire
                3. Use bus entries (Z key) to connect individual wires to the bus
                4. Name the bus with a label (e.g., D[0..7])

                Junctions:
                When wires cross, they are NOT connected unless a junction dot is present.
                - Junctions are added automatically at T-intersections
                - Press J to manually place a junction where wires cross

                Wire Tips:
                - Wires snap to pin endpoints automatically
                - Backspace undoes the last segment while drawing
                - End key finishes the current wire
                - Wires must connect to pins or other wires — dangling wires cause ERC warnings
                """,
            RelatedArticles = ["sch-placing-symbols", "sch-labels", "sch-erc"]
        });

        // The hierarchical-sheets article. Its Id appears in only one related list here, the
        // labels article's. In turn, it is the only article here whose RelatedArticles names
        // sch-setup. Changing either Id therefore breaks a link that has no other path in this
        // group. The tags mix single words with the "S key" shortcut and the hyphenated
        // "sub-sheet" and "multi-page".
        db.Articles.Add(new HelpArticle
        {
            Id = "sch-hierarchical-sheets",
            Title = "Hierarchical Sheets",
            Category = HelpCategory.SchematicEditor,
            Tags = ["hierarchy", "sheet", "S key", "sheet pin", "sub-sheet", "multi-page"],
            Body = """
                Hierarchical sheets organize complex designs into manageable pages.

                Creating a Sheet:
                1. Press S or select Place > Hierarchical Sheet
                2. Draw the sheet rectangle on the schematic
                3. Enter the sheet name and filename
                4. The sheet appears as a labeled rectangle

                Adding Sheet Pins:
                Sheet pins define the interface between parent and child sheets:
                1. Double-click the sheet to open the child schematic
                2. Place hierarchical labels (H key) inside the child sheet
                3. Return to the parent — corresponding sheet pins appear on the sheet symbol
                4. Connect wires to the sheet pins

                Navigation:
                - Double-click a sheet to enter it
                - Use the hierarchy navigator panel to jump between sheets
                - Breadcrumb trail shows your current position in the hierarchy

                Tips:
                - Each sheet has its own .kicad_sch file
                - Hierarchical labels and sheet pins must have matching names
                - You can reuse the same sheet file multiple times for repeated circuits
                - Global labels connect across all sheets without sheet pins
                """,
            RelatedArticles = ["sch-labels", "sch-drawing-wires", "sch-setup"]
        });

        // The annotation article. Under step 2, the option lines begin three spaces deeper than
        // the closing delimiter. After the common indentation is stripped they keep those three
        // leading spaces, so "   - Scope:", "   - Sort order:" and "   - Starting number:" render
        // as sub-items of step 2 rather than at the left margin. The placing, symbol-properties
        // and setup articles link to this Id.
        db.Articles.Add(new HelpArticle
        {
            Id = "sch-annotating",
            Title = "Annotating Schematics",
            Category = HelpCategory.SchematicEditor,
            Tags = ["annotate", "reference", "designator", "R1", "C1", "numbering"],
            Body = """
                Annotation assigns unique reference designators (R1, R2, C1, U1, etc.) to all symbols.

                Running Annotation:
                1. Go to Tools > Annotate Schematic
                2. Choose annotation options:
                   - Scope: Current sheet only or entire hierarchy
                   - Sort order: By position (left-to-right, top-to-bottom) or by sheet
                   - Starting number: First number to assign (usually 1)
                3. Click Annotate

                Annotation Strategies:
                - Incremental: Only annotate unannotated symbols (preserves existing designators)
                - Reset All: Clear all designators and re-annotate from scratch
                - Reset by Sheet: Re-annotate each sheet starting from a sheet-based offset

                Manual Annotation:
                Double-click a symbol to edit its reference designator directly. Ensure uniqueness — duplicate designators cause ERC errors.

                Tips:
                - Annotate before generating a netlist or running ERC
                - Position-based sorting produces logical left-to-right numbering
                - For multi-sheet designs, annotate the entire hierarchy at once
                - Annotation is required before creating a PCB from the schematic
                """,
            RelatedArticles = ["sch-erc", "sch-symbol-properties", "sch-placing-symbols"]
        });

        // The ERC article. It is the only one of the eight whose Category is HelpCategory.ERC
        // rather than SchematicEditor, so grouping by category separates it from the rest of this
        // method's articles. Its Id is the most-linked in the group, named by the wires,
        // annotating, labels and setup articles. Its own related list reaches outside this group
        // to "ref-erc-rules". Its tag "ERC" is also a tag of the setup article.
        db.Articles.Add(new HelpArticle
        {
            Id = "sch-erc",
            Title = "Electrical Rules Check (ERC)",
            Category = HelpCategory.ERC,
            Tags = ["ERC", "electrical", "rules", "check", "pin", "compatibility", "error"],
            Body = """
                ERC verifies the electrical correctness of your schematic.

                Running ERC:
                1. Go to Inspect > Electrical Rules Check
                2. ERC checks all enabled rules
                3. Results appear in the ERC panel
                4. Click a violation to navigate to its location

                Built-in Rules (17 total):
                - Pin compatibility: Checks that connected pins are compatible (e.g., output driving output)
                - Unconnected pins: Pins without wires or no-connect flags
                - Power pin connections: Power pins must be driven
                - Duplicate references: Same reference designator used twice
                - Missing units: Multi-unit symbols with missing sub-units
                - Label connectivity: Labels that don't connect to anything
                - And more

                Managing ERC Results:
                - Click violations to navigate to the issue
                - Right-click to exclude specific violations
                - Place no-connect flags (Q key) on intentionally unused pins

                Pin Types and Compatibility:
                ERC checks that connected pins have compatible electrical types:
                - Input, Output, Bidirectional, Tri-state
                - Passive, Power input, Power output
                - Open collector, Open emitter, Unspecified

                Tips:
                - Run ERC before creating the PCB netlist
                - Address all errors; warnings may be acceptable
                - No-connect flags suppress unconnected pin warnings
                """,
            RelatedArticles = ["sch-placing-symbols", "sch-drawing-wires", "ref-erc-rules"]
        });

        // The symbol-properties article. The placing and annotating articles link to it, and its
        // own RelatedArticles points outside this group to "export-bom". Two lines near the end
        // (Visibility and Custom Fields) are long single lines, not wrapped ones. A raw string
        // keeps each line exactly as written, so wrapping them in source would add line breaks to
        // the displayed body.
        db.Articles.Add(new HelpArticle
        {
            Id = "sch-symbol-properties",
            Title = "Symbol Properties",
            Category = HelpCategory.SchematicEditor,
            Tags = ["properties", "fields", "footprint", "assignment", "value", "reference"],
            Body = """
                Each symbol on the schematic has editable properties that control its appearance and PCB association.

                Editing Properties:
                1. Double-click a symbol to open its properties dialog
                2. Or select and view the Properties panel on the right

                Standard Fields:
                - Reference: Unique designator (R1, C1, U1) — assigned by annotation
                - Value: Component value or part number (10k, STM32F407)
                - Footprint: PCB footprint assignment (e.g., Resistor_SMD:R_0402)
                - Datasheet: URL or path to the datasheet

                Custom Fields:
                Add additional fields for:
                - Manufacturer and part number
                - Supplier and order code
                - Description or notes
                - Custom BOM fields

                Footprint Assignment:
                1. Click the footprint field
                2. Browse or search for the appropriate footprint
                3. The footprint must match the symbol's pin count

                Visibility:
                Each field can be shown or hidden on the schematic. Reference and Value are typically visible; Footprint and Datasheet are typically hidden.

                Tips:
                - Consistent field naming helps with BOM generation
                - Use the Bulk Edit tool to modify fields across multiple symbols
                - Footprint assignment is required before PCB layout
                """,
            RelatedArticles = ["sch-placing-symbols", "sch-annotating", "export-bom"]
        });

        // The labels article. Its tags combine a modifier shortcut, "Ctrl+L", with single-key ones
        // such as "H key", all stored as literal strings. The wires and hierarchical-sheets
        // articles link here. The capitalised words "NOT" and "ALL" in the body are part of the
        // literal text and are shown as written, since the raw string applies no formatting.
        db.Articles.Add(new HelpArticle
        {
            Id = "sch-labels",
            Title = "Global and Hierarchical Labels",
            Category = HelpCategory.SchematicEditor,
            Tags = ["label", "global", "hierarchical", "Ctrl+L", "H key", "net", "scope"],
            Body = """
                Labels name nets and define their scope across the schematic hierarchy.

                Local Labels (L key):
                - Connect nets within the same sheet
                - All wires with the same label name on one sheet are connected
                - Do NOT connect across hierarchical sheets

                Global Labels (Ctrl+L):
                - Connect nets across ALL sheets in the hierarchy
                - Same name = same net, regardless of sheet
                - Use for signals that appear on multiple sheets (e.g., CLK, RESET)

                Hierarchical Labels (H key):
                - Define the interface of a hierarchical sheet
                - Must match sheet pin names on the parent sheet
                - Used to pass signals through the hierarchy

                Label Shapes:
                Labels can have directional shapes indicating signal type:
                - Input, Output, Bidirectional, Tri-state, Passive
                - These shapes are informational and affect ERC checking

                Tips:
                - Use global labels sparingly — prefer hierarchical structure for clarity
                - Power symbols (VCC, GND) act as global labels automatically
                - Net names are case-sensitive
                - Labels on the same sheet with the same name create the same net
                """,
            RelatedArticles = ["sch-drawing-wires", "sch-hierarchical-sheets", "sch-erc"]
        });

        // The setup article, the last one added. After this call the method returns, and
        // db.Articles has received all eight articles from this group on top of whatever it held
        // before. Its RelatedArticles reaches outside the schematic group to "pcb-board-setup",
        // and its tags include the multi-word entries "design rules" and "schematic settings",
        // each kept as one string.
        db.Articles.Add(new HelpArticle
        {
            Id = "sch-setup",
            Title = "Schematic Setup",
            Category = HelpCategory.SchematicEditor,
            Tags = ["setup", "design rules", "ERC", "configuration", "schematic settings"],
            Body = """
                Schematic Setup configures design rules and display preferences.

                Accessing Schematic Setup:
                - File > Schematic Setup
                - Or from the Inspect menu

                ERC Configuration:
                - Enable/disable individual ERC rules
                - Set severity levels (Error, Warning, Ignore)
                - Configure pin compatibility matrix
                - Set power pin requirements

                Field Name Templates:
                Define default custom fields that appear when editing symbol properties. Useful for standardizing BOM fields across the design.

                Net Classes:
                While net classes primarily affect PCB layout, they can be defined at the schematic level for early planning:
                - Define net class names and assign nets
                - Net class assignments carry over to the PCB

                Page Settings:
                - Title block information (title, revision, date, company)
                - Page size (A4, A3, Letter, etc.)
                - Drawing sheet template

                Tips:
                - Configure ERC settings before running the first check
                - Consistent field templates improve BOM quality
                - Title block information appears on printed schematics
                """,
            RelatedArticles = ["sch-erc", "sch-annotating", "pcb-board-setup"]
        });
    }
}
