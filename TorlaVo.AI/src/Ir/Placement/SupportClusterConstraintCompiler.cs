/*
 * Turns decoupling constraints, and electrical constraints marked as oscillators, into
 * support-cluster placement constraints. Each one is checked against its logical relationship, the
 * logical design graph, and the crosswalk that ties logical parts, pins and nets to the
 * materialized board. A shared CompilerContext indexes the inputs once and records board-wide
 * findings, and those findings are copied into every per-constraint result. CompileOne then
 * gathers stale or ambiguous issue codes while validating and building. A result keeps its
 * constraint only when no issue at all was recorded; otherwise its state says why.
 */
using TorlaVo.AI.Ir;
using TorlaVo.Core.Design.Constraints;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Model;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// Compiles supported decoupling and oscillator relationship constraints into
/// support-cluster constraints.
/// </summary>
internal static class SupportClusterConstraintCompiler
{
    /// <summary>
    /// Marker that IsOscillatorSource looks for among an electrical constraint's required values;
    /// only constraints carrying it count as oscillator sources.
    /// </summary>
    internal const string OscillatorRequiredValue = "support-cluster:oscillator";
    /// <summary>
    /// Issue codes are collected in CompilationFindings and returned sorted ordinally. Each code is
    /// filed as either stale or ambiguous at the point where it is added, and that choice sets the
    /// result state.
    /// </summary>
    internal const string IssueLogicalGraphUnsupported = "logical-graph-unsupported";
    internal const string IssueSourceConstraintMissing = "source-constraint-missing";
    internal const string IssueSourceConstraintUnsupported = "source-constraint-unsupported";
    internal const string IssueSourceConstraintKindMismatch = "source-constraint-kind-mismatch";
    internal const string IssueSourceParticipantCensusMismatch = "source-participant-census-mismatch";
    internal const string IssueRelationshipMissing = "relationship-missing";
    internal const string IssueRelationshipDuplicate = "relationship-duplicate";
    internal const string IssueRelationshipShapeInvalid = "relationship-shape-invalid";
    internal const string IssueOscillatorLoopIncomplete = "oscillator-loop-incomplete";
    internal const string IssueLogicalIdMissing = "logical-id-missing";
    internal const string IssueLogicalPinOwnerMismatch = "logical-pin-owner-mismatch";
    internal const string IssueLogicalPinNetMissing = "logical-pin-net-missing";
    internal const string IssueReturnRailNetMismatch = "return-rail-net-mismatch";
    internal const string IssueMaterializationCrosswalkNonBijective = "materialization-crosswalk-non-bijective";
    internal const string IssueMaterializationPartMissing = "materialization-part-missing";
    internal const string IssueMaterializationPartAmbiguous = "materialization-part-ambiguous";
    internal const string IssueMaterializationReferenceMismatch = "materialization-reference-mismatch";
    internal const string IssueMaterializationFootprintMissing = "materialization-footprint-missing";
    internal const string IssueMaterializationLibraryIdMismatch = "materialization-library-id-mismatch";
    internal const string IssueMaterializationFootprintHashMismatch = "materialization-footprint-hash-mismatch";
    internal const string IssueMaterializationPinMissing = "materialization-pin-missing";
    internal const string IssueMaterializationPadMissing = "materialization-pad-missing";
    internal const string IssueMaterializationPadNetMismatch = "materialization-pad-net-mismatch";
    internal const string IssueMaterializationNetMissing = "materialization-net-missing";
    internal const string IssueMaterializationNetMismatch = "materialization-net-mismatch";
    internal const string IssueMaterializationSideMismatch = "materialization-side-mismatch";
    internal const string IssueParticipantSideConstraintUnsupported = "participant-side-constraint-unsupported";
    internal const string IssueParticipantSideConstraintMismatch = "participant-side-constraint-mismatch";
    internal const string IssueSideAmbiguous = "side-ambiguous";

    /// <summary>
    /// Produces one compilation per constraint id, in ordinal order of the id's string form. The
    /// ids are the union of eligible source constraints and the constraint ids named by
    /// relationships. A relationship that points at a missing or ineligible constraint therefore
    /// still yields a result, which reports why it failed.
    /// </summary>
    internal static IReadOnlyList<SupportClusterConstraintCompilation> Compile(
        SupportClusterConstraintCompilerInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(input.LogicalGraph);
        ArgumentNullException.ThrowIfNull(input.Constraints);
        ArgumentNullException.ThrowIfNull(input.MaterializedBoard);
        ArgumentNullException.ThrowIfNull(input.Relationships);
        ArgumentNullException.ThrowIfNull(input.Crosswalk);

        // The context is built once and shared, so global validation runs a single time however
        // many constraints are compiled.
        var context = new CompilerContext(input);
        // Example: decoupling "c2", an oscillator-marked electrical "c1", and a relationship
        // naming "c3" give the order c1, c2, c3. Distinct stops an id that is both eligible and
        // related from being compiled twice.
        var constraintIds = input.Constraints.Constraints
            .Where(IsEligibleSource)
            .Select(static constraint => constraint.Id)
            .Concat(context.Relationships.Select(static relationship => relationship.ConstraintId))
            .Distinct()
            .OrderBy(static id => id.ToString(), StringComparer.Ordinal)
            .ToArray();
        var results = new List<SupportClusterConstraintCompilation>(constraintIds.Length);
        foreach (var constraintId in constraintIds)
        {
            results.Add(CompileOne(context, constraintId));
        }

        // Copied into a read-only array so callers cannot add to or change the list.
        return Array.AsReadOnly(results.ToArray());
    }

