/*
 * Checks a workflow's design spec for required fields and for mechanical and stackup errors
 * reported by the resolvers, renders the spec and recorded decisions as a markdown brief, and
 * writes that brief to disk. CheckCompleteness and GenerateDesignBrief only read the workflow.
 * SaveDesignBriefAsync calls GenerateDesignBrief, records the written path as a RequirementsIntake
 * artifact, and then persists the workflow through DesignWorkflowService. Both the check and the
 * brief call the same two resolvers, so an invalid status line in the brief shows the same error
 * strings that the check reports.
 */
using System.Text;
using TorlaVo.AI.Ir.Synthesis.Mechanical;
using TorlaVo.AI.Ir.Synthesis.Stackup;
using TorlaVo.AI.Models.Workflow;
namespace TorlaVo.AI.Services.Workflow;
/// Service for completeness checking and brief generation.
public static class DesignSpecService
{
    /// <summary>
    /// The result is complete only when no entry was collected. Entries appear in check order and
    /// are either property names or descriptive labels. For example, a spec with a blank
    /// PowerSource, no interfaces and no archetype directive yields (false, ["PowerSource",
    /// "Interfaces (at least one needed)"]) plus any resolver errors.
    /// </summary>
    public static (bool IsComplete, List<string> MissingFields) CheckCompleteness(DesignWorkflow workflow)
    {
        var spec = workflow.Spec;
        var missingFields = new List<string>();

        if (string.IsNullOrWhiteSpace(spec.BoardFamily))
            missingFields.Add(nameof(spec.BoardFamily));
        // When the spec carries a synthesis directive, two checks below are relaxed: the stacking
        // header choice and the interface list are no longer required.
        var hasArchetypeDirective = ArchetypeSelector.HasSynthesisDirective(spec);
        // StackingHeaderChoice is reported missing only when all three hold: Archetype is still
        // its default value, there is no directive, and the choice text is blank.
        if (spec.Archetype == default && !hasArchetypeDirective && string.IsNullOrWhiteSpace(spec.StackingHeaderChoice))
            missingFields.Add(nameof(spec.StackingHeaderChoice));
        if (string.IsNullOrWhiteSpace(spec.PowerSource))
            missingFields.Add(nameof(spec.PowerSource));
        if (string.IsNullOrWhiteSpace(spec.AssemblyStyle))
            missingFields.Add(nameof(spec.AssemblyStyle));
        if ((spec.Interfaces == null || spec.Interfaces.Count == 0) && !hasArchetypeDirective)
             missingFields.Add("Interfaces (at least one needed)");
        // Resolver errors get a prefix so callers can tell them apart from the plain field names
        // in the same list.
        foreach (var issue in SpecMechanicalIntentResolver.Analyze(spec).Errors)
            missingFields.Add($"Mechanical intent: {issue}");
        // The stackup resolver is also given the layer count, so its reported errors can depend on
        // both the contract and LayerCount.
        foreach (var issue in PhysicalStackupContractResolver.Analyze(spec.PhysicalStackupContract, spec.LayerCount).Errors)
            missingFields.Add($"Physical stackup intent: {issue}");

        return (missingFields.Count == 0, missingFields);
    }

