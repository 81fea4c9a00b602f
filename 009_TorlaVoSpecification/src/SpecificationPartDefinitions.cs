/*
 * Rebuilds, per snapshot, the current definition of every accepted component. It starts from each
 * original accepted receipt and its preparation review, then replays the retained replacement
 * records for that component in revision order. Each replacement must chain by definition hash
 * from the one before it and must match the before and after roots of its revision transition,
 * which are rehashed from the retained history. The verified list is memoized per snapshot, and
 * any inconsistency throws InvalidDataException instead of returning partial data.
 */
using System.Runtime.CompilerServices;
using System.Text;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// Reads exact component replacements retained in later revision snapshots.
/// </summary>
public static class SpecificationPartDefinitions
{
    /// <summary>
    /// Gets the input path prefix that distinguishes replacement records.
    /// </summary>
    public const string InputPrefix = "inputs/electrical/definition-";

    /// <summary>
    /// Reads the current component definitions from one exact specification.
    /// </summary>
    public static IReadOnlyList<SpecificationPartDefinition> Read(
        SpecificationSnapshot snapshot)
    {
        // The weak table keys on the snapshot instance, so Build runs on the first read and later
        // reads return the same verified list while the snapshot is alive; under concurrent first
        // reads Build may run more than once, but only one result is kept.
        return Cache.GetValue(snapshot, Build).Definitions;
    }

    /// <summary>
    /// Reads the exact pin-to-geometry contract of one logical component.
    /// </summary>
    public static IReadOnlyList<SpecificationDefinitionPin> PinMap(
        LogicalDesignGraph graph, DesignPartId part)
    {
        // Ordinal ordering by pin id makes the map deterministic, so its canonical JSON can be
        // compared directly with the pin maps stored in replacement records; a part with no pins
        // yields an empty list.
        return Array.AsReadOnly(graph.Pins
            .Where(pin => pin.PartId == part)
            .OrderBy(pin => pin.Id.ToString(), StringComparer.Ordinal)
            .Select(pin => new SpecificationDefinitionPin(
                pin.Id, pin.SymbolPinKey, pin.FootprintPadKey))
            .ToArray());
    }

