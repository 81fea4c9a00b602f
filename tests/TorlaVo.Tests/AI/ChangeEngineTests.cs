using System.Collections.Immutable;
using TorlaVo.AI.Ir.Change;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;
using Xunit;

namespace TorlaVo.Tests.AI;

public class ChangeEngineTests
{
    private static (Schematic Root, SchWire Wire, SchWire Other) SmallSheet()
    {
        var root = new Schematic { Uuid = Guid.NewGuid(), FormatVersion = 20241209, Generator = "eeschema", Paper = "A4" };
        root.MarkUuidForSerialization();
        var wire = new SchWire { Start = new Vector2L(508_000, 508_000), End = new Vector2L(762_000, 508_000) };
        var other = new SchWire { Start = new Vector2L(508_000, 1_016_000), End = new Vector2L(762_000, 1_016_000) };
        root.Wires.Add(wire);
        root.Wires.Add(other);
        return (root, wire, other);
    }

    [Fact]
    public async Task A_patch_plans_on_a_snapshot_commits_its_successor_and_a_stale_or_out_of_scope_patch_is_refused()
    {
        var (live, wire, other) = SmallSheet();
        var snapshot = ChangeSnapshot.Capture(live);
        var path = Assert.Single(snapshot.Occurrences).Path;
        var delta = new Vector2L(0, 254_000);
        var scope = ChangeScope.Local(path) with { Movable = [wire.Id] };
        var move = new ChangePatch([new MoveItemOp(wire.Id, delta)]);

        // Planning works on a private copy: the live sheet is untouched until the commit.
        var planned = await new ChangeEngine(new ExplicitPatchComposer(move))
            .ApplyAsync(snapshot, ChangeBatch.Empty, scope, CancellationToken.None);
        Assert.True(planned.Accepted, string.Join("; ", planned.Evidence));
        Assert.Equal(new Vector2L(508_000, 508_000), wire.Start);

        var committed = ChangeEngine.Commit(live, planned.Result);
        Assert.True(committed.Accepted, string.Join("; ", committed.Evidence));
        Assert.Equal(new Vector2L(508_000, 762_000), wire.Start);
        Assert.Equal(new Vector2L(762_000, 762_000), wire.End);
        Assert.Equal(new Vector2L(508_000, 1_016_000), other.Start);
        Assert.NotEqual(snapshot.RevisionId, ChangeSnapshot.Capture(live).RevisionId);

        // The same plan against the document that has since moved on is stale.
        var again = ChangeEngine.Commit(live, planned.Result);
        Assert.Equal(UnableReason.Stale, again.Reason);

        // A patch that moves an item the scope does not name is refused before anything applies.
        var fresh = ChangeSnapshot.Capture(live);
        var outside = await new ChangeEngine(new ExplicitPatchComposer(new ChangePatch([new MoveItemOp(other.Id, delta)])))
            .ApplyAsync(fresh, ChangeBatch.Empty, ChangeScope.Local(path) with { Movable = [wire.Id] }, CancellationToken.None);
        Assert.Equal(UnableReason.OutOfScope, outside.Reason);
        Assert.Equal(new Vector2L(508_000, 1_016_000), other.Start);
    }
}