    /// <summary>
    /// Snapshot of the inputs plus lookup indexes, shared by all CompileOne calls. The constructor
    /// fills every index before computing GlobalFindings, because ValidateGlobalState reads them
    /// through this instance.
    /// </summary>
    private sealed class CompilerContext
    {
        internal CompilerContext(SupportClusterConstraintCompilerInput input)
        {
            LogicalGraph = input.LogicalGraph;
            Constraints = input.Constraints;
            Board = input.MaterializedBoard;
            // Relationships and crosswalk sequences are materialized once, so later repeated scans
            // never re-enumerate the caller's sequences.
            Relationships = input.Relationships.ToArray();
            PartMaterializations = input.Crosswalk.Parts.ToArray();
            PinMaterializations = input.Crosswalk.Pins.ToArray();
            NetMaterializations = input.Crosswalk.Nets.ToArray();
            // ToDictionary throws on a repeated key, so part, pin, net and rail ids must be unique
            // in the logical graph or construction fails.
            PartsById = LogicalGraph.Parts.ToDictionary(static part => part.Id);
            PinsById = LogicalGraph.Pins.ToDictionary(static pin => pin.Id);
            NetsById = LogicalGraph.Nets.ToDictionary(static net => net.Id);
            RailsById = LogicalGraph.Rails.ToDictionary(static rail => rail.Id);
            NetByPinId = BuildPinNetIndex(LogicalGraph);
            // Schema support and per-constraint support come from one assessment, so CompileOne
            // and ValidateMandatorySideConstraints read the same verdict.
            var support = Constraints.AssessSupport();
            ConstraintSetSchemaSupported = support.IsSchemaSupported;
            UnsupportedConstraintIds = support.UnsupportedConstraints
                .Select(static issue => issue.ConstraintId)
                .ToHashSet();
            // Must stay last: validation reads PartsById, NetByPinId and the other properties set
            // above.
            GlobalFindings = ValidateGlobalState(this);
        }

        internal LogicalDesignGraph LogicalGraph { get; }

        internal ConstraintSet Constraints { get; }

        internal Board Board { get; }

        internal IReadOnlyList<SupportClusterLogicalRelationship> Relationships { get; }

        internal IReadOnlyList<SupportClusterPartMaterialization> PartMaterializations { get; }

        internal IReadOnlyList<SupportClusterPinMaterialization> PinMaterializations { get; }

        internal IReadOnlyList<SupportClusterNetMaterialization> NetMaterializations { get; }

        internal Dictionary<DesignPartId, LogicalPartBinding> PartsById { get; }

        internal Dictionary<DesignPinId, LogicalPin> PinsById { get; }

        internal Dictionary<DesignNetId, LogicalNet> NetsById { get; }

        internal Dictionary<DesignRailId, LogicalRail> RailsById { get; }

        internal Dictionary<DesignPinId, DesignNetId> NetByPinId { get; }

        internal bool ConstraintSetSchemaSupported { get; }

        internal HashSet<DesignConstraintId> UnsupportedConstraintIds { get; }

        internal CompilationFindings GlobalFindings { get; }

        /// <summary>
        /// Maps each pin to the net whose endpoint list contains it, matched through the pin id's
        /// underlying value. Endpoints that are not pins are skipped. Dictionary.Add throws if one
        /// pin appears among the endpoints of two nets, or twice in one net. Pins on no net are
        /// simply absent, and callers treat that absence as unconnected or missing.
        /// </summary>
        private static Dictionary<DesignPinId, DesignNetId> BuildPinNetIndex(LogicalDesignGraph graph)
        {
            var pinByEndpointId = graph.Pins.ToDictionary(
                static pin => pin.Id.Value,
                static pin => pin.Id);
            var index = new Dictionary<DesignPinId, DesignNetId>();
            foreach (var net in graph.Nets)
            {
                foreach (var endpointId in net.EndpointIds)
                {
                    if (pinByEndpointId.TryGetValue(endpointId, out var pinId))
                    {
                        index.Add(pinId, net.Id);
                    }
                }
            }
            return index;
        }

