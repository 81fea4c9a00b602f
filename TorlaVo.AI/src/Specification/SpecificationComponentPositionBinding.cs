using System.Globalization;
using TorlaVo.AI.Ir.Synthesis.Mechanical;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>Projects a frozen specification's reviewed component positions into generation configuration.</summary>
internal static class SpecificationComponentPositionBinding
{
    /// <summary>
    /// Board placement and every later stage need the positioning review the preparation report
    /// shows: a recorded board outline and no position left stale by a changed part, footprint or outline.
    /// </summary>
    public static void RequireForStage(SpecificationSnapshot snapshot, WorkflowStage stage)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (stage < WorkflowStage.BoardPlacement) return;
        var review = SpecificationComponentPositionReview.Inspect(snapshot);
        if (review.NeedsReview)
            throw new InvalidOperationException("Before board generation: " + review.Status + " Freeze a new baseline after review.");
    }

    /// <summary>
    /// The saved positions become the fixed placements of the generation: one PLACE directive each
    /// (footprint origin in millimetres on the board outline's frame, rotation in degrees, side),
    /// beside the specification mechanics that draw the outline. A snapshot without saved positions
    /// leaves the configuration untouched.
    /// </summary>
    public static void Apply(SpecificationSnapshot snapshot, DesignSpec configuration)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(configuration);
        var saved = SpecificationComponentPositions.Read(snapshot);
        if (saved is null || saved.Positions.Count == 0) return;
        // The positions must still match the current outline and part definitions.
        saved.ValidateEdit(snapshot);
        var directives = saved.Positions.Select(position => new Requirement
        {
            Type = "mechanical",
            Source = "specification",
            Description = string.Create(CultureInfo.InvariantCulture, $"PLACE {position.Reference} {position.X} {position.Y} {position.Rotation} {position.Side}"),
        }).ToList();
        configuration.AdditionalRequirements.AddRange(directives);
        // The placements must resolve as board generation will resolve them; refused ones are not kept.
        try
        {
            SpecMechanicalIntentResolver.Resolve(configuration);
        }
        catch
        {
            configuration.AdditionalRequirements.RemoveAll(directives.Contains);
            throw;
        }
    }
}
