/*
 * Checks the requirement evidence form after one observation is appended to the first requirement
 * of a smoke alarm starter. The form reads its items, filters and summary from the resulting
 * snapshot. Exactly one item therefore has a current, contradicting observation, and every other
 * requirement has none.
 */
using System.Text;
using TorlaVo.Core.Design;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Specification;
using Xunit;

namespace TorlaVo.Tests.Specification;

public class SpecificationRequirementEvidenceTests
{
    [Fact]
    public void A_requirement_with_a_contradicting_observation_of_this_revision_is_current_and_the_others_have_none()
    {
        var package = new PackageId(Guid.Parse("4f1c2a9e-8d3b-4c5e-9a7f-1b2c3d4e5f63"));
        SpecificationSnapshot before = SpecificationStarters.Create(SpecificationStarters.SmokeAlarm, package);
        DesignRequirement requirement = before.Root.DesignContract.Requirements[0];
        var input = new SpecificationEvidenceInput("Sensor datasheet", "page 3", "The sensor misses the smoke threshold.",
            SpecificationEvidence.Outcomes[1], [requirement.Id.Value.ToString()], "datasheet.txt",
            Encoding.UTF8.GetBytes("Smoke threshold 0.5 dB/m."), new CanonicalInstant(new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero)));
        SpecificationSnapshot after = SpecificationEvidence.Append(before, before.RevisionHash, input, "Reviewer", Guid.NewGuid());

        var form = new SpecificationRequirementEvidence(after);

        // Single with a predicate fails unless exactly one item has observations, and that item
        // must be the first requirement.
        var observed = Assert.Single(form.Items, item => item.Observations.Count > 0);
        Assert.Equal(requirement.Id.Value, observed.Node.Selection.ObjectId);
        Assert.True(observed.HasCurrentObservation);
        Assert.False(observed.NeedsRenewedReview);
        Assert.True(observed.HasContradiction);
        form.Filter = "Contradicting interpretations";
        Assert.Same(observed, Assert.Single(form.VisibleItems));
        form.Filter = "No current observation";
        // Every requirement except the observed one lacks a current observation, so this filter
        // shows the requirement count minus 1.
        Assert.Equal(before.Root.DesignContract.Requirements.Count - 1, form.VisibleItems.Count);
        Assert.DoesNotContain(observed, form.VisibleItems);
        Assert.StartsWith($"{before.Root.DesignContract.Requirements.Count} requirements · 1 with observations", form.Summary);
    }
}