        /// <summary>
        /// Board-wide checks whose findings apply to every constraint. All of them are filed as
        /// stale, so any issue here makes every compilation stale.
        /// </summary>
        private static CompilationFindings ValidateGlobalState(CompilerContext context)
        {
            var findings = new CompilationFindings();
            if (!context.LogicalGraph.IsSupportedForQualification)
            {
                findings.AddStale(IssueLogicalGraphUnsupported);
            }
            if (!context.ConstraintSetSchemaSupported)
            {
                findings.AddStale(IssueSourceConstraintUnsupported);
            }

            ValidateCrosswalkBijection(context, findings);
            ValidatePartMaterializations(context, findings);
            ValidatePinMaterializations(context, findings);
            ValidateNetMaterializations(context, findings);
            return findings;
        }

        /// <summary>
        /// The crosswalk must be one-to-one on every key and must cover exactly the logical parts,
        /// pins and nets. References are grouped ignoring case, so "R1" and "r1" count as
        /// duplicates, while net names must differ ordinally. Any violation is reported as a single
        /// non-bijective code.
        /// </summary>
        private static void ValidateCrosswalkBijection(CompilerContext context, CompilationFindings findings)
        {
            var partDuplicates = context.PartMaterializations.GroupBy(static value => value.PartId)
                .Any(static group => group.Count() != 1);
            var partReferenceDuplicates = context.PartMaterializations
                .GroupBy(static value => value.MaterializedReference, StringComparer.OrdinalIgnoreCase)
                .Any(static group => group.Count() != 1);
            var pinDuplicates = context.PinMaterializations.GroupBy(static value => value.PinId)
                .Any(static group => group.Count() != 1);
            var netDuplicates = context.NetMaterializations.GroupBy(static value => value.NetId)
                .Any(static group => group.Count() != 1);
            var netCodeDuplicates = context.NetMaterializations.GroupBy(static value => value.BoardNetCode)
                .Any(static group => group.Count() != 1);
            var netNameDuplicates = context.NetMaterializations
                .GroupBy(static value => value.MaterializedNetName, StringComparer.Ordinal)
                .Any(static group => group.Count() != 1);

            var logicalParts = context.LogicalGraph.Parts.Select(static value => value.Id).ToHashSet();
            var logicalPins = context.LogicalGraph.Pins.Select(static value => value.Id).ToHashSet();
            var logicalNets = context.LogicalGraph.Nets.Select(static value => value.Id).ToHashSet();
            var materializedParts = context.PartMaterializations.Select(static value => value.PartId).ToHashSet();
            var materializedPins = context.PinMaterializations.Select(static value => value.PinId).ToHashSet();
            var materializedNets = context.NetMaterializations.Select(static value => value.NetId).ToHashSet();

            var corrupt = partDuplicates || partReferenceDuplicates || pinDuplicates || netDuplicates
                || netCodeDuplicates || netNameDuplicates
                || !logicalParts.SetEquals(materializedParts)
                || !logicalPins.SetEquals(materializedPins)
                || !logicalNets.SetEquals(materializedNets);
            if (corrupt) findings.AddStale(IssueMaterializationCrosswalkNonBijective);
        }

        /// <summary>
        /// Checks each part mapping against its logical part's footprint hash and against the board
        /// footprints.
        /// </summary>
        private static void ValidatePartMaterializations(CompilerContext context, CompilationFindings findings)
        {
            foreach (var materialization in context.PartMaterializations)
            {
                if (!context.PartsById.TryGetValue(materialization.PartId, out var part))
                {
                    findings.AddStale(IssueMaterializationCrosswalkNonBijective);
                    continue;
                }

                if (!materialization.VerifiedFootprintContentHash.IsKnown
                    || materialization.VerifiedFootprintContentHash != part.FootprintArtifact.ContentHash)
                {
                    findings.AddStale(IssueMaterializationFootprintHashMismatch);
                }

                // Called only for the findings it records (footprint missing, ambiguous, or
                // reference and library mismatches); the footprint itself is not needed here.
                _ = GetFootprint(context, materialization, findings);
            }
        }