    /// <summary>
    /// Produces one definition per accepted part or throws; the snapshot's exported files supply
    /// both the record bytes and the captured library files checked later.
    /// </summary>
    private static DefinitionCache Build(SpecificationSnapshot snapshot)
    {
        var files = snapshot.ExportFiles();
        var accepted = SpecificationElectricalReader.ReadOriginal(snapshot);
        // Preparation records are matched to receipts by plan, and each receipt needs exactly one
        // of them.
        var preparations = snapshot.Root.AuthoritativeInputs
            .Where(input => input.Artifact.RelativePath.StartsWith(
                "inputs/electrical/preparation-", StringComparison.Ordinal))
            .Select(input => SpecificationCircuitRecord.Read(
                files[input.Artifact.RelativePath])).ToArray();
        // Every replacement input is parsed and validated up front by ReadRecord and kept with its
        // artifact, whose content hash becomes the definition hash after replay.
        var definitions = snapshot.Root.AuthoritativeInputs
            .Where(input => input.Artifact.RelativePath.StartsWith(
                InputPrefix, StringComparison.Ordinal))
            .Select(input => (
                input.Artifact,
                Record: ReadRecord(files[input.Artifact.RelativePath])))
            .ToArray();
        // The predecessor history is loaded only when a replacement exists, because only the
        // replay loop looks up roots; ToDictionary throws if two roots share a revision number.
        var roots = definitions.Length == 0
            ? new Dictionary<long, DesignRevisionRoot>()
            : snapshot.GetPredecessorHistory().Append(snapshot.Root)
                .ToDictionary(root => root.Revision);
        var result = new List<SpecificationPartDefinition>();
        foreach (var receipt in accepted)
        {
            // A null part entry is rejected here so the loop below can dereference every identity.
            if (receipt.SchemaId != "torlavo.specification.electrical-receipt.v1" ||
                receipt.Parts == null || receipt.Parts.Any(part => part == null))
                throw new InvalidDataException(
                    "The original accepted part receipt is unsupported.");
            var preparation = preparations.Where(
                preparation => preparation.Plan == receipt.Plan).ToArray();
            if (preparation.Length != 1 || preparation[0].Review == null)
                throw new InvalidDataException(
                    "Each accepted circuit needs its exact original preparation.");
            // The receipt must agree with the review of this single preparation.
            var original = preparation[0].Review!;
            foreach (var identity in receipt.Parts)
            {
                // SingleOrDefault also throws if the current graph lists the same part id twice.
                var current = snapshot.Root.LogicalDesignGraph.Parts.SingleOrDefault(
                    part => part.Id == identity.PartId) ??
                    throw new InvalidDataException(
                        "An accepted component is missing from the current graph.");
                var selected = original.Parts.SingleOrDefault(
                    part => part.Reference == identity.PreparationReference) ??
                    throw new InvalidDataException(
                        "The original preparation does not contain an accepted component.");
                // Receipt and preparation must agree on value, symbol and footprint before the
                // selection can serve as the baseline.
                if (selected.Value != identity.Value ||
                    selected.Symbol != identity.Symbol ||
                    selected.Footprint != identity.Footprint)
                    throw new InvalidDataException(
                        "The original component receipt disagrees with its preparation.");
                // Records are grouped per part and ordered by revision, so replay follows the
                // revision history.
                var versions = definitions.Where(
                    record => record.Record.Before.Id == identity.PartId)
                    .OrderBy(record => record.Record.Revision).ToArray();
                // For example, two records for one part at revision 5 give one distinct revision
                // for two records, which is rejected because the chain order would be undefined.
                if (versions.Select(version => version.Record.Revision)
                    .Distinct().Count() != versions.Length)
                    throw new InvalidDataException(
                        "A component has ambiguous replacement records at the same revision.");
                // With no replacements the original selection must still describe the current
                // binding; otherwise it must describe the binding just before the first
                // replacement.
                var expectedBefore = versions.Length == 0
                    ? current
                    : versions[0].Record.Before;
                VerifySelection(selected, expectedBefore, files);
                // The baseline keeps the receipt's reference instead of the preparation reference,
                // has no artifact, and hashes the canonical JSON of identity, selection and both
                // library artifacts; the first replacement must name this hash as its predecessor.
                var previous = new SpecificationPartDefinition(
                    identity,
                    Freeze(selected with { Reference = identity.Reference }),
                    expectedBefore.SymbolArtifact,
                    expectedBefore.FootprintArtifact,
                    ArtifactHash.Compute(CanonicalDesignJson.SerializeToUtf8Bytes(
                        new
                        {
                            Identity = identity,
                            Selection = selected,
                            SymbolArtifact = expectedBefore.SymbolArtifact,
                            FootprintArtifact = expectedBefore.FootprintArtifact
                        })),
                    null);
                // Each step turns the previous definition into the next one, so a record can only
                // follow the exact definition it names.
                foreach (var version in versions)
                {
                    var record = version.Record;
                    // A record at revision 4, for example, needs retained roots 3 and 4. The
                    // rehashed root 3 must equal the record's base revision and root 4's parent
                    // hash. Both roots must hold the recorded bindings, root 4 must retain this
                    // artifact as an input, the module and reference must not change, and root 4's
                    // pin map must equal the recorded pins.
                    if (record.PreviousDefinitionHash != previous.DefinitionHash ||
                        record.Request.Choice.PartId != identity.PartId ||
                        record.After.Id != identity.PartId ||
                        record.After.ModuleId != record.Before.ModuleId ||
                        record.Request.Selection.Reference != identity.Reference ||
                        !roots.TryGetValue(record.Revision - 1, out var beforeRoot) ||
                        !roots.TryGetValue(record.Revision, out var afterRoot) ||
                        Hash(beforeRoot!, roots) != record.BaseRevision ||
                        afterRoot!.ParentDesignRevisionHash != record.BaseRevision ||
                        !SamePart(beforeRoot, record.Before) ||
                        !SamePart(afterRoot, record.After) ||
                        !afterRoot.AuthoritativeInputs.Any(input =>
                            CanonicalDesignJson.Serialize(input.Artifact) ==
                            CanonicalDesignJson.Serialize(version.Artifact)) ||
                        CanonicalDesignJson.Serialize(record.Before.SymbolArtifact) !=
                            CanonicalDesignJson.Serialize(previous.SymbolArtifact) ||
                        CanonicalDesignJson.Serialize(record.Before.FootprintArtifact) !=
                            CanonicalDesignJson.Serialize(previous.FootprintArtifact) ||
                        CanonicalDesignJson.Serialize(PinMap(
                            afterRoot!.LogicalDesignGraph, identity.PartId)) !=
                            CanonicalDesignJson.Serialize(record.Pins))
                        throw new InvalidDataException(
                            "A component definition does not match its retained predecessor and root transition.");
                    // The new selection must match the library files captured for the after
                    // binding.
                    VerifySelection(record.Request.Selection, record.After, files);
                    var selection = record.Request.Selection;
                    // The identity takes the new value, symbol and footprint, and the artifact
                    // content hash becomes the definition hash that the next record must cite.
                    previous = new SpecificationPartDefinition(identity with
                    {
                        Value = selection.Value,
                        Symbol = selection.Symbol,
                        Footprint = selection.Footprint
                    }, Freeze(selection), record.After.SymbolArtifact,
                        record.After.FootprintArtifact,
                        version.Artifact.ContentHash, version.Artifact);
                }
                // After replay, the last definition's artifacts must be the ones bound in the
                // current graph.
                if (CanonicalDesignJson.Serialize(current.SymbolArtifact) !=
                    CanonicalDesignJson.Serialize(previous.SymbolArtifact) ||
                    CanonicalDesignJson.Serialize(current.FootprintArtifact) !=
                    CanonicalDesignJson.Serialize(previous.FootprintArtifact) ||
                    versions.Length != 0 && CanonicalDesignJson.Serialize(
                        PinMap(snapshot.Root.LogicalDesignGraph, identity.PartId)) !=
                        CanonicalDesignJson.Serialize(
                            versions[^1].Record.Pins))
                    throw new InvalidDataException(
                        "The current component bindings or physical map disagree with the selected definition.");
                result.Add(previous);
            }
        }
        // Part ids must be unique, references unique ignoring case, the accepted set must equal
        // the current graph's parts, and every replacement record must belong to an accepted part.
        if (result.Select(part => part.Identity.PartId).Distinct().Count() !=
            result.Count ||
            result.Select(part => part.Identity.Reference)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() != result.Count ||
            !result.Select(part => part.Identity.PartId).ToHashSet().SetEquals(
                snapshot.Root.LogicalDesignGraph.Parts.Select(part => part.Id)) ||
            definitions.Any(record => !result.Any(part =>
                part.Identity.PartId == record.Record.Before.Id)))
            throw new InvalidDataException(
                "Accepted component definitions must cover the current graph exactly once.");
        return new DefinitionCache(result.AsReadOnly());
    }

