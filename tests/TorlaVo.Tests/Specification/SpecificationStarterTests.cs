/*
 * Exercises the specification workflow: a named starter yields revision 1 of a design contract,
 * and evidence appends, markdown edits and measurement edits each return a new snapshot while the
 * snapshot passed in keeps its content. The evidence append and the net change take the revision
 * hash the caller viewed and throw InvalidOperationException when it does not match the snapshot.
 * Each test uses its own fixed package Guid.
 */
using System.Text;
using TorlaVo.Core.Design;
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
        // Exporting to files and reopening must give an identical revision hash, so nothing the
        // hash covers is lost in the round trip; a name other than a starter constant is rejected
        // with ArgumentException.
        SpecificationSnapshot reopened = SpecificationSnapshot.Open(snapshot.ExportFiles());
        Assert.Equal(snapshot.RevisionHash, reopened.RevisionHash);
        Assert.Throws<ArgumentException>(() => SpecificationStarters.Create("Smart-Watch", package));
    }

    [Fact]
    public void Evidence_appended_to_a_viewed_starter_revision_reads_back_and_a_stale_view_is_refused()
    {
        var package = new PackageId(Guid.Parse("4f1c2a9e-8d3b-4c5e-9a7f-1b2c3d4e5f61"));
        SpecificationSnapshot before = SpecificationStarters.Create(SpecificationStarters.SmokeAlarm, package);
        DesignRequirement requirement = before.Root.DesignContract.Requirements[0];
        var input = new SpecificationEvidenceInput("Sensor datasheet", "page 3", "The sensor meets the smoke threshold.",
            SpecificationEvidence.Outcomes[0], [requirement.Id.Value.ToString()], "datasheet.txt",
            Encoding.UTF8.GetBytes("Smoke threshold 0.1 dB/m."), new CanonicalInstant(new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero)));

        // The second argument is the revision hash the evidence was written against, and it is
        // recorded on the evidence as DesignRevisionHash.
        SpecificationSnapshot after = SpecificationEvidence.Append(before, before.RevisionHash, input, "Reviewer", Guid.NewGuid());

        SpecificationEvidenceView captured = Assert.Single(SpecificationEvidence.Read(after));
        Assert.Equal("The sensor meets the smoke threshold.", captured.Statement);
        Assert.Equal(before.RevisionHash, captured.Record.DesignRevisionHash);
        // Read on the earlier snapshot stays empty, so Append left it unchanged; passing another
        // snapshot's hash as the viewed revision is refused.
        Assert.Empty(SpecificationEvidence.Read(before));
        SpecificationSnapshot other = SpecificationStarters.Create(SpecificationStarters.Watch, package);
        Assert.Throws<InvalidOperationException>(() =>
            SpecificationEvidence.Append(before, other.RevisionHash, input, "Reviewer", Guid.NewGuid()));
    }

    [Fact]
    public void An_edited_document_gives_the_next_revision_and_an_edit_opened_on_the_old_one_is_refused()
    {
        var package = new PackageId(Guid.Parse("4f1c2a9e-8d3b-4c5e-9a7f-1b2c3d4e5f62"));
        SpecificationSnapshot before = SpecificationStarters.Create(SpecificationStarters.Watch, package);
        DesignRequirement requirement = before.Root.DesignContract.Requirements[0];

        // The markdown names a requirement by its id in a level-two heading and replaces its
        // Statement section; the result is revision 2 while the original snapshot keeps its old
        // statement.
        SpecificationEdit edit = SpecificationEdit.ApplyMarkdown(before,
            $"## requirement {requirement.Id.Value}\n### Statement\nRun two days on one charge.\n", "document-1");

        Assert.Equal(2, edit.After.Root.Revision);
        Assert.Equal("Run two days on one charge.",
            edit.After.Root.DesignContract.Requirements.Single(value => value.Id == requirement.Id).Statement);
        Assert.Equal(requirement.Statement, before.Root.DesignContract.Requirements[0].Statement);
        // ChangeNet gets the pre-edit hash alongside the revision 2 snapshot, so the view is stale
        // and it throws.
        Assert.Throws<InvalidOperationException>(() => SpecificationEdit.ChangeNet(edit.After, before.RevisionHash,
            new SpecificationNetChange(null, "VBAT", "power", "battery", [], false), "net-1"));
    }

    [Fact]
    public void A_stored_capacitance_in_farads_reopens_in_the_measurement_editor_and_saves_unchanged()
    {
        var package = new PackageId(Guid.Parse("4f1c2a9e-8d3b-4c5e-9a7f-1b2c3d4e5f63"));
        SpecificationSnapshot before = SpecificationStarters.Create(SpecificationStarters.Watch, package);
        DesignRequirement requirement = before.Root.DesignContract.Requirements[0];
        // 0.0000001 F is 100 nF, stored as a decimal in farads.
        SpecificationEdit edit = SpecificationEdit.SetMeasurement(before, new SpecificationSelection(package, before.RevisionHash, requirement.Id.Value),
            new SpecificationMeasurementInput("torlavo.requirement.capacitance-limit.v1", "C1", "at 25 degC", "F", 0.0000001m, null, null), "numeric-1");

        var editor = new SpecificationMeasurementEditor(edit.After.Root.DesignContract.Requirements.Single(value => value.Id == requirement.Id));
        editor.Subject = "C2";
        editor.Reviewed = true;

        // Changing Subject and Reviewed must not alter the number: BuildChange returns the decimal
        // exactly and the editor shows it as plain digits rather than in exponent form.
        Assert.Equal(0.0000001m, editor.BuildChange()!.Input!.Value);
        Assert.Equal("0.0000001", editor.Value);
    }
}