        /// <summary>
        /// Each mapped pin must agree with its logical pin on the pad key. The pads with that
        /// number on the owning part's footprint must carry the board net code of the pin's net.
        /// </summary>
        private static void ValidatePinMaterializations(CompilerContext context, CompilationFindings findings)
        {
            foreach (var materialization in context.PinMaterializations)
            {
                if (!context.PinsById.TryGetValue(materialization.PinId, out var pin)
                    || !string.Equals(materialization.FootprintPadKey, pin.FootprintPadKey, StringComparison.Ordinal))
                {
                    findings.AddStale(IssueMaterializationCrosswalkNonBijective);
                    continue;
                }

                var partMaterialization = GetPartMaterialization(context, pin.PartId, findings);
                if (partMaterialization is null) continue;
                var footprint = GetFootprint(context, partMaterialization, findings);
                if (footprint is null) continue;

                var pads = footprint.Pads
                    .Where(pad => string.Equals(pad.Number, pin.FootprintPadKey, StringComparison.Ordinal))
                    .ToArray();
                if (pads.Length == 0)
                {
                    findings.AddStale(IssueMaterializationPadMissing);
                    continue;
                }

                // A connected pin needs every matching pad on its net's board code. A pin absent
                // from the net index must have only pads with code 0, which is read here as no
                // net.
                if (context.NetByPinId.TryGetValue(pin.Id, out var netId))
                {
                    if (GetNetMaterialization(context, netId, findings) is { } net
                        && pads.Any(pad => pad.NetCode != net.BoardNetCode))
                    {
                        findings.AddStale(IssueMaterializationPadNetMismatch);
                    }
                }
                else
                {
                    if (pads.Any(pad => pad.NetCode != 0))
                    {
                        findings.AddStale(IssueMaterializationPadNetMismatch);
                    }
                }
            }
        }

        /// <summary>
        /// Each net mapping needs a logical net and a positive board code. The board lookups by
        /// code and by name must return the same net, and its name must match the mapped name
        /// ordinally.
        /// </summary>
        private static void ValidateNetMaterializations(CompilerContext context, CompilationFindings findings)
        {
            foreach (var materialization in context.NetMaterializations)
            {
                if (!context.NetsById.ContainsKey(materialization.NetId)
                    || materialization.BoardNetCode <= 0)
                {
                    findings.AddStale(IssueMaterializationCrosswalkNonBijective);
                    continue;
                }
                var byCode = context.Board.Nets.GetByCode(materialization.BoardNetCode);
                var byName = context.Board.Nets.GetByName(materialization.MaterializedNetName);
                if (byCode is null || byName is null || byCode != byName
                    || !string.Equals(byCode.Name, materialization.MaterializedNetName, StringComparison.Ordinal))
                {
                    findings.AddStale(IssueMaterializationNetMismatch);
                }
            }
        }
    }

    /// <summary>
    /// Sets of issue codes split by severity; adding the same code twice has no effect. Stale
    /// outranks ambiguous when CompileOne picks a state.
    /// </summary>
    private sealed class CompilationFindings
    {
        private readonly HashSet<string> _ambiguous = new(StringComparer.Ordinal);
        private readonly HashSet<string> _stale = new(StringComparer.Ordinal);

        internal bool HasAmbiguous => _ambiguous.Count != 0;

        internal bool HasStale => _stale.Count != 0;

        internal bool HasIssues => HasAmbiguous || HasStale;

        internal void AddAmbiguous(string issueCode)
        {
            _ambiguous.Add(issueCode);
        }

        internal void AddStale(string issueCode)
        {
            _stale.Add(issueCode);
        }

        internal void Merge(CompilationFindings other)
        {
            foreach (var value in other._ambiguous)
            {
                _ambiguous.Add(value);
            }

            foreach (var value in other._stale)
            {
                _stale.Add(value);
            }
        }

        /// <summary>
        /// Returns stale and ambiguous codes as one ordinally sorted list, so the output is stable
        /// regardless of the order checks ran in. The severity of each code is not kept; it is
        /// reflected only in the state.
        /// </summary>
        internal System.Collections.ObjectModel.ReadOnlyCollection<string> FreezeIssueCodes()
        {
            return Array.AsReadOnly(_ambiguous
                .Concat(_stale)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(static value => value, StringComparer.Ordinal)
                .ToArray());
        }
    }

