/*
 * Runs the component-selection stage as a Semantic Kernel tool and reports the outcome to the
 * model as text. It checks that a workflow is active and sitting in the ComponentSelection stage,
 * then optionally parses a pin allocation from JSON. It hands the workflow to
 * ComponentSelectionService and looks up a predefined board outline from BoardTemplateService. It
 * then marks the stage complete, listing its two artifact file names. Problems are returned as
 * "Error:" strings instead of being thrown to the caller.
 */
using Microsoft.SemanticKernel;
using TorlaVo.AI.Models.Workflow;
using System;
using System.ComponentModel;
using System.Text.Json;
using System.Threading.Tasks;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Component selection stage plugin.
/// Provides tools for selecting concrete KiCad symbols/footprints based on design spec and pin allocation.
/// </summary>
public class ComponentSelectionPlugin
{
    private readonly DesignWorkflowService _workflowService;

    /// <summary>
    /// Case-insensitive reading lets camelCase keys in the model-supplied JSON bind to the
    /// PascalCase properties of PinAllocationResult.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonReadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };
    private static readonly JsonSerializerOptions s_jsonWriteOptions = new()
    {
        WriteIndented = true,
    };

    public ComponentSelectionPlugin(DesignWorkflowService workflowService)
    {
        _workflowService = workflowService;
    }

    /// <summary>
    /// Selects concrete KiCad components (symbols and footprints) based on the design spec and pin allocation.
    /// </summary>
    [KernelFunction("select_components_and_outline")]
    [Description("Selects concrete KiCad components (symbols and footprints) based on the design spec and pin allocation, and generates the board outline for the chosen board family. Call this after pin allocation is complete. Optionally pass the pin allocation JSON to link pins to interface components.")]
    public async Task<string> SelectComponentsAndOutlineAsync(
        [Description("Optional: The pin allocation result JSON (from allocate_pins). Pass an empty string if not available.")] string pinAllocationJson = "")
    {
        var workflow = _workflowService.CurrentWorkflow;
        if (workflow is null)
        {
            return $"Error: No active workflow. Please start a design workflow first.";
        }

        // The stage gate stops this tool from running out of order, for example before pin
        // allocation has finished or after this stage is done.
        if (workflow.CurrentStage != WorkflowStage.ComponentSelection)
        {
            return $"Error: Cannot select components in stage {workflow.CurrentStage}. Expected {nameof(WorkflowStage.ComponentSelection)}.";
        }

        PinAllocationResult? pinAllocation = null;
        if (!string.IsNullOrWhiteSpace(pinAllocationJson))
        {
            // Any parse failure is swallowed and leaves pinAllocation null, so malformed JSON
            // behaves the same as passing an empty string.
            try
            {
                pinAllocation = JsonSerializer.Deserialize<PinAllocationResult>(pinAllocationJson, s_jsonReadOptions);
            }
            catch
            {
                // Ignore invalid JSON, will proceed without pin mapping
            }
        }

        try
        {
            var result = await ComponentSelectionService.SelectComponentsAsync(workflow, pinAllocation).ConfigureAwait(false);
            var outline = BoardTemplateService.GetOutlinePoints(workflow.Spec.BoardFamily);

            string outlineStatus;
            // GetOutlinePoints returns six vertices when the family contains both "Arduino" and
            // "Uno", and an empty list otherwise. This branch is therefore taken only for that
            // family; three vertices is the minimum for a closed polygon.
            if (outline.Count >= 3)
            {
                outlineStatus = $"Board outline generated for {workflow.Spec.BoardFamily} " +
                               $"({BoardTemplateService.GetOutlineDimensions(workflow.Spec.BoardFamily)}), {outline.Count} vertices. " +
                               $"The outline will be applied when the PCB file is opened.";
            }
            else
            {
                outlineStatus = $"No predefined board outline for '{workflow.Spec.BoardFamily}'. " +
                               $"The user will need to draw the outline manually.";
            }

            // Reached only after selection and the outline lookup succeed. An exception from
            // either skips stage completion and lands in the catch below.
            await DesignWorkflowService.CompleteStageAsync(workflow, WorkflowStage.ComponentSelection, s_stageArtifacts).ConfigureAwait(false);

            // Only the component list is serialized, indented, into the summary; the notes are
            // appended separately as plain lines.
            var json = JsonSerializer.Serialize(result.Components, s_jsonWriteOptions);
            var summary = $"Component selection complete. Selected {result.Components.Count} components.\n\n" +
                          $"**Board Outline:** {outlineStatus}\n\n" +
                          $"**Components:**\n{json}";

            if (result.Notes.Count > 0)
            {
                summary += "\n\n**Notes:**\n" + string.Join("\n", result.Notes);
            }

            summary += $"\n\nStage {WorkflowStage.ComponentSelection} is complete.";

            return summary;
        }
        catch (Exception ex)
        {
            return $"Error during component selection: {ex.Message}";
        }
    }

    /// <summary>
    /// These are the file names passed to CompleteStageAsync when recording the stage's artifacts.
    /// </summary>
    private static readonly string[] s_stageArtifacts = ["component-selection.json", "component-selection.md"];
}
