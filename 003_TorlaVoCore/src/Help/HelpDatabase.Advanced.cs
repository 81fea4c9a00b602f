/*
 * Fills the help database with five advanced-topic articles: custom design-rule files, net
 * classes, length tuning, the 3D viewer and the AI assistant. AddAdvancedArticles receives an
 * existing HelpDatabase and appends each article to its Articles collection in the order written.
 * Each article pairs a string Id with a category, search tags, a multi-line body and a list of
 * related Ids. Related Ids link articles only by matching text, so renaming an Id here means
 * updating every RelatedArticles list that names it, in this file and in the export file.
 */
namespace TorlaVo.Core.Help;

public partial class HelpDatabase
{
    /// <summary>
    /// The method is static and takes the database as a parameter, so it works on whatever instance
    /// the caller passes and keeps no state of its own. Nothing in it clears Articles or checks
    /// whether an Id is already present before each Add, so the caller decides how often it runs
    /// against a given instance.
    /// </summary>
    private static void AddAdvancedArticles(HelpDatabase db)
    {
        // Body is a raw string literal. The whitespace in front of the closing triple quote is
        // removed from every line, so the text starts at the left margin while nested list items
        // keep their extra indent. The line breaks right after the opening quotes and right before
        // the closing ones are not part of the value. Every body line must be indented at least as
        // far as the closing quotes, or the file will not compile. RelatedArticles here points to
        // adv-net-classes, which is the next article added.
        db.Articles.Add(new HelpArticle
        {
            Id = "adv-custom-drc",
            Title = "Custom DRC Rules (.kicad_dru)",
            Category = HelpCategory.DRC,
            Tags = ["DRC", "custom rules", "kicad_dru", "expression", "constraint"],
            Body = """
            Custom DRC rules extend the built-in design rule checks with project-specific constraints.

            Creating a Rules File:
            1. Create a .kicad_dru file in your project directory
            2. Add rules using the KiCad constraint expression language

            Rule Syntax:
            (rule "Rule Name"
              (constraint clearance (min 0.2mm))
              (condition "A.NetClass == 'Power'"))

            Common Constraints:
            - clearance: Minimum spacing between items
            - track_width: Track width limits
            - via_diameter: Via size limits
            - hole_size: Drill hole limits
            - annular_width: Via annular ring
            - silk_clearance: Silkscreen to pad clearance

            Condition Expressions:
            - A.NetClass == 'ClassName': Match by net class
            - A.Net == '/SIGNAL': Match specific net
            - A.Type == 'Pad': Match item type
            - A.Layer == 'F.Cu': Match layer
            - A.inArea('zone_name'): Match items in a zone

            Examples:
            - High-voltage clearance: 0.5mm for nets matching 'HV*'
            - Fine-pitch BGA: Reduced clearance within a specific area
            - Controlled impedance: Specific widths for differential pairs

            Tips:
            - Rules are evaluated in order; later rules override earlier ones
            - Use descriptive rule names for clear DRC messages
            - Test rules incrementally — add one at a time
            """,
            RelatedArticles = ["pcb-drc", "adv-net-classes", "ref-drc-rules"]
        });

        // The custom-rule article and the length-tuning article both name this Id in their
        // RelatedArticles, so changing it breaks both links unless those lists change too. It is
        // filed under the PCB editor category rather than DRC, so a category filter separates it
        // from the rule article above even though the two cross-link.
        db.Articles.Add(new HelpArticle
        {
            Id = "adv-net-classes",
            Title = "Net Classes and Design Rules",
            Category = HelpCategory.PcbEditor,
            Tags = ["net class", "design rules", "pattern", "matching", "impedance", "power"],
            Body = """
            Net classes group nets with similar requirements (e.g., power, signal, high-speed).

            Creating Net Classes:
            1. Open Board Setup > Design Rules > Net Classes
            2. Click Add to create a new class
            3. Set the class parameters:
               - Track width
               - Clearance
               - Via diameter and drill
               - Differential pair width and gap

            Assigning Nets:
            - Pattern matching: Use wildcards (e.g., PWR* matches PWR_3V3, PWR_5V)
            - Individual assignment: Assign specific nets manually
            - Default class: Unmatched nets use the Default net class

            Common Net Classes:
            - Default: Standard signal traces (e.g., 0.2mm width, 0.15mm clearance)
            - Power: Wider traces for power delivery (e.g., 0.5mm width)
            - High-Speed: Controlled impedance traces (e.g., 0.15mm width for 50 ohm)
            - USB: Differential pairs (e.g., 0.15mm width, 0.15mm gap)

            Tips:
            - Define net classes early in the design process
            - DRC enforces net class rules during layout
            - Multiple net classes can coexist on the same board
            - Use the Net Inspector to verify class assignments
            """,
            RelatedArticles = ["pcb-board-setup", "pcb-drc", "pcb-routing-diff-pairs"]
        });

        // The length-tuning article is filed under Routing. Its Tags mix abbreviations such as DDR
        // with broader words such as timing and high-speed. Its RelatedArticles repeats
        // adv-net-classes, which makes the net-class article reachable from both this entry and
        // the custom-rule entry.
        db.Articles.Add(new HelpArticle
        {
            Id = "adv-length-tuning",
            Title = "Length Tuning and Matched Pairs",
            Category = HelpCategory.Routing,
            Tags = ["length tuning", "meander", "matched", "skew", "timing", "DDR", "high-speed"],
            Body = """
            Length tuning adds meanders to traces to achieve specific length targets, critical for high-speed signals.

            Length Tuning Basics:
            1. Route the trace normally first
            2. Select Route > Tune Track Length
            3. Click on a routed track
            4. Move the cursor to adjust meander amplitude
            5. The current and target lengths are displayed
            6. Click to apply

            Length Matching:
            For groups of signals that must be the same length (e.g., DDR data bus):
            1. Set length constraints in Board Setup > Design Rules
            2. Route all traces in the group
            3. Use length tuning to match the longest trace

            Meander Settings:
            - Amplitude: Height of the meander peaks
            - Spacing: Distance between meander segments
            - Style: Rounded or chamfered corners
            - Max allowed length difference from target

            Common Applications:
            - DDR memory interfaces: Data, address, and clock signals
            - High-speed serial: PCIe, USB 3.0, SATA
            - Differential pairs: Match P and N trace lengths
            - Clock distribution: Equal-length fanout

            Tips:
            - Tune length after all routing is complete
            - Place meanders in open areas away from other traces
            - Minimize the number of vias in length-critical traces
            """,
            RelatedArticles = ["pcb-routing-tracks", "pcb-routing-diff-pairs", "adv-net-classes"]
        });

        // This article and export-step list each other in RelatedArticles. That two-way link is
        // split across two files, so a change to either Id has to be made in both places. The
        // Alt+3 shortcut in this body also appears in the STEP article's text.
        db.Articles.Add(new HelpArticle
        {
            Id = "adv-3d-viewer",
            Title = "3D Viewer",
            Category = HelpCategory.ThreeDViewer,
            Tags = ["3D", "viewer", "model", "STEP", "VRML", "navigation", "screenshot"],
            Body = """
            The 3D Viewer provides a realistic preview of your assembled PCB.

            Opening the 3D Viewer:
            Press Alt+3 or select View > 3D Viewer when a board is active.

            Navigation:
            - Rotate: Click and drag (trackball rotation)
            - Pan: Middle-click and drag, or Shift+drag
            - Zoom: Scroll wheel, or +/- keys
            - Reset: Home key to fit the board in view

            Display Options:
            - Toggle board layers: copper, substrate, solder mask, silkscreen
            - Toggle component bodies, pads, vias
            - Switch between OpenGL and raytraced rendering
            - Adjust colors and transparency

            3D Models:
            - Components show their assigned 3D models
            - Missing models appear as colored boxes
            - Supported formats: STEP (.step, .stp), VRML (.wrl)
            - Assign models in footprint properties

            Screenshots:
            - Use the screenshot button to capture the current view
            - Screenshots are saved as PNG files
            - Useful for documentation and review

            Tips:
            - Raytracing produces photorealistic images but is slower
            - Check model alignment in the 3D viewer before STEP export
            - Use the 3D viewer to verify component placement on both sides
            """,
            RelatedArticles = ["export-step", "pcb-editing-properties", "getting-started-interface"]
        });

        // The AI assistant article has its own AI category. Its body describes shortcuts,
        // providers and a branch-and-review flow only as text, and nothing in this method ties
        // that text to the code behind those features. The text therefore has to be kept in step
        // by hand. The double quotes around the menu item sit inside the raw literal without
        // escapes.
        db.Articles.Add(new HelpArticle
        {
            Id = "adv-ai-assistant",
            Title = "Using the AI Assistant",
            Category = HelpCategory.AI,
            Tags = ["AI", "chat", "assistant", "Semantic Kernel", "safety", "branch", "plugins"],
            Body = """
            TorlaVo includes an AI assistant that can help with design tasks and answer questions about your PCB.

            Opening AI Chat:
            Press Ctrl+Shift+A or go to Tools > AI Chat.

            Setup:
            1. Open AI Settings from the Tools menu
            2. Configure an AI provider:
               - OpenAI (requires API key)
               - Azure OpenAI
               - Local providers (Ollama, LM Studio)
               - Anthropic (via proxy)
            3. Select a model and set parameters

            What the AI Can Do:
            - Answer questions about PCB design best practices
            - Analyze DRC results and suggest fixes
            - Help with component selection and footprint assignment
            - Generate design suggestions
            - Move components and route tracks (with safety branching)

            Safety Branching:
            When the AI modifies your design:
            1. Changes are made on a temporary git branch
            2. You can review the changes in a diff view
            3. Accept to merge changes, or reject to discard
            4. Your original design is never modified directly

            Tips:
            - Right-click a component and select "Ask AI About..." for contextual help
            - The AI has full visibility into your board and schematic data
            - Use clear, specific prompts for better results
            - AI suggestions should be verified by the designer
            """,
            RelatedArticles = ["getting-started-welcome", "pcb-drc", "sch-erc"]
        });
    }
}