    /// <summary>
    /// Starts from a copy of the global findings, then checks the source constraint and its single
    /// relationship. Building runs only when both exist, and any recorded issue discards the built
    /// constraint. Example: no global issues, source present, no relationship gives state
    /// "ambiguous" with ["relationship-missing"]. If the source were also missing, the state would
    /// be "stale" with both codes.
    /// </summary>
    private static SupportClusterConstraintCompilation CompileOne(
        CompilerContext context,
        DesignConstraintId constraintId)
    {
        var findings = new CompilationFindings();
        findings.Merge(context.GlobalFindings);
        // SingleOrDefault throws if the constraint set holds two constraints with this id.
        var source = context.Constraints.Constraints
            .SingleOrDefault(constraint => constraint.Id == constraintId);
        if (source is null)
        {
            findings.AddStale(IssueSourceConstraintMissing);
        }
        else if (!context.ConstraintSetSchemaSupported
            || context.UnsupportedConstraintIds.Contains(source.Id))
        {
            findings.AddStale(IssueSourceConstraintUnsupported);
        }

        var relationships = context.Relationships
            .Where(relationship => relationship.ConstraintId == constraintId)
            .ToArray();
        if (relationships.Length == 0)
        {
            findings.AddAmbiguous(IssueRelationshipMissing);
        }
        else if (relationships.Length > 1)
        {
            findings.AddAmbiguous(IssueRelationshipDuplicate);
        }

        // Zero or several relationships leave this null, which skips both validation and building
        // below.
        var relationship = relationships.Length == 1 ? relationships[0] : null;
        if (source is not null && relationship is not null)
        {
            ValidateSourceAndRelationship(context, source, relationship, findings);
        }

        // Building still runs after validation has recorded issues, so participant-level findings
        // are added too and the issue list is fuller; the result is then dropped.
        SupportClusterConstraint? constraint = null;
        if (source is not null && relationship is not null)
        {
            constraint = BuildConstraint(context, source, relationship, findings);
        }

        if (findings.HasIssues)
        {
            constraint = null;
        }

        // State priority is stale, then ambiguous, then resolved. "resolved" is reachable only
        // when no finding of either kind exists.
        var state = "resolved";
        if (findings.HasStale)
        {
            state = "stale";
        }
        else if (findings.HasAmbiguous)
        {
            state = "ambiguous";
        }

        return new SupportClusterConstraintCompilation(
            constraintId,
            state,
            constraint,
            findings.FreezeIssueCodes());
    }

    /// <summary>
    /// Cross-checks the source constraint against the relationship: cluster kind, presence of all
    /// logical ids, the same set of referenced ids, a recognized side, and agreement with any
    /// mandatory side constraints on the participants.
    /// </summary>
    private static void ValidateSourceAndRelationship(
        CompilerContext context,
        DesignConstraint source,
        SupportClusterLogicalRelationship relationship,
        CompilationFindings findings)
    {
        var sourceKind = SourceClusterKind(source);
        if (sourceKind is null || !string.Equals(sourceKind, relationship.Kind, StringComparison.Ordinal))
        {
            findings.AddStale(IssueSourceConstraintKindMismatch);
        }

        // The return rail is optional and is checked only when present; every other id, including
        // each participant and pin, must be known.
        if (!relationship.AnchorPartId.IsKnown
            || !relationship.ReturnNetId.IsKnown
            || (relationship.ReturnRailId is { IsKnown: false })
            || relationship.Participants.Any(static participant => !participant.PartId.IsKnown)
            || relationship.Participants.SelectMany(static participant => participant.Pins)
                .Any(static pin => !pin.PinId.IsKnown))
        {
            findings.AddStale(IssueLogicalIdMissing);
        }

        // Both censuses are sets of raw ids. Example: a source targeting anchor U1 with related C1
        // and GND fails if the relationship also reaches a pin or net the source does not list.
        var sourceCensus = SourceCensus(source);
        var relationshipCensus = RelationshipCensus(context, relationship, findings);
        if (!sourceCensus.SetEquals(relationshipCensus))
        {
            findings.AddStale(IssueSourceParticipantCensusMismatch);
        }

        if (!SupportClusterPlacementV1.IsKnownSide(relationship.Side))
        {
            findings.AddAmbiguous(IssueSideAmbiguous);
        }

        ValidateMandatorySideConstraints(context, relationship, findings);
    }

    /// <summary>
    /// Builds every participant, then checks the return rail and the anchor side. It returns null
    /// if the shared findings hold any issue, including ones from earlier validation, or if a
    /// participant was dropped. A constructor ArgumentException is reported as an incomplete
    /// oscillator loop for oscillator relationships and as an invalid shape otherwise.
    /// </summary>
    private static SupportClusterConstraint? BuildConstraint(
        CompilerContext context,
        DesignConstraint source,
        SupportClusterLogicalRelationship relationship,
        CompilationFindings findings)
    {
        var participants = new List<SupportClusterParticipant>(relationship.Participants.Count);
        foreach (var participant in relationship.Participants)
        {
            if (BuildParticipant(context, participant, findings) is { } built)
            {
                participants.Add(built);
            }
        }

        ValidateReturnRail(context, relationship, findings);
        ValidateAnchorSide(context, relationship, findings);

        if (findings.HasIssues || participants.Count != relationship.Participants.Count)
        {
            return null;
        }

        try
        {
            return new SupportClusterConstraint(
                source.Id,
                source.Applicability,
                source.Strength,
                relationship.Kind,
                relationship.AnchorPartId,
                relationship.Side,
                participants,
                relationship.ReturnNetId,
                relationship.ReturnRailId);
        }
        catch (ArgumentException)
        {
            findings.AddAmbiguous(relationship.Kind == "oscillator"
                ? IssueOscillatorLoopIncomplete
                : IssueRelationshipShapeInvalid);
            return null;
        }
    }