    /// Generates a markdown document from the workflow's DesignSpec.
    public static string GenerateDesignBrief(DesignWorkflow workflow)
    {
        var sb = new StringBuilder();
        var spec = workflow.Spec;

        sb.AppendLine("# Design Brief");
        sb.AppendLine();
        sb.AppendLine($"**Workflow ID:** {workflow.WorkflowId}");
        sb.AppendLine($"**Project Path:** {workflow.ProjectPath}");
        sb.AppendLine();
        sb.AppendLine("## Requirements");
        sb.AppendLine($"- **Board Family:** {spec.BoardFamily}");
        sb.AppendLine($"- **Stacking Header Choice:** {spec.StackingHeaderChoice}");
        sb.AppendLine($"- **Power Source:** {spec.PowerSource}");
        sb.AppendLine($"- **Assembly Style:** {spec.AssemblyStyle}");
        sb.AppendLine($"- **Layer Count:** {spec.LayerCount}");
        sb.AppendLine();
        // Each contract section appears only when the spec carries that contract. The resolver is
        // re-run here instead of reusing an earlier result.
        if (spec.MechanicalContract is not null)
        {
            var mechanical = SpecMechanicalIntentResolver.Analyze(spec);
            sb.AppendLine("### Exact Mechanical Contract");
            // Details are printed only when the resolver returned a contract and also marked it
            // valid. Otherwise a single status line lists the errors joined with "; ".
            if (mechanical.MechanicalContract is { } contract && mechanical.IsValid)
            {
                sb.AppendLine("- **Schema:** torlavo.mechanical-design/v1");
                sb.AppendLine($"- **Qualified SHA-256:** `{contract.ContentHash}`");
                // Origin values are divided by 1,000,000 for display. For example, an X of
                // 2,540,000 prints as 2.54; the format keeps at most six decimals and drops
                // trailing zeros.
                sb.AppendLine($"- **Datum:** {contract.DatumId} at ({contract.DatumOrigin.X / 1_000_000d:0.######}, {contract.DatumOrigin.Y / 1_000_000d:0.######}) mm");
                sb.AppendLine($"- **Realized features:** {contract.Contours.Count} contour(s), {contract.Anchors.Count} anchor(s), {contract.Holes.Count} hole(s), {contract.Keepouts.Count} keepout(s)");
                sb.AppendLine("- **Authority:** direct non-compensable shipped-board gate; DQA score cannot waive it");
            }
            else sb.AppendLine($"- **Status:** invalid — {string.Join("; ", mechanical.Errors)}");
            sb.AppendLine();
        }
        if (spec.PhysicalStackupContract is not null)
        {
            var stackup = PhysicalStackupContractResolver.Analyze(spec.PhysicalStackupContract, spec.LayerCount);
            sb.AppendLine("### Exact Physical Stackup Contract");
            if (stackup.Contract is { } physicalStackup && stackup.IsValid)
            {
                sb.AppendLine("- **Schema:** torlavo.physical-stackup/v1");
                sb.AppendLine($"- **Qualified SHA-256:** `{physicalStackup.ContentHash}`");
                // Thickness uses the same 1,000,000 divisor as the datum origin, so 1,600,000
                // prints as 1.6 mm.
                sb.AppendLine($"- **Finished thickness:** {physicalStackup.BoardThickness / 1_000_000d:0.######} mm");
                sb.AppendLine($"- **Physical rows:** {physicalStackup.Rows.Count} ({physicalStackup.CopperRows.Count} copper)");
                sb.AppendLine("- **Authority:** direct non-compensable shipped-board and fabrication gate; DQA score cannot waive it");
            }
            else sb.AppendLine($"- **Status:** invalid — {string.Join("; ", stackup.Errors)}");
            sb.AppendLine();
        }

        sb.AppendLine("### Interfaces");
        // `?.Count > 0` is false for a null list, so null and empty lists both print the
        // placeholder. The sections below follow the same pattern.
        if (spec.Interfaces?.Count > 0)
            foreach (var iface in spec.Interfaces)
                sb.AppendLine($"- {iface}");
        else
            sb.AppendLine("- *None defined*");
        sb.AppendLine();

        sb.AppendLine("### Rail Assumptions");
        if (spec.RailAssumptions?.Count > 0)
            foreach (var rail in spec.RailAssumptions)
                sb.AppendLine($"- {rail}");
        else
            sb.AppendLine("- *None defined*");
        sb.AppendLine();

        sb.AppendLine("### Reserved Pins");
        if (spec.ReservedPins?.Count > 0)
            foreach (var pin in spec.ReservedPins)
                sb.AppendLine($"- {pin}");
        else
            sb.AppendLine("- *None defined*");
        sb.AppendLine();

        sb.AppendLine("## Decisions");
        // Each decision becomes its own third-level heading under Decisions.
        if (workflow.Decisions?.Count > 0)
            foreach (var dec in workflow.Decisions)
            {
                sb.AppendLine($"### {dec.Topic}");
                sb.AppendLine($"**Decision:** {dec.Description}");
                sb.AppendLine($"**Rationale:** {dec.Rationale}");
                sb.AppendLine();
            }
        else
            sb.AppendLine("*No decisions recorded yet.*");

        return sb.ToString();
    }

    /// Saves the design brief to `.torlavo/design-workflows/<WorkflowId>/design-brief.md`.
    public static async Task SaveDesignBriefAsync(DesignWorkflow workflow)
    {
        // When the workflow has no project path, the brief goes under a TorlaVo folder in the
        // user's application data directory.
        var basePath = string.IsNullOrEmpty(workflow.ProjectPath) 
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorlaVo")
            : workflow.ProjectPath;
            
        var briefDir = Path.Combine(basePath, ".torlavo", "design-workflows", workflow.WorkflowId);
        // CreateDirectory succeeds when the folder already exists, so a repeated save overwrites
        // the same design-brief.md.
        Directory.CreateDirectory(briefDir);
        var briefPath = Path.Combine(briefDir, "design-brief.md");
        
        var markdown = GenerateDesignBrief(workflow);
        await File.WriteAllTextAsync(briefPath, markdown);
        
        // The list is created before it is indexed, because the indexer read below would throw on
        // a missing key.
        if (!workflow.Artifacts.ContainsKey(WorkflowStage.RequirementsIntake))
            workflow.Artifacts[WorkflowStage.RequirementsIntake] = new List<string>();
            
        var artifactList = workflow.Artifacts[WorkflowStage.RequirementsIntake];
        // Saving again to the same path does not add a duplicate artifact entry.
        if (!artifactList.Contains(briefPath))
            artifactList.Add(briefPath);
            
        // Persisting happens last, so the saved workflow includes the artifact entry added just
        // above.
        await DesignWorkflowService.SaveWorkflowAsync(workflow);
    }
}
