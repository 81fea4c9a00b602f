/*
 * Loads the project's block catalog, assembles the workflow's design with its persisted deltas,
 * and turns each assembled part into a selected component that carries the host pins allocated to
 * its block instance. The design's notes, any unresolved pin conflicts and a note for an empty
 * result follow the components. When the workflow names a project, the result is saved under the
 * workflow's directory as indented JSON and as a Markdown table. Without a project path it is only
 * returned.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Blocks.Declarative;
using TorlaVo.AI.Ir.Repairs;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Power;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// The component selection stage: the parts of the design the workflow's spec assembles to (its
/// catalog blocks and persisted design deltas), each with the host pins the pin allocation gave
/// its block, the board family's outline, and the assembly's notes. The result is written beside
/// the workflow as <c>component-selection.json</c> and <c>component-selection.md</c>.
/// </summary>
public static class ComponentSelectionService
{
    /// <summary>
    /// One options instance is reused for every call; indentation keeps the saved JSON readable.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new() { WriteIndented = true };

    /// <summary>
    /// pinAllocation may be null: every component then gets an empty pin list and no conflict notes
    /// are added.
    /// </summary>
    public static async Task<ComponentSelectionResult> SelectComponentsAsync(
        DesignWorkflow workflow, PinAllocationResult? pinAllocation, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        // The catalog is handed to the authoring hook that the delta assembly runs with, so it
        // must be loaded first.
        BlockCatalog catalog = await BlockCatalog.LoadAsync(workflow.ProjectPath, ct).ConfigureAwait(false);
        BoardDesign design = await DesignDeltaApplier.AssembleWithDeltasAsync(
            workflow, new BlockAuthoringHook { Catalog = catalog }, ct).ConfigureAwait(false);

        // A missing board family becomes an empty string, both in the stored family and in the
        // outline lookup.
        var result = new ComponentSelectionResult
        {
            BoardFamily = workflow.Spec.BoardFamily ?? string.Empty,
            OutlineDimensions = BoardTemplateService.GetOutlineDimensions(workflow.Spec.BoardFamily ?? string.Empty),
        };
        // Ordinal ordering by reference keeps the list and both saved files stable between runs;
        // for example, "C10" sorts before "C2".
        foreach (DesignPart part in design.Parts.OrderBy(p => p.RefDes, StringComparer.Ordinal))
        {
            // An allocation "PA5" -> "U3 (SPI_SCK)" goes to each part whose BlockInstance is "U3",
            // matched case-insensitively. The trailing " (" stops "U3" from matching "U30 (...)".
            // A part with no block instance gets no pins.
            result.Components.Add(new SelectedComponent
            {
                Reference = part.RefDes,
                Description = part.Description ?? string.Empty,
                SymbolLib = part.SymbolLibId,
                FootprintLib = part.FootprintLibId,
                Value = part.Value,
                // The allocation reads "pin -> ComponentId (function)"; a part takes the pins
                // allocated to the block instance it belongs to.
                AssignedPins = (pinAllocation?.Allocations ?? new Dictionary<string, string>())
                    .Where(a => !string.IsNullOrEmpty(part.BlockInstance)
                                && a.Value.StartsWith(part.BlockInstance + " (", StringComparison.OrdinalIgnoreCase))
                    .Select(a => a.Key)
                    .OrderBy(p => p, StringComparer.Ordinal)
                    .ToList(),
            });
        }
        // Design notes come first, then one note for each unresolved conflict.
        result.Notes.AddRange(design.Notes);
        foreach (string conflict in pinAllocation?.UnresolvedConflicts ?? [])
            result.Notes.Add("Unresolved pin conflict: " + conflict);
        if (result.Components.Count == 0)
            result.Notes.Add("The spec assembled to no parts.");

        // Without a project path nothing is written and the result is only returned.
        if (!string.IsNullOrEmpty(workflow.ProjectPath))
        {
            string dir = Path.Combine(workflow.ProjectPath, ".torlavo", "design-workflows", workflow.WorkflowId);
            Directory.CreateDirectory(dir);
            // The JSON name comes from a shared constant, while the Markdown name is literal here;
            // both files sit side by side.
            await File.WriteAllTextAsync(Path.Combine(dir, PowerRequirementsPrefill.ComponentSelectionFileName),
                JsonSerializer.Serialize(result, s_json), ct).ConfigureAwait(false);
            await File.WriteAllTextAsync(Path.Combine(dir, "component-selection.md"), Describe(result), ct).ConfigureAwait(false);
        }
        return result;
    }

    /// <summary>
    /// Renders a heading with the part count, the board family and outline, a table with one row
    /// per component and its pins joined by commas, and then the notes.
    /// </summary>
    private static string Describe(ComponentSelectionResult result)
    {
        var sb = new StringBuilder();
        // Invariant culture keeps the formatting of the count independent of the machine's locale.
        sb.Append(CultureInfo.InvariantCulture, $"# Component selection ({result.Components.Count} parts)\n\n");
        sb.Append(CultureInfo.InvariantCulture, $"Board family: {result.BoardFamily} {result.OutlineDimensions}\n\n");
        sb.Append("| Ref | Value | Symbol | Footprint | Pins |\n| --- | --- | --- | --- | --- |\n");
        foreach (SelectedComponent c in result.Components)
            sb.Append(CultureInfo.InvariantCulture, $"| {c.Reference} | {c.Value} | {c.SymbolLib} | {c.FootprintLib} | {string.Join(", ", c.AssignedPins)} |\n");
        // Table rows end in "\n", so the leading "\n- " leaves a blank line that closes the table
        // before the first bullet. Later bullets each start on their own line, and the text has no
        // final newline.
        foreach (string note in result.Notes)
            sb.Append("\n- ").Append(note);
        return sb.ToString();
    }
}
