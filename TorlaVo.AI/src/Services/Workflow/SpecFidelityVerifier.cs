using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Synthesis;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Gates a synthesized design against its own declared specification before it can be accepted.
/// Verifies, against the PERSISTED design (never the model's claims): the compiled schematic is
/// ERC-clean, its connectivity matches its declared intent (no spurious/missing connection), and
/// every declared part and net is actually realized. A design that fails any of these is rejected up
/// front, with the concrete defect, rather than discovered later as broken PCB/DRC/remediation cascade.
/// </summary>
public sealed class SpecFidelityVerifier : IStageVerifier
{
    public WorkflowStage Stage => WorkflowStage.SchematicGeneration;

    public IReadOnlyList<ReviewFinding> Verify(DesignWorkflow workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        // Only synthesized designs declare parts and nets for this verifier to check. Other
        // archetypes produce no findings.
        if (workflow.Spec.Archetype != DesignArchetype.Synthesized)
            return [];

        // The async load is blocked on synchronously because the verifier interface is
        // synchronous.
        var design = BoardDesignStore.TryLoadAsync(workflow).GetAwaiter().GetResult();
        var schematicPath = FindCompiledSchematicPath(workflow);
        // The persisted check requires all three: a saved design, a schematic artifact path, and
        // the file still being on disk. If any is missing, the spec-only check runs instead.
        if (design is not null && schematicPath is not null && File.Exists(schematicPath))
            return VerifyPersistedDesign(workflow, design, schematicPath);

        // The compiled artifacts aren't available (no design yet, or schematic generation hasn't
        // produced an output). Fall back to the spec-only structural net check so a malformed net
        // authored before the IR was rendered still gets caught; endpoint kinds aren't derivable
        // without the compiled design.
        return VerifySpecOnly(workflow);
    }

    private static string? FindCompiledSchematicPath(DesignWorkflow workflow)
    {
        if (!workflow.Artifacts.TryGetValue(WorkflowStage.SchematicGeneration, out var artifacts))
            return null;
        // The first artifact whose name ends in .kicad_sch is taken, compared without regard to
        // case. Any later matches are ignored.
        return artifacts.Find(a => a.EndsWith(".kicad_sch", StringComparison.OrdinalIgnoreCase));
    }

    private static List<ReviewFinding> VerifyPersistedDesign(
        DesignWorkflow workflow,
        BoardDesign design,
        string schematicPath)
    {
        var findings = new List<ReviewFinding>();

        // Each failed gate adds its own finding, so one run can report ERC, connectivity and
        // fidelity defects together.
        try
        {
            Schematic compiled = TorlaVo.Core.IO.SchematicHierarchyLoader.LoadHierarchy(schematicPath);
            var gate = AssembledDesignGate.EvaluateResolved(design, compiled);
            if (gate.ErcErrors > 0)
            {
                findings.Add(Error(
                    $"Synthesized design failed ERC with {gate.ErcErrors} error(s)."));
            }

            if (!gate.ConnectivityConsistent)
            {
                findings.Add(Error(
                    "Synthesized design's compiled connectivity does not match its declared intent (semantic-connectivity check failed)."));
            }

            SpecFidelityReport fidelity = SpecFidelityAnalyzer.Analyze(workflow.Spec, design);
            // A null coverage means no figure was produced, and it raises no finding. Only a value
            // below 1, meaning 100%, is an error.
            if (fidelity.Coverage is { } coverage && coverage < 1)
            {
                findings.Add(Error(
                    $"Spec fidelity gap: declared part(s) missing from the design: {string.Join(", ", fidelity.MissingParts)} (coverage {coverage:P0})."));
            }

            if (fidelity.NetRealization is { } realization && realization < 1)
            {
                findings.Add(Error(
                    $"Spec fidelity gap: declared net(s) not realized in the design: {string.Join(", ", fidelity.MissingNets)} (realization {realization:P0})."));
            }
        }
        catch (InvalidDataException exception)
        {
            findings.Add(Error("Malformed synthesized spec: " + exception.Message));
        }

        return findings;
    }

    private static IReadOnlyList<ReviewFinding> VerifySpecOnly(DesignWorkflow workflow)
    {
        try
        {
            SpecExtraction extraction = SpecPartExtractor.Extract(workflow.Spec);
            // Reference designators are matched with ordinal comparison, so "r1" does not satisfy
            // a pin that refers to "R1".
            HashSet<string> declared = extraction.Parts.Select(p => p.RefDes).ToHashSet(StringComparer.Ordinal);
            var findings = new List<ReviewFinding>();
            foreach (SynthesisNet net in extraction.Nets)
            {
                // Each pin on an undeclared part yields its own finding, so one net can report the
                // same part more than once.
                foreach (SynthesisPinRef pin in net.Pins.Where(p => !declared.Contains(p.RefDes)))
                {
                    findings.Add(Error(
                        $"Net '{net.Name}' references undeclared part '{pin.RefDes}'."));
                }
            }

            return findings;
        }
        catch (InvalidDataException exception)
        {
            return [Error("Malformed synthesized spec: " + exception.Message)];
        }
    }

    private static ReviewFinding Error(string description) => new()
    {
        Stage = nameof(WorkflowStage.SchematicGeneration),
        Severity = "Error",
        Description = description,
    };
}
