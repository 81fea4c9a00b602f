using TorlaVo.Core.Design.Contracts;
using TorlaVo.Specification;
using Xunit;

namespace TorlaVo.Tests.Specification;

public class SpecificationStarterTests
{
    [Fact]
    public void A_starter_builds_a_draft_that_reopens_from_its_files_with_the_same_revision()
    {
        var package = new PackageId(Guid.Parse("4f1c2a9e-8d3b-4c5e-9a7f-1b2c3d4e5f60"));
        SpecificationSnapshot snapshot = SpecificationStarters.Create(SpecificationStarters.Watch, package);

        Assert.Equal(1, snapshot.Root.Revision);
        Assert.Equal("LTE-M smart watch", snapshot.Root.DesignContract.ProductName);
        Assert.Contains(snapshot.Root.DesignContract.Requirements, value => value.Statement == "Include accelerometer sensing.");
        Assert.All(snapshot.Root.DesignContract.Assumptions, value => Assert.Equal("open", value.Status));
        SpecificationSnapshot reopened = SpecificationSnapshot.Open(snapshot.ExportFiles());
        Assert.Equal(snapshot.RevisionHash, reopened.RevisionHash);
        Assert.Throws<ArgumentException>(() => SpecificationStarters.Create("Smart-Watch", package));
    }
}
