/*
 * Exercises the change engine's plan-then-commit cycle on schematic sheets: a patch is planned
 * against a captured snapshot, committed to the live document, and refused when that document has
 * moved on or the patch leaves its scope. A second test drives SchematicDesignEdit from an empty
 * design to one holding a part, then checks that moving a drawn pin to another net is refused and
 * leaves the file as it was. The last test checks that a sheet write carries the file's bytes as
 * read, and that it is refused as stale once the file on disk changes.
 */
using System.Collections.Immutable;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Change;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model.Schematic;
using Xunit;

namespace TorlaVo.Tests.AI;

public class ChangeEngineTests
{
    /// <summary>
    /// Builds an in-memory root sheet with two parallel horizontal wires, 508_000 apart vertically;
    /// the tests move the first and check that the second stays put.
    /// </summary>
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
        // A one-sheet document has exactly one occurrence, and its path is what the local scope is
        // built from.
        var path = Assert.Single(snapshot.Occurrences).Path;
        var delta = new Vector2L(0, 254_000);
        // The scope lets only the first wire move; the same scope later refuses a patch that moves
        // the second wire.
        var scope = ChangeScope.Local(path) with { Movable = [wire.Id] };
        var move = new ChangePatch([new MoveItemOp(wire.Id, delta)]);

        // Planning works on a private copy: the live sheet is untouched until the commit.
        var planned = await new ChangeEngine(new ExplicitPatchComposer(move))
            .ApplyAsync(snapshot, ChangeBatch.Empty, scope, CancellationToken.None);
        Assert.True(planned.Accepted, string.Join("; ", planned.Evidence));
        Assert.Equal(new Vector2L(508_000, 508_000), wire.Start);

        var committed = ChangeEngine.Commit(live, planned.Result);
        Assert.True(committed.Accepted, string.Join("; ", committed.Evidence));
        // Both ends shift by the delta: start (508_000, 508_000) becomes (508_000, 762_000) and
        // end (762_000, 508_000) becomes (762_000, 762_000), while the second wire keeps y =
        // 1_016_000.
        Assert.Equal(new Vector2L(508_000, 762_000), wire.Start);
        Assert.Equal(new Vector2L(762_000, 762_000), wire.End);
        Assert.Equal(new Vector2L(508_000, 1_016_000), other.Start);
        // The commit gives the live sheet a new revision id, and that is what makes a second
        // commit of the same plan stale below.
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

    /// <summary>
    /// Builds a part with the fixed value "10k", no footprint and block instance "B1"; each (pin,
    /// net) pair goes into PinNets, so a repeated pin keeps its last net.
    /// </summary>
    private static DesignPart Part(string refDes, string symbol, params (string Pin, string Net)[] pins)
    {
        var part = new DesignPart { RefDes = refDes, Value = "10k", SymbolLibId = symbol, FootprintLibId = "", BlockInstance = "B1" };
        foreach (var (pin, net) in pins)
            part.PinNets[pin] = net;
        return part;
    }