    /// <summary>
    /// Compares by canonical JSON, so every serialized field of the binding must match, not just
    /// the id.
    /// </summary>
    private static bool SamePart(
        DesignRevisionRoot root, LogicalPartBinding expected)
    {
        var actual = root.LogicalDesignGraph.Parts.SingleOrDefault(
            part => part.Id == expected.Id);
        return actual != null && CanonicalDesignJson.Serialize(actual) ==
            CanonicalDesignJson.Serialize(expected);
    }

    /// <summary>
    /// Revision 1 is hashed alone; later revisions are hashed as successors of the immediate
    /// predecessor, with all earlier roots supplied in ascending revision order.
    /// </summary>
    private static DesignRevisionHash Hash(
        DesignRevisionRoot root,
        IReadOnlyDictionary<long, DesignRevisionRoot> history)
    {
        return root.Revision == 1 ? DesignRevisionHasher.Compute(root) :
            DesignRevisionHasher.ComputeSuccessor(history[root.Revision - 1],
                root, history.Values
                .Where(value => value.Revision < root.Revision - 1)
                .OrderBy(value => value.Revision).ToArray());
    }

    /// <summary>
    /// Parses one replacement record and rejects it unless its replacement choice reproduces its
    /// applied after binding.
    /// </summary>
    private static SpecificationPartDefinitionRecord ReadRecord(byte[] bytes)
    {
        // The limit is 4,194,304 bytes and is checked before decoding.
        if (bytes.Length > 4 * 1024 * 1024)
            throw new InvalidDataException(
                "The retained component replacement is too large.");
        // The decoder is strict, so invalid UTF-8 throws instead of being replaced silently; no
        // byte-order mark is emitted by this encoding instance.
        var record = CanonicalDesignJson.Deserialize<
            SpecificationPartDefinitionRecord>(
            new UTF8Encoding(false, true).GetString(bytes));
        // Revision 1 is rejected because a replacement needs an earlier root to transition from.
        if (record.SchemaId != "torlavo.specification.part-definition.v1" ||
            record.Revision < 2 || record.Before == null || record.After == null ||
            record.Request?.Choice == null || record.Request.Selection == null ||
            record.Pins == null || record.Pins.Any(pin => pin == null))
            throw new InvalidDataException(
                "The retained component replacement is incomplete or unsupported.");
        record.Request.Choice.Validate();
        var choice = record.Request.Choice;
        // The expected after binding is rebuilt from the before binding's id, module and extension
        // data, the choice's role and policies, and the after artifacts; only an identical
        // canonical serialization is accepted.
        if (CanonicalDesignJson.Serialize(new LogicalPartBinding(
                record.Before.Id, record.Before.ModuleId, choice.Role,
                choice.BindingPolicy, record.After.SymbolArtifact,
                record.After.FootprintArtifact,
                choice.ManufacturerPartNumber, choice.GenericPolicy,
                record.Before.ExtensionData)) !=
            CanonicalDesignJson.Serialize(record.After))
            throw new InvalidDataException(
                "The retained replacement choices disagree with the applied component binding.");
        return record;
    }

