/*
 * Packages a design spec and its connection review as a read-only proposal, using placeholder text
 * when the power source or assembly style is empty. The spec is kept only as JSON, so each
 * workflow gets a fresh copy.
 */
using System.Text.Json;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

public sealed class SpecificationCircuitProposal
{
    private readonly string _configuration;

    internal SpecificationCircuitProposal(DesignSpec configuration, SpecificationConnectionReview review)
    {
        // Serialized now, so later changes to the caller's spec never reach workflows created from
        // this proposal.
        _configuration = JsonSerializer.Serialize(configuration);
        Review = review;
        // Copied into a new array, so later edits to the spec's assumption list don't show here.
        Assumptions = Array.AsReadOnly(configuration.RailAssumptions.ToArray());
        PowerSource = configuration.PowerSource.Length == 0
            ? "Power source still to be agreed"
            : configuration.PowerSource;
        AssemblyStyle = configuration.AssemblyStyle.Length == 0
            ? "Assembly still to be agreed"
            : configuration.AssemblyStyle;
    }

    public SpecificationConnectionReview Review { get; }
    public IReadOnlyList<SpecificationConnectionPart> Parts => Review.Parts;
    /// <summary>
    /// For example, 3 parts and 5 connections give "3 proposed parts · 5 checked endpoints".
    /// </summary>
    public string Summary => $"{Parts.Count} proposed parts · {Review.Connections.Count} checked endpoints";
    public IReadOnlyList<string> Assumptions { get; }
    public string PowerSource { get; }
    public string AssemblyStyle { get; }

    public DesignWorkflow CreateWorkflow() => new()
    {
        Spec = JsonSerializer.Deserialize<DesignSpec>(_configuration)!
    };
}