    /// <summary>
    /// Resolves the participant's part, materialization and board footprint, then binds each of its
    /// pins to a pad. Because findings are shared, any earlier issue also makes this return null,
    /// but pad bindings are still attempted so their findings are recorded.
    /// </summary>
    private static SupportClusterParticipant? BuildParticipant(
        CompilerContext context,
        SupportClusterLogicalParticipant participant,
        CompilationFindings findings)
    {
        if (!context.PartsById.TryGetValue(participant.PartId, out var part))
        {
            findings.AddStale(IssueLogicalIdMissing);
            return null;
        }

        var partMaterialization = GetPartMaterialization(context, participant.PartId, findings);
        if (partMaterialization is null) return null;
        var footprint = GetFootprint(context, partMaterialization, findings);
        if (footprint is null) return null;
        // Repeats the global hash check on the participant's own mapping; the code is stored once,
        // since findings are sets.
        if (!partMaterialization.VerifiedFootprintContentHash.IsKnown
            || partMaterialization.VerifiedFootprintContentHash != part.FootprintArtifact.ContentHash)
        {
            findings.AddStale(IssueMaterializationFootprintHashMismatch);
        }

        var padBindings = new List<SupportClusterPadBinding>(participant.Pins.Count);
        foreach (var pinRole in participant.Pins)
        {
            if (BuildPadBinding(context, participant.PartId, footprint, pinRole, findings) is { } built)
            {
                padBindings.Add(built);
            }
        }

        if (findings.HasIssues || padBindings.Count != participant.Pins.Count)
        {
            return null;
        }

        try
        {
            return new SupportClusterParticipant(
                participant.PartId,
                footprint.Reference,
                partMaterialization.VerifiedFootprintContentHash,
                participant.Role,
                padBindings);
        }
        catch (ArgumentException)
        {
            findings.AddAmbiguous(IssueRelationshipShapeInvalid);
            return null;
        }
    }

    /// <summary>
    /// Binds one logical pin to a materialized pad and net name. An owner mismatch is recorded but
    /// checking continues. A pin with no net, or no pin or net mapping, stops early because the
    /// later checks need them.
    /// </summary>
    private static SupportClusterPadBinding? BuildPadBinding(
        CompilerContext context,
        DesignPartId participantId,
        Footprint footprint,
        SupportClusterLogicalPinRole pinRole,
        CompilationFindings findings)
    {
        if (!context.PinsById.TryGetValue(pinRole.PinId, out var logicalPin))
        {
            findings.AddStale(IssueLogicalIdMissing);
            return null;
        }
        if (logicalPin.PartId != participantId)
        {
            findings.AddStale(IssueLogicalPinOwnerMismatch);
        }
        if (!context.NetByPinId.TryGetValue(pinRole.PinId, out var netId))
        {
            findings.AddStale(IssueLogicalPinNetMissing);
            return null;
        }

        var pinMaterialization = GetPinMaterialization(context, pinRole.PinId, findings);
        var netMaterialization = GetNetMaterialization(context, netId, findings);
        if (pinMaterialization is null || netMaterialization is null) return null;
        if (!string.Equals(pinMaterialization.FootprintPadKey, logicalPin.FootprintPadKey, StringComparison.Ordinal))
        {
            findings.AddStale(IssueMaterializationCrosswalkNonBijective);
        }

        // Every pad whose number equals the pin's pad key must sit on the net's board code; a
        // footprint may have several such pads.
        var pads = footprint.Pads
            .Where(pad => string.Equals(pad.Number, logicalPin.FootprintPadKey, StringComparison.Ordinal))
            .ToArray();
        if (pads.Length == 0)
        {
            findings.AddStale(IssueMaterializationPadMissing);
        }
        else if (pads.Any(pad => pad.NetCode != netMaterialization.BoardNetCode))
        {
            findings.AddStale(IssueMaterializationPadNetMismatch);
        }

        // Returns null whenever the shared findings hold any issue, even one unrelated to this
        // pin.
        if (findings.HasIssues) return null;
        try
        {
            return new SupportClusterPadBinding(
                pinRole.PinId,
                logicalPin.FootprintPadKey,
                netId,
                netMaterialization.MaterializedNetName,
                pinRole.Role);
        }
        catch (ArgumentException)
        {
            findings.AddAmbiguous(IssueRelationshipShapeInvalid);
            return null;
        }
    }