    /// <summary>
    /// The selection's recorded file hashes must equal the binding's artifact hashes, and both
    /// files must be present in the export before the circuit assets check the part against their
    /// bytes.
    /// </summary>
    private static void VerifySelection(
        SpecificationConnectionPart selected, LogicalPartBinding part,
        IReadOnlyDictionary<string, byte[]> files)
    {
        if (selected.SymbolFileHash != part.SymbolArtifact.ContentHash ||
            selected.FootprintFileHash != part.FootprintArtifact.ContentHash ||
            !files.TryGetValue(part.SymbolArtifact.RelativePath, out var symbol) ||
            !files.TryGetValue(part.FootprintArtifact.RelativePath, out var footprint))
            throw new InvalidDataException(
                "A component definition has missing or inconsistent captured library files.");
        new SpecificationCircuitAssets(new Dictionary<ArtifactHash, byte[]>
        {
            [selected.SymbolFileHash] = symbol,
            [selected.FootprintFileHash] = footprint
        }).VerifyPart(selected);
    }

    /// <summary>
    /// The pins and pads are copied into read-only arrays so cached definitions hold their own
    /// snapshot of these lists.
    /// </summary>
    private static SpecificationConnectionPart Freeze(SpecificationConnectionPart part)
    {
        return part with
        {
            Pins = Array.AsReadOnly(part.Pins.ToArray()),
            Pads = Array.AsReadOnly(part.Pads.ToArray())
        };
    }

    private sealed record DefinitionCache(
        IReadOnlyList<SpecificationPartDefinition> Definitions);

    /// <summary>
    /// Holds the result of Build for each snapshot.
    /// </summary>
    private static readonly ConditionalWeakTable<SpecificationSnapshot, DefinitionCache>
        Cache = [];
}
