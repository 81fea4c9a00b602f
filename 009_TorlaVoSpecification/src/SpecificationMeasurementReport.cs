using System.Globalization;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>
/// One requirement's numeric limit as the preparation checks see it: the navigable requirement, its
/// measurement and the issues that keep it from being used until reviewed again.
/// </summary>
public sealed record SpecificationMeasurementReportItem(
    SpecificationNode Node,
    DesignRequirement Requirement,
    SpecificationMeasurement Measurement,
    IReadOnlyList<string> IssueDetails)
{
    public bool NeedsReview => IssueDetails.Count > 0;

    /// <summary>For example "Supply input: 4.5 to 5.5 V, at the connector".</summary>
    public string Description
    {
        get
        {
            var input = Measurement.Input;
            static string Number(decimal? value) => value?.ToString("G29", CultureInfo.InvariantCulture) ?? "?";
            var range = input.Minimum is not null || input.Maximum is not null
                ? $"{Number(input.Minimum)} to {Number(input.Maximum)}"
                : Number(input.Value);
            return $"{input.Subject}: {range} {input.Unit}, {input.Condition}";
        }
    }
}

/// <summary>The numeric limits of every requirement of a snapshot, in requirement order.</summary>
public sealed record SpecificationMeasurementReport(IReadOnlyList<SpecificationMeasurementReportItem> Items)
{
    /// <summary>
    /// A limit needs review when its requirement's wording, kind or acceptance method changed after
    /// the limit was reviewed, or when the retained input or rule source it cites is missing.
    /// </summary>
    public static SpecificationMeasurementReport Inspect(SpecificationSnapshot snapshot)
    {
        var files = snapshot.ExportFiles();
        var nodes = new SpecificationNavigation(snapshot).Nodes;
        var items = new List<SpecificationMeasurementReportItem>();
        foreach (var requirement in snapshot.Root.DesignContract.Requirements)
        {
            if (SpecificationMeasurement.Read(requirement) is not { } measurement)
                continue;
            var issues = new List<string>();
            if (measurement.ReviewedRequirement != SpecificationMeasurement.Meaning(requirement))
                issues.Add("The requirement changed after its numeric limit was reviewed.");
            if (!files.ContainsKey(measurement.Source.RelativePath) || !files.ContainsKey(measurement.RuleSource.RelativePath))
                issues.Add("The retained source of this numeric limit is missing.");
            items.Add(new(nodes.Single(node => node.Selection.ObjectId == requirement.Id.Value), requirement, measurement, issues));
        }
        return new(items);
    }
}