    /// <summary>
    /// The return net must exist. If a return rail is given, it must exist and carry that same net.
    /// </summary>
    private static void ValidateReturnRail(
        CompilerContext context,
        SupportClusterLogicalRelationship relationship,
        CompilationFindings findings)
    {
        if (!context.NetsById.ContainsKey(relationship.ReturnNetId))
        {
            findings.AddStale(IssueLogicalIdMissing);
        }
        if (relationship.ReturnRailId is not { } railId) return;
        if (!context.RailsById.TryGetValue(railId, out var rail))
        {
            findings.AddStale(IssueLogicalIdMissing);
            return;
        }
        if (rail.NetId != relationship.ReturnNetId)
        {
            findings.AddStale(IssueReturnRailNetMismatch);
        }
    }

    /// <summary>
    /// Compares the anchor footprint's board side with the relationship's side. The anchor's
    /// mapping and footprint are found the same way as the participants', so missing or ambiguous
    /// matches are recorded through those helpers.
    /// </summary>
    private static void ValidateAnchorSide(
        CompilerContext context,
        SupportClusterLogicalRelationship relationship,
        CompilationFindings findings)
    {
        var materialization = GetPartMaterialization(context, relationship.AnchorPartId, findings);
        if (materialization is null) return;
        if (GetFootprint(context, materialization, findings) is not { } footprint)
        {
            return;
        }

        // Any side other than Front maps to "back"; the relationship side must use exactly these
        // lowercase strings to match.
        var materializedSide = footprint.Side == BoardSide.Front
            ? "front"
            : "back";
        if (!string.Equals(materializedSide, relationship.Side, StringComparison.Ordinal))
        {
            findings.AddStale(IssueMaterializationSideMismatch);
        }
    }

    /// <summary>
    /// Applies mandatory side constraints whose census shares an id with a participant part; parts
    /// that are not participants are not matched. A single required side must equal the
    /// relationship side. Otherwise a non-empty allowed list must contain it, and empty lists
    /// impose nothing. Example: required ["back"] with side "front" is a stale mismatch, while two
    /// required values are ambiguous.
    /// </summary>
    private static void ValidateMandatorySideConstraints(
        CompilerContext context,
        SupportClusterLogicalRelationship relationship,
        CompilationFindings findings)
    {
        var relationshipParts = relationship.Participants
            .Select(static participant => participant.PartId.Value)
            .ToHashSet();
        foreach (var constraint in context.Constraints.Constraints.Where(static item =>
            string.Equals(item.Kind, "side", StringComparison.Ordinal)
            && string.Equals(item.Applicability, "mandatory", StringComparison.Ordinal)))
        {
            var census = SourceCensus(constraint);
            if (!census.Overlaps(relationshipParts)) continue;
            // Support is read per constraint from UnsupportedConstraintIds; schema-level support
            // is not consulted here.
            if (context.UnsupportedConstraintIds.Contains(constraint.Id))
            {
                findings.AddStale(IssueParticipantSideConstraintUnsupported);
                continue;
            }

            var required = constraint.Payload.RequiredValues;
            var allowed = constraint.Payload.AllowedValues;
            if (required.Concat(allowed).Any(static value =>
                    !SupportClusterPlacementV1.IsKnownSide(value))
                || required.Count > 1)
            {
                findings.AddAmbiguous(IssueSideAmbiguous);
            }
            else if ((required.Count == 1 && !string.Equals(
                        required[0],
                        relationship.Side,
                        StringComparison.Ordinal))
                || (required.Count == 0 && allowed.Count > 0 && !allowed.Contains(
                        relationship.Side,
                        StringComparer.Ordinal)))
            {
                findings.AddStale(IssueParticipantSideConstraintMismatch);
            }
        }
    }

    /// <summary>
    /// Gathers every id the relationship reaches, as raw values so part, pin, net and rail ids can
    /// share one set with the source census. It adds the net of each participant pin and records a
    /// pin without a net as stale.
    /// </summary>
    private static HashSet<StableDesignId> RelationshipCensus(
        CompilerContext context,
        SupportClusterLogicalRelationship relationship,
        CompilationFindings findings)
    {
        var ids = new HashSet<StableDesignId>
        {
            relationship.AnchorPartId.Value,
            relationship.ReturnNetId.Value,
        };
        if (relationship.ReturnRailId is { } rail) ids.Add(rail.Value);
        foreach (var participant in relationship.Participants)
        {
            ids.Add(participant.PartId.Value);
            foreach (var pinRole in participant.Pins)
            {
                ids.Add(pinRole.PinId.Value);
                if (context.NetByPinId.TryGetValue(pinRole.PinId, out var netId))
                {
                    ids.Add(netId.Value);
                }
                else
                {
                    findings.AddStale(IssueLogicalPinNetMissing);
                }
            }
        }
        return ids;
    }

    /// <summary>
    /// The ids a constraint names: its targets, an optional reference id and all related ids.
    /// </summary>
    private static HashSet<StableDesignId> SourceCensus(DesignConstraint source)
    {
        var ids = source.Targets.ToHashSet();
        if (source.Payload.ReferenceId is { } reference) ids.Add(reference);
        ids.UnionWith(source.Payload.RelatedIds);
        return ids;
    }

