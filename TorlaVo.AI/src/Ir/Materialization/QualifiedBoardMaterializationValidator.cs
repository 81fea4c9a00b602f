/*
 * Checks a materialization manifest against a logical design graph, a parsed board and that
 * board's raw S-expression syntax, and collects every disagreement as an issue instead of stopping
 * at the first. Validate first compares ID censuses, then reads explicit UUID/tstamp identities
 * from the syntax and checks the parsed board's footprints and pads against them. It then walks
 * manifest parts, pins and nets in that order. The part pass fills footprintsByPart, which the pin
 * pass needs; the pin pass fills mappedPadIds, which the final unmapped-pad sweeps read. The
 * result is Valid only when no issue was added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorlaVo.AI.Ir.Materialization;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;

namespace TorlaVo.AI.Ir.Materialization;

/// <summary>
/// Validates a qualified manifest against the complete pre-image schematic root and its post-image
/// board. The manifest alone is never authority for board identity or graph membership.
/// </summary>
internal static class QualifiedBoardMaterializationValidator
{
    /// <summary>
    /// Runs every check in a fixed order and returns either Valid with the same manifest or Invalid
    /// with all issues, in the order they were found.
    /// </summary>
    internal static QualifiedBoardMaterializationValidationResult Validate(
        DesignRevisionRoot root,
        Board board,
        SExprNode boardSyntax,
        QualifiedBoardMaterializationBody manifest)
    {
        // Null arguments throw before any issue is collected, so a result is never built from
        // partial input.
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(boardSyntax);
        ArgumentNullException.ThrowIfNull(manifest);

        // The helpers below share this list by appending to it.
        var issues = new List<QualifiedBoardMaterializationValidationIssue>();
        ValidateCensuses(root.LogicalDesignGraph, manifest, issues);
        var identities = ReadExplicitIdentities(boardSyntax, issues);
        ValidateBoardObjectIdentity(board, identities, issues);

        // IDs that occur more than once in the graph are left out of these lookups, so manifest
        // rows naming them are skipped by the loops below.
        var partsById = root.LogicalDesignGraph.Parts.GroupBy(value => value.Id)
            .Where(value => value.Count() == 1).ToDictionary(value => value.Key, value => value.Single());
        var pinsById = root.LogicalDesignGraph.Pins.GroupBy(value => value.Id)
            .Where(value => value.Count() == 1).ToDictionary(value => value.Key, value => value.Single());
        var netsById = root.LogicalDesignGraph.Nets.GroupBy(value => value.Id)
            .Where(value => value.Count() == 1).ToDictionary(value => value.Key, value => value.Single());
        // Built before the loops because the pin pass checks each manifest pin's net against this
        // endpoint membership.
        var logicalNetByEndpoint = BuildLogicalNetByEndpoint(root.LogicalDesignGraph, issues);
        // ToDictionary throws if two manifest net rows share a NetId, so duplicate net rows end
        // validation with an exception rather than an issue.
        var netsByManifestId = manifest.Nets.ToDictionary(value => value.NetId);
        // Holds only footprints that resolved to one unique board object by both UUID and
        // reference; the pin pass skips pad checks for any part missing here.
        var footprintsByPart = new Dictionary<DesignPartId, Footprint>();

        foreach (var row in manifest.Parts)
        {
            // A part absent from the graph is already reported by the census check, so the row is
            // skipped here.
            if (!partsById.TryGetValue(row.PartId, out var part))
            {
                continue;
            }
            // UUID and reference are resolved separately so that each key must name exactly one
            // footprint on its own.
            var byId = board.Footprints.Where(value => value.Id == row.FootprintId).ToArray();
            var byReference = board.Footprints.Where(value =>
                string.Equals(value.Reference, row.MaterializedReference, StringComparison.Ordinal)).ToArray();
            // Absence is checked before uniqueness. If the UUID is missing and the reference is
            // duplicated, only FootprintMissing is reported for the row.
            if (byId.Length == 0 || byReference.Length == 0)
            {
                Add(issues, QualifiedBoardMaterializationValidationIssueCode.FootprintMissing,
                    row.PartId.ToString(), "The mapped footprint UUID or reference is absent from the exact board.");
                continue;
            }
            // For example, two footprints both referenced R1 give byReference a length of 2, so
            // the row is reported as ambiguous.
            if (byId.Length != 1 || byReference.Length != 1)
            {
                Add(issues, QualifiedBoardMaterializationValidationIssueCode.FootprintAmbiguous,
                    row.PartId.ToString(), "The mapped footprint UUID or reference is not unique on the exact board.");
                continue;
            }
            // Both lookups returned a single object, but they must be the same instance; a UUID on
            // one footprint and a reference on another fails here.
            if (!ReferenceEquals(byId[0], byReference[0]))
            {
                Add(issues, QualifiedBoardMaterializationValidationIssueCode.FootprintIdentityMismatch,
                    row.PartId.ToString(), "The mapped footprint UUID and reference resolve to different board objects.");
                continue;
            }

            var footprint = byId[0];
            if (!string.Equals(footprint.Reference, row.MaterializedReference, StringComparison.Ordinal))
            {
                Add(issues, QualifiedBoardMaterializationValidationIssueCode.ReferenceMismatch,
                    row.PartId.ToString(), "The materialized reference does not match the exact footprint.");
            }
            if (!string.Equals(footprint.LibraryId, row.MaterializedFootprintLibraryId, StringComparison.Ordinal))
            {
                Add(issues, QualifiedBoardMaterializationValidationIssueCode.FootprintLibraryMismatch,
                    row.PartId.ToString(), "The materialized footprint library ID does not match the exact footprint.");
            }
            // The manifest's hash is compared with the logical part's bound artifact, not with
            // anything read from the board.
            if (part.FootprintArtifact.ContentHash != row.VerifiedFootprintContentHash)
            {
                Add(issues, QualifiedBoardMaterializationValidationIssueCode.FootprintHashMismatch,
                    row.PartId.ToString(), "The verified footprint bytes do not match the logical part binding.");
            }
            // Recorded even when a reference, library or hash mismatch was added above, so pad
            // checks for this part still run.
            footprintsByPart[row.PartId] = footprint;
        }

        var mappedPadIds = new HashSet<Guid>();
        foreach (var row in manifest.Pins)
        {
            if (!pinsById.TryGetValue(row.PinId, out var pin))
            {
                continue;
            }
            if (pin.PartId != row.PartId)
            {
                Add(issues, QualifiedBoardMaterializationValidationIssueCode.PinOwnerMismatch,
                    row.PinId.ToString(), "The manifest assigns the logical pin to a different part.");
                continue;
            }
            if (!string.Equals(pin.FootprintPadKey, row.FootprintPadKey, StringComparison.Ordinal))
            {
                Add(issues, QualifiedBoardMaterializationValidationIssueCode.PadKeyMismatch,
                    row.PinId.ToString(), "The manifest pad key does not match the exact logical pin binding.");
            }
            // A pin in no logical net has no entry here, so TryGetValue leaves endpointNetId at
            // its default value.
            logicalNetByEndpoint.TryGetValue(row.PinId.Value, out var endpointNetId);
            // Values that are not IsKnown become null, so a pin outside every net must carry a
            // null NetId in the manifest.
            DesignNetId? logicalNetId = endpointNetId.IsKnown ? endpointNetId : null;
            // Nullable comparison: two nulls are equal, and null never equals a concrete ID.
            if (logicalNetId != row.NetId)
            {
                Add(issues, QualifiedBoardMaterializationValidationIssueCode.PinNetMismatch,
                    row.PinId.ToString(), "The manifest pin-to-net binding does not match logical endpoint membership.");
            }
            // Without a resolved footprint there are no pads to check, and this pin's pads are
            // never added to mappedPadIds.
            if (!footprintsByPart.TryGetValue(row.PartId, out var footprint))
            {
                continue;
            }

            // Several physical pads can share one number; for example, three pads numbered 5
            // require all three of their UUIDs in MaterializedPadIds.
            var pads = footprint.Pads.Where(value =>
                string.Equals(value.Number, row.FootprintPadKey, StringComparison.Ordinal)).ToArray();
            // The comparison uses sets, so repeated UUIDs in the manifest list and the order of
            // the list do not matter. An empty pad match always fails.
            if (pads.Length == 0 || !row.MaterializedPadIds.ToHashSet().SetEquals(pads.Select(value => value.Id)))
            {
                Add(issues, QualifiedBoardMaterializationValidationIssueCode.PadSetMismatch,
                    row.PinId.ToString(), "The manifest pad UUID set does not exactly cover every physical pad with the logical key.");
                continue;
            }

            // A pin with no net, or whose net row is absent from the manifest, expects board-net
            // code 0, meaning every mapped pad must be unconnected.
            var expectedNetCode = 0;
            if (row.NetId is { } netId && netsByManifestId.TryGetValue(netId, out var materializedNet))
            {
                expectedNetCode = materializedNet.BoardNetCode;
            }
            if (pads.Any(value => value.NetCode != expectedNetCode))
            {
                Add(issues, QualifiedBoardMaterializationValidationIssueCode.PadNetMismatch,
                    row.PinId.ToString(), "One or more mapped pads carry a different board-net code.");
            }
            // Pads are marked as mapped even after a net-code mismatch, so the sweeps below do not
            // report them a second time as unmapped.
            foreach (var pad in pads)
            {
                mappedPadIds.Add(pad.Id);
            }
        }

        // This pass does not depend on the pin pass; it checks each logical net's board mapping in
        // both directions.
        foreach (var row in manifest.Nets)
        {
            if (!netsById.TryGetValue(row.NetId, out var logicalNet))
            {
                continue;
            }
            // Either lookup may return null, which is reported as a missing net.
            var byCode = board.Nets.GetByCode(row.BoardNetCode);
            var byName = board.Nets.GetByName(row.MaterializedNetName);
            if (byCode is null || byName is null)
            {
                Add(issues, QualifiedBoardMaterializationValidationIssueCode.NetMissing,
                    row.NetId.ToString(), "The mapped positive board-net code or name is absent.");
            }
            else if (!ReferenceEquals(byCode, byName) ||
                     !string.Equals(logicalNet.Name, row.MaterializedNetName, StringComparison.Ordinal) ||
                     byCode.NetCode != row.BoardNetCode ||
                     !string.Equals(byCode.Name, row.MaterializedNetName, StringComparison.Ordinal))
            {
                // Covers four disagreements: code and name resolve to different board nets, the
                // logical name differs, or the found net's code or name differs from the row.
                Add(issues, QualifiedBoardMaterializationValidationIssueCode.NetMismatch,
                    row.NetId.ToString(), "Logical name and board name/code reverse mapping do not agree exactly.");
            }
        }

        // The first sweep covers every pad on the board that has a nonzero net code and was not
        // mapped by the pin pass.
        foreach (var pad in board.Footprints.SelectMany(value => value.Pads).Where(value =>
                     value.NetCode != 0 && !mappedPadIds.Contains(value.Id)))
        {
            Add(issues, QualifiedBoardMaterializationValidationIssueCode.ConnectedPadUnmapped,
                pad.Id.ToString("D"), "A connected physical pad is absent from the complete logical materialization manifest.");
        }
        // The second sweep also covers unconnected pads, but only on mapped footprints. A
        // connected, unmapped pad on a mapped footprint is reported by both sweeps.
        foreach (var footprint in footprintsByPart.Values)
        {
            foreach (var pad in footprint.Pads.Where(value => !mappedPadIds.Contains(value.Id)))
            {
                Add(issues, QualifiedBoardMaterializationValidationIssueCode.ConnectedPadUnmapped,
                    pad.Id.ToString("D"), "A pad on a mapped logical footprint is absent from the manifest.");
            }
        }

        // Any issue, including those from the census and identity checks, makes the result
        // Invalid.
        return issues.Count == 0
            ? QualifiedBoardMaterializationValidationResult.Valid(manifest)
            : QualifiedBoardMaterializationValidationResult.Invalid(issues);
    }

    /// <summary>
    /// Compares ID sets, so order and repeated IDs do not matter. Issues use a null subject because
    /// they concern the whole graph.
    /// </summary>
    private static void ValidateCensuses(
        LogicalDesignGraph graph,
        QualifiedBoardMaterializationBody manifest,
        List<QualifiedBoardMaterializationValidationIssue> issues)
    {
        if (!graph.Parts.Select(value => value.Id).ToHashSet().SetEquals(manifest.Parts.Select(value => value.PartId)))
        {
            Add(issues, QualifiedBoardMaterializationValidationIssueCode.PartCensusMismatch,
                null, "The manifest part IDs do not exactly cover the logical graph.");
        }
        if (!graph.Pins.Select(value => value.Id).ToHashSet().SetEquals(manifest.Pins.Select(value => value.PinId)))
        {
            Add(issues, QualifiedBoardMaterializationValidationIssueCode.PinCensusMismatch,
                null, "The manifest pin IDs do not exactly cover the logical graph.");
        }
        if (!graph.Nets.Select(value => value.Id).ToHashSet().SetEquals(manifest.Nets.Select(value => value.NetId)))
        {
            Add(issues, QualifiedBoardMaterializationValidationIssueCode.NetCensusMismatch,
                null, "The manifest net IDs do not exactly cover the logical graph.");
        }
    }

    /// <summary>
    /// Maps each endpoint ID to the net that lists it. When an endpoint is listed in a second net,
    /// the first net's ID is kept and the repeat is reported.
    /// </summary>
    private static Dictionary<StableDesignId, DesignNetId> BuildLogicalNetByEndpoint(
        LogicalDesignGraph graph, List<QualifiedBoardMaterializationValidationIssue> issues)
    {
        var result = new Dictionary<StableDesignId, DesignNetId>();
        foreach (var (endpointId, netId) in graph.Nets.SelectMany(net =>
                     net.EndpointIds.Select(endpointId => (endpointId, net.Id))))
        {
            if (!result.TryAdd(endpointId, netId))
            {
                Add(issues, QualifiedBoardMaterializationValidationIssueCode.PinNetMismatch,
                    endpointId.ToString(), "A logical endpoint appears in more than one logical net.");
            }
        }
        return result;
    }

    /// <summary>
    /// UUIDs read directly from the syntax; ValidateBoardObjectIdentity uses them to check the
    /// parsed board.
    /// </summary>
    private sealed record ExplicitIdentityCensus(
        IReadOnlySet<Guid> FootprintIds, IReadOnlySet<Guid> PadIds);

    /// <summary>
    /// Scans top-level footprint and module nodes. Pads are still scanned when their footprint
    /// lacks a usable identity, and the subject is the node's first value after its head.
    /// </summary>
    private static ExplicitIdentityCensus ReadExplicitIdentities(
        SExprNode syntax, List<QualifiedBoardMaterializationValidationIssue> issues)
    {
        var footprintIds = new HashSet<Guid>();
        var padIds = new HashSet<Guid>();
        foreach (var footprint in syntax.FindChildren("footprint").Concat(syntax.FindChildren("module")))
        {
            var footprintIdentity = ReadExplicitUuid(footprint);
            if (footprintIdentity is null)
            {
                Add(issues, QualifiedBoardMaterializationValidationIssueCode.ObjectIdentityMissing,
                    footprint.GetChildValue(1), "A source footprint has no single explicit UUID/tstamp identity.");
            }
            else if (!footprintIds.Add(footprintIdentity.Value))
            {
                Add(issues, QualifiedBoardMaterializationValidationIssueCode.ObjectIdentityDuplicate,
                    footprintIdentity.Value.ToString("D"), "A source footprint UUID is duplicated.");
            }
            foreach (var pad in footprint.FindChildren("pad"))
            {
                var padIdentity = ReadExplicitUuid(pad);
                if (padIdentity is null)
                {
                    Add(issues, QualifiedBoardMaterializationValidationIssueCode.ObjectIdentityMissing,
                        pad.GetChildValue(1), "A source pad has no single explicit UUID/tstamp identity.");
                }
                else if (!padIds.Add(padIdentity.Value))
                {
                    Add(issues, QualifiedBoardMaterializationValidationIssueCode.ObjectIdentityDuplicate,
                        padIdentity.Value.ToString("D"), "A source pad UUID is duplicated.");
                }
            }
        }
        return new ExplicitIdentityCensus(footprintIds, padIds);
    }

    /// <summary>
    /// Yields a GUID only when the node has exactly one uuid or tstamp child in total, it parses,
    /// and it is not Guid.Empty. A node carrying both uuid and tstamp yields null.
    /// </summary>
    private static Guid? ReadExplicitUuid(SExprNode node)
    {
        var identities = node.FindChildren("uuid").Concat(node.FindChildren("tstamp")).ToArray();
        return identities.Length == 1 &&
               Guid.TryParse(identities[0].GetChildValue(1), out var value) && value != Guid.Empty
            ? value
            : null;
    }

    /// <summary>
    /// Rejects any parsed footprint or pad whose ID is Guid.Empty or was not read explicitly from
    /// the syntax.
    /// </summary>
    private static void ValidateBoardObjectIdentity(
        Board board, ExplicitIdentityCensus explicitIdentities,
        List<QualifiedBoardMaterializationValidationIssue> issues)
    {
        foreach (var footprint in board.Footprints)
        {
            if (footprint.Id == Guid.Empty || !explicitIdentities.FootprintIds.Contains(footprint.Id))
            {
                Add(issues, QualifiedBoardMaterializationValidationIssueCode.ObjectIdentityMissing,
                    footprint.Reference, "The parsed footprint identity is not explicitly present in the source bytes.");
            }
            foreach (var pad in footprint.Pads.Where(pad => pad.Id == Guid.Empty ||
                                                             !explicitIdentities.PadIds.Contains(pad.Id)))
            {
                Add(issues, QualifiedBoardMaterializationValidationIssueCode.ObjectIdentityMissing,
                    pad.Id.ToString("D"), "The parsed pad identity is not explicitly present in the source bytes.");
            }
        }
    }

    /// <summary>
    /// Wraps construction so every check appends issues in the same way.
    /// </summary>
    private static void Add(
        List<QualifiedBoardMaterializationValidationIssue> issues,
        QualifiedBoardMaterializationValidationIssueCode code,
        string? subject, string diagnostic) => issues.Add(new(code, subject, diagnostic));
}