    [Fact]
    public async Task A_new_part_is_added_to_the_schematic_file_and_a_rewiring_design_is_not_an_addition()
    {
        var project = Path.Combine(Path.GetTempPath(), "torlavo-edit-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(project);
        try
        {
            var library = await DebianSymbols.LibraryAsync(project, "Device");
            // Resolves each distinct "library:name" symbol id against the test library; an id the
            // library does not hold is left out of the returned map instead of failing.
            async Task<IReadOnlyDictionary<string, LibSymbol>> Load(IReadOnlyList<DesignPart> parts)
            {
                var loaded = new Dictionary<string, LibSymbol>(StringComparer.Ordinal);
                foreach (var id in parts.Select(p => p.SymbolLibId).Distinct())
                    if (await library.GetSymbolAsync(id.Split(':')[0], id.Split(':')[1]) is { } symbol)
                        loaded[id] = symbol;
                return loaded;
            }

            var path = Path.Combine(project, "board.kicad_sch");
            var sheet = new Schematic { Uuid = Guid.NewGuid(), FormatVersion = 20241209, Generator = "eeschema", Paper = "A4" };
            sheet.MarkUuidForSerialization();
            // ApplyAsync edits the schematic file at this path, so an empty sheet is written there
            // first.
            KicadSchSerializer.SerializeToFile(sheet, path);
            var before = new BoardDesign();
            var after = new BoardDesign();
            after.Parts.Add(Part("R1", "Device:R", ("1", "SIG"), ("2", "GND")));

            // Going from an empty design to one holding R1 adds a part and rewires nothing, so the
            // edit is applied and R1 is the one path it reports.
            var edit = await SchematicDesignEdit.ApplyAsync(path, before, after, Load, CancellationToken.None);

            Assert.True(edit.Status == SchematicDesignEditStatus.Applied, $"{edit.Status} {edit.Reason}: {string.Join("; ", edit.Evidence)}");
            Assert.Equal(["R1"], edit.Paths);
            var written = KicadSchParser.ParseFile(path);
            var r1 = Assert.Single(written.Symbols, s => s.Reference == "R1");
            Assert.Equal("Device:R", r1.LibId);
            // The net SIG may appear as a local, global or hierarchical label; any one of them
            // passes.
            Assert.Contains(written.AllItems(), item => item is SchLabel { Name: "SIG" } or SchGlobalLabel { Name: "SIG" } or SchHierarchicalLabel { Name: "SIG" });

            // Moving R1's pin to another net rewires a drawn part: that is no addition, and the file stays as it is.
            var text = File.ReadAllText(path);
            var rewired = new BoardDesign();
            rewired.Parts.Add(Part("R1", "Device:R", ("1", "OTHER"), ("2", "GND")));
            var refused = await SchematicDesignEdit.ApplyAsync(path, after, rewired, Load, CancellationToken.None);
            Assert.Equal(SchematicDesignEditStatus.NotAnAddition, refused.Status);
            Assert.Equal(text, File.ReadAllText(path));
        }
        finally
        {
            Directory.Delete(project, recursive: true);
        }
    }

    [Fact]
    public async Task Sheet_writes_require_the_file_as_it_was_read_and_an_outside_edit_since_then_is_stale()
    {
        var project = Directory.CreateTempSubdirectory("torlavo-sheet-set-").FullName;
        try
        {
            var path = Path.Combine(project, "board.kicad_sch");
            KicadSchSerializer.SerializeToFile(SmallSheet().Root, path);
            var live = KicadSchParser.ParseFile(path);
            var snapshot = ChangeSnapshot.Capture(live);
            var wire = live.Wires[0];
            // The plan is made against the document parsed from disk, so its write can be compared
            // with the file as read.
            var planned = await new ChangeEngine(new ExplicitPatchComposer(new ChangePatch([new MoveItemOp(wire.Id, new Vector2L(0, 254_000))])))
                .ApplyAsync(snapshot, ChangeBatch.Empty, ChangeScope.Local(snapshot.Occurrences[0].Path) with { Movable = [wire.Id] }, CancellationToken.None);
            Assert.True(planned.Accepted, string.Join("; ", planned.Evidence));

            // One sheet gives one write; its required prior bytes equal the file as it was when
            // parsed, which is what the write expects to find on disk.
            var write = Assert.Single(SchematicDocumentSetParticipant.Writes(project, live, planned.Result));
            Assert.Equal(File.ReadAllBytes(path), write.CopyRequiredPriorBytes());

            // Removing the second wire and saving again makes the file on disk differ from those
            // prior bytes.
            var edited = KicadSchParser.ParseFile(path);
            edited.Wires.RemoveAt(1);
            KicadSchSerializer.SerializeToFile(edited, path);
            // Writes now throws ChangeCommitException with reason Stale, although the plan and the
            // parsed live document are unchanged, because the file on disk no longer matches.
            var stale = Assert.Throws<ChangeCommitException>(() => SchematicDocumentSetParticipant.Writes(project, live, planned.Result));
            Assert.Equal(UnableReason.Stale, stale.Reason);
        }
        finally
        {
            Directory.Delete(project, recursive: true);
        }
    }
}