    /// <summary>
    /// Linear scan of the part crosswalk. No match is stale "part missing", more than one is stale
    /// non-bijective, and both return null.
    /// </summary>
    private static SupportClusterPartMaterialization? GetPartMaterialization(
        CompilerContext context,
        DesignPartId partId,
        CompilationFindings findings)
    {
        var matches = context.PartMaterializations.Where(binding => binding.PartId == partId).ToArray();
        if (matches.Length == 0)
        {
            findings.AddStale(IssueMaterializationPartMissing);
            return null;
        }
        if (matches.Length > 1)
        {
            findings.AddStale(IssueMaterializationCrosswalkNonBijective);
            return null;
        }
        return matches[0];
    }

    /// <summary>
    /// Same rule as GetPartMaterialization, applied to pin mappings.
    /// </summary>
    private static SupportClusterPinMaterialization? GetPinMaterialization(
        CompilerContext context,
        DesignPinId pinId,
        CompilationFindings findings)
    {
        var matches = context.PinMaterializations.Where(binding => binding.PinId == pinId).ToArray();
        if (matches.Length == 0)
        {
            findings.AddStale(IssueMaterializationPinMissing);
            return null;
        }
        if (matches.Length > 1)
        {
            findings.AddStale(IssueMaterializationCrosswalkNonBijective);
            return null;
        }
        return matches[0];
    }

    /// <summary>
    /// Same rule as GetPartMaterialization, applied to net mappings.
    /// </summary>
    private static SupportClusterNetMaterialization? GetNetMaterialization(
        CompilerContext context,
        DesignNetId netId,
        CompilationFindings findings)
    {
        var matches = context.NetMaterializations.Where(binding => binding.NetId == netId).ToArray();
        if (matches.Length == 0)
        {
            findings.AddStale(IssueMaterializationNetMissing);
            return null;
        }
        if (matches.Length > 1)
        {
            findings.AddStale(IssueMaterializationCrosswalkNonBijective);
            return null;
        }
        return matches[0];
    }

    /// <summary>
    /// Finds the board footprint whose reference matches the mapping ignoring case. Several matches
    /// are ambiguous and return null. A single match is returned even when its reference differs in
    /// case or its library id differs, and those differences are recorded as stale.
    /// </summary>
    private static Footprint? GetFootprint(
        CompilerContext context,
        SupportClusterPartMaterialization materialization,
        CompilationFindings findings)
    {
        var matches = context.Board.Footprints
            .Where(footprint => string.Equals(
                footprint.Reference,
                materialization.MaterializedReference,
                StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (matches.Length == 0)
        {
            findings.AddStale(IssueMaterializationFootprintMissing);
            return null;
        }
        if (matches.Length > 1)
        {
            findings.AddAmbiguous(IssueMaterializationPartAmbiguous);
            return null;
        }

        var footprint = matches[0];
        if (!string.Equals(footprint.Reference, materialization.MaterializedReference, StringComparison.Ordinal))
        {
            findings.AddStale(IssueMaterializationReferenceMismatch);
        }
        if (!string.Equals(
                footprint.LibraryId,
                materialization.MaterializedFootprintLibraryId,
                StringComparison.Ordinal))
        {
            findings.AddStale(IssueMaterializationLibraryIdMismatch);
        }
        return footprint;
    }

    /// <summary>
    /// Decoupling constraints are always eligible; electrical constraints are eligible only with
    /// the oscillator marker.
    /// </summary>
    private static bool IsEligibleSource(DesignConstraint constraint)
        => string.Equals(
               constraint.Kind,
               "decoupling",
               StringComparison.Ordinal)
           || IsOscillatorSource(constraint);

    /// <summary>
    /// Maps a source constraint to the cluster kind its relationship must declare, or null for an
    /// ineligible constraint, which ValidateSourceAndRelationship reports as a kind mismatch.
    /// </summary>
    private static string? SourceClusterKind(DesignConstraint constraint)
    {
        if (string.Equals(constraint.Kind, "decoupling", StringComparison.Ordinal))
        {
            return "decoupling";
        }

        if (!IsOscillatorSource(constraint))
        {
            return null;
        }
        return "oscillator";
    }

    /// <summary>
    /// Requires both the electrical kind and the oscillator marker among the required values,
    /// compared ordinally.
    /// </summary>
    private static bool IsOscillatorSource(DesignConstraint constraint)
        => string.Equals(constraint.Kind, "electrical", StringComparison.Ordinal)
           && constraint.Payload.RequiredValues.Contains(
               OscillatorRequiredValue,
               StringComparer.Ordinal);
}
