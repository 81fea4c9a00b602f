namespace TorlaVo.Specification;

/// <summary>
/// The drawn form of one walkthrough being edited: lanes as columns, steps as nodes in rows 120 units apart
/// starting at 65, and paths as edges. A saved arrangement sets the lane order and rows; lanes and
/// steps it does not mention follow in order of first appearance, below the arranged rows.
/// </summary>
public sealed record SpecificationFlowDiagram(
    IReadOnlyList<SpecificationFlowDiagramLane> Lanes,
    IReadOnlyList<SpecificationFlowDiagramNode> Nodes,
    IReadOnlyList<SpecificationFlowDiagramEdge> Edges)
{
    private const double LaneWidth = 240, FirstRowY = 65, RowHeight = 120;

    public static SpecificationFlowDiagram Create(SpecificationFlowEditor flow, string selectedStepId, SpecificationArrangedFlow? arrangement)
    {
        ArgumentNullException.ThrowIfNull(flow);
        var used = flow.Steps.Select(step => step.Lane).Distinct(StringComparer.Ordinal).ToArray();
        string[] lanes = [.. (arrangement?.Lanes ?? []).Where(used.Contains), .. used.Where(lane => arrangement?.Lanes.Contains(lane) != true)];
        var rows = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var step in arrangement?.Steps ?? [])
            if (flow.Steps.Any(value => value.Id == step.Id)) rows[step.Id] = step.Row;
        foreach (var lane in lanes)
        {
            var next = flow.Steps.Where(step => step.Lane == lane && rows.ContainsKey(step.Id)).Select(step => rows[step.Id] + 1).DefaultIfEmpty(0).Max();
            foreach (var step in flow.Steps.Where(step => step.Lane == lane && !rows.ContainsKey(step.Id))) rows[step.Id] = next++;
        }
        return new(
            [.. lanes.Select((lane, index) => new SpecificationFlowDiagramLane(lane, index * LaneWidth))],
            [.. flow.Steps.Select(step => new SpecificationFlowDiagramNode(step.Id, step.Title,
                Array.IndexOf(lanes, step.Lane) * LaneWidth, FirstRowY + rows[step.Id] * RowHeight, step.Id == selectedStepId))],
            [.. flow.Transitions.Select(path => new SpecificationFlowDiagramEdge(path.Id, path.From, path.To, path.Trigger))]);
    }
}

/// <summary>One lane column of a walkthrough diagram.</summary>
public sealed record SpecificationFlowDiagramLane(string Name, double X);

/// <summary>One step drawn in a walkthrough diagram.</summary>
public sealed record SpecificationFlowDiagramNode(string Id, string Title, double X, double Y, bool IsSelected);

/// <summary>One path drawn between two steps, labelled with its trigger.</summary>
public sealed record SpecificationFlowDiagramEdge(string Id, string From, string To, string Trigger);

/// <summary>A saved scenario listed in the design views, and whether its copied inputs still match the current ones.</summary>
public sealed record SpecificationSavedScenario(SpecificationBehaviorScenario Scenario, bool InputsMatch);
