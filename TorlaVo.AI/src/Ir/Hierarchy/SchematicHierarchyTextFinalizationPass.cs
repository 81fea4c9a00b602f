/*
 * Runs a final text-deconfliction stage over every distinct physical screen reachable from a root
 * schematic, treating the whole hierarchy as one transaction. BuildInventory walks the sheets
 * depth-first and collects each screen once, together with all of its occurrence paths. Apply then
 * snapshots each screen's text state, UUID ordinal, serialized payload hash and pin-to-net
 * partition before strict preparation runs. A root-level readability probe decides whether any
 * screen needs a bounded terminal repair. Shared implicated screens, residual text/wire failures,
 * incomplete evidence or changed connectivity abort with an abstention exception, which restores
 * every snapshot before it is rethrown.
 */
using System.Collections.Immutable;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.DesignQuality.Readability;
using TorlaVo.Core.Erc;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Hierarchy;

/// <summary>Strict post-recursion physical-screen text finalization.</summary>
internal static class SchematicHierarchyTextFinalizationPass
{
    /// <summary>
    /// Passed as the prefix to StableIdentityHash.Create for the before and after hierarchy
    /// identities, so they start from a different prefix than the policy hash.
    /// </summary>
    private const string HierarchyIdentityPrefix =
        "schematic-hierarchy-payload-sha256/v1:";

    /// <summary>
    /// Prefix for the hash built in CapturePolicyIdentity.
    /// </summary>
    private const string PolicyIdentityPrefix =
        "schematic-hierarchy-text-finalizer-policy-sha256/v1:";

    /// <summary>
    /// Accumulator used only inside BuildInventory, so a screen reached through several sheets
    /// gathers every path before being frozen into a PhysicalTarget.
    /// </summary>
    private sealed record MutablePhysicalTarget
    {
        public List<string> OccurrencePaths { get; } = [];
    }

    /// <summary>
    /// One distinct Schematic object with its ordinally sorted occurrence paths; a length above one
    /// means several sheets reuse this screen.
    /// </summary>
    private sealed record PhysicalTarget(
        Schematic Schematic,
        ImmutableArray<string> OccurrencePaths);

    /// <summary>
    /// Everything needed to verify or roll back one screen: the text snapshot for Restore, the UUID
    /// session and its captured ordinal for RestoreOrdinal, the hash of the screen serialized
    /// before any change, and its pin partition before any change.
    /// </summary>
    private sealed record TargetTransaction(
        PhysicalTarget Target,
        SchematicTextDeconflictionTransactionSnapshot Snapshot,
        SchematicUuidSession Uuids,
        long UuidOrdinal,
        string BeforePayloadSha256,
        ConnectivitySnapshot BeforeConnectivity);

    /// <summary>
    /// Row hashed by HierarchyIdentity; before and after rows carry the same UUIDs and paths in the
    /// same order, so the two identities can differ only through payload hashes.
    /// </summary>
    private sealed record HierarchyPayload(
        Guid SchematicUuid,
        ImmutableArray<string> OccurrencePaths,
        string PayloadHash);

    /// <summary>
    /// Identifies a pin by its owning symbol id and pin number; this is the key of connectivity
    /// snapshots.
    /// </summary>
    private readonly record struct PinKey(Guid SymbolId, string PinNumber);

    /// <summary>
    /// Net name per pin, or null for a pin the net graph reports as unconnected.
    /// </summary>
    private sealed record ConnectivitySnapshot(
        Dictionary<PinKey, string?> Pins);

    /// <summary>
    /// Overload that takes every collaborator from the build runtime and supplies a fixed
    /// serializer identity string.
    /// </summary>
    internal static SchematicHierarchyTextFinalizationResult Apply(
        Schematic root,
        List<string> warnings,
        SchematicCompilerBuildRuntime runtime)
    {
        return Apply(
            root,
            warnings,
            runtime.TextProfile,
            runtime.CreateUuidSession,
            runtime.Authority,
            runtime.StableIdentity,
            runtime.UuidPolicyIdentity,
            runtime.UuidSourceIdentity,
            "kicad-sch-serializer/pcba-core-v1",
            runtime.CancellationToken);
    }

    internal static SchematicHierarchyTextFinalizationResult Apply(
        Schematic root,
        List<string> warnings,
        SchematicTextPostprocessSnapshot textProfile,
        Func<string, SchematicUuidSession> createUuidSession,
        SchematicCompilerRuntimeAuthority runtimeAuthority,
        string runtimeIdentity,
        string uuidPolicyIdentity,
        string uuidSourceIdentity,
        string serializerIdentity,
        CancellationToken cancellationToken)
    {
        // All guards run before anything is read or mutated, so a bad argument leaves the
        // hierarchy untouched.
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(warnings);
        ArgumentNullException.ThrowIfNull(textProfile);
        ArgumentNullException.ThrowIfNull(createUuidSession);
        // The identity strings must be non-blank because they are copied into the result or hashed
        // into the hierarchy identities.
        ArgumentException.ThrowIfNullOrWhiteSpace(runtimeIdentity);
        ArgumentException.ThrowIfNullOrWhiteSpace(uuidPolicyIdentity);
        ArgumentException.ThrowIfNullOrWhiteSpace(uuidSourceIdentity);
        ArgumentException.ThrowIfNullOrWhiteSpace(serializerIdentity);
        cancellationToken.ThrowIfCancellationRequested();

        // The inventory is built first; it throws on missing UUIDs, cycles, duplicate paths,
        // unsynchronized sheet properties or reused UUIDs before any screen is changed.
        var targets = BuildInventory(root);

        // The preflight also runs before any mutation: the scene build must be complete and must
        // report no scope exclusions.
        RequireCompletePreflight(SchematicReadabilityCandidateProbe.BuildScene(root));
        var policyIdentity = CapturePolicyIdentity();
        // ToArray forces every snapshot to be taken up front, before preparation touches any
        // screen. The session key embeds the zero-padded inventory index, e.g. the first screen
        // with UUID X gets "hierarchy.text-finalize.screen.0000.X".
        var transactions = targets.Select((target, index) =>
        {
            var uuids = createUuidSession(
                string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"hierarchy.text-finalize.screen.{index:D4}.{target.Schematic.Uuid:D}"));
            // Serialized before mutation; its SHA-256 becomes the before payload hash.
            var payload = KicadSchSerializer.Serialize(target.Schematic);
            return new TargetTransaction(
                target,
                SchematicTextDeconflictionTransactionSnapshot.Capture(
                    target.Schematic,
                    warnings),
                uuids,
                uuids.CaptureOrdinal(),
                PayloadSha256(payload),
                CaptureConnectivity(target.Schematic));
        }).ToArray();

        // Hashes the serializer identity and every screen's UUID, paths and before hash, in
        // inventory order.
        var beforeIdentity = HierarchyIdentity(
            serializerIdentity,
            transactions.Select(transaction => new HierarchyPayload(
                transaction.Target.Schematic.Uuid,
                transaction.Target.OccurrencePaths,
                transaction.BeforePayloadSha256)));

        // Everything inside the try may mutate screens, warnings or UUID sessions; the catch
        // undoes all of it.
        try
        {
            // Strict preparation runs on every screen, whether or not it has failures, each with
            // its own UUID session.
            foreach (var transaction in transactions)
            {
                cancellationToken.ThrowIfCancellationRequested();
                TextDeconflictionPass.ApplyStrictPreparation(
                    transaction.Target.Schematic,
                    warnings,
                    textProfile,
                    transaction.Uuids,
                    cancellationToken);
            }

            // Probes the whole root after preparation; attempts starts at 1 to count this probe.
            var before = RequireComplete(SchematicReadabilityCandidateProbe.Evaluate(root));
            var attempts = 1;
            // Keyed by object identity, matching how the inventory distinguishes screens.
            var boundedRepairs = new Dictionary<Schematic, SchematicTextDeconflictionResult>(
                ReferenceEqualityComparer.Instance);
            // Screens owning at least one failing text/wire, text/text or text/body occurrence.
            var implicatedPhysicalTargets = ImplicatedTargets(before, targets);
            // Screens with a pending lateral style repair are added even when the probe shows no
            // failure for them.
            foreach (var target in targets.Where(target =>
                         SchematicReadabilityFieldPairDeconflictionPass
                             .HasPendingLateralStyleRepair(target.Schematic)))
            {
                implicatedPhysicalTargets.Add(target);
            }

            // Stays PreparedClean, with current equal to the first probe, when no screen is
            // implicated.
            var mode = SchematicHierarchyTextFinalizationMode.PreparedClean;
            var current = before;
            if (implicatedPhysicalTargets.Count > 0)
            {
                // A screen reached through more than one occurrence path cannot be repaired for
                // one path without changing the others, so any implicated shared screen aborts the
                // whole run and the catch rolls everything back.
                var shared = implicatedPhysicalTargets.FirstOrDefault(
                    static target => target.OccurrencePaths.Length > 1);
                if (shared is not null)
                {
                    throw new SchematicTextDeconflictionAbstentionException(
                        SchematicTextDeconflictionAbstentionKind
                            .CandidateBudgetExhausted,
                        "Strict hierarchy finalization cannot mutate shared physical screen " +
                        shared.Schematic.Uuid.ToString("D") +
                        " independently for its " +
                        shared.OccurrencePaths.Length.ToString(System.Globalization.CultureInfo
                            .InvariantCulture) +
                        " occurrence paths; occurrence-aware materialization is deferred to S2.");
                }

                // Repairs run in inventory (postorder) order, filtered to implicated screens; each
                // has exactly one occurrence path here, so OccurrencePaths[0] is its only path.
                mode = SchematicHierarchyTextFinalizationMode.BoundedRepair;
                foreach (var target in transactions.Select(transaction => transaction.Target)
                    .Where(implicatedPhysicalTargets.Contains))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var beforeScreen = KicadSchSerializer.Serialize(target.Schematic);
                    var repair = TextDeconflictionPass.ApplyStrictTerminal(
                        target.Schematic,
                        warnings,
                        cancellationToken,
                        beforeScreen,
                        target.OccurrencePaths[0],
                        false);
                    boundedRepairs.Add(target.Schematic, repair);
                    // Each repair reports its own full-scene probe count. Example: two repairs
                    // using 3 and 2 probes give 1 + 3 + 2, and the re-probe below brings attempts
                    // to 7.
                    attempts += repair.FullSceneProbeCount;
                }

                current = RequireComplete(SchematicReadabilityCandidateProbe.Evaluate(root));
                attempts++;
            }

            // Only residual text/wire failures are fatal; remaining text/text or text/body
            // failures are reported through the rule census instead.
            var textWireFailures = FailureCount(current.TextWireRule);
            if (textWireFailures != 0)
            {
                throw new SchematicTextDeconflictionAbstentionException(
                    SchematicTextDeconflictionAbstentionKind
                        .UnsupportedResponsibleSubject,
                    "Strict hierarchy finalization retained " +
                    textWireFailures.ToString(System.Globalization.CultureInfo
                        .InvariantCulture) +
                    " occurrence-qualified text/wire failure(s) outside the bounded producer's " +
                    "supported subjects.");
            }

            // Every screen is checked, not only repaired ones, because strict preparation also
            // mutated all of them.
            foreach (var transaction in transactions)
            {
                RequireConnectivityUnchanged(
                    transaction.BeforeConnectivity,
                    CaptureConnectivity(transaction.Target.Schematic),
                    transaction.Target.Schematic.Uuid);
            }

            // boundedResult is left at its default when no terminal repair ran on that screen.
            var results = transactions.Select(transaction =>
            {
                var afterScreen = KicadSchSerializer.Serialize(
                    transaction.Target.Schematic);
                boundedRepairs.TryGetValue(
                    transaction.Target.Schematic,
                    out var boundedResult);
                return new SchematicHierarchyTextTargetResult(
                    transaction.Target.Schematic.Uuid,
                    transaction.Target.OccurrencePaths,
                    transaction.BeforePayloadSha256,
                    PayloadSha256(afterScreen),
                    boundedResult);
            }).ToImmutableArray();
            var afterIdentity = HierarchyIdentity(
                serializerIdentity,
                results.Select(result => new HierarchyPayload(
                    result.SchematicUuid,
                    result.OccurrencePaths,
                    result.AfterPayloadSha256)));
            // Because the identities hash payloads, a BoundedRepair run whose screens serialize
            // byte-identically still reports CleanUnchanged.
            var outcome =
                string.Equals(beforeIdentity, afterIdentity, StringComparison.Ordinal)
                    ? SchematicTextDeconflictionOutcome.CleanUnchanged
                    : SchematicTextDeconflictionOutcome.Repaired;

            // Carries the evidence from both the first and final probes; sheet and text counts
            // come from the final scene.
            return new SchematicHierarchyTextFinalizationResult(
                outcome,
                mode,
                runtimeAuthority,
                runtimeIdentity,
                uuidPolicyIdentity,
                uuidSourceIdentity,
                serializerIdentity,
                textProfile.StableIdentity,
                policyIdentity,
                beforeIdentity,
                afterIdentity,
                results,
                before.Evidence,
                current.Evidence,
                BuildRuleCensus(current),
                current.Build.Scene.Sheets.Length,
                current.Build.Scene.Texts.Length,
                attempts);
        }
        catch
        {
            // Catches every exception, cancellation included, and walks the transactions
            // backwards, undoing the last-captured screen first, then rethrows the original
            // exception.
            for (var index = transactions.Length - 1; index >= 0; index--)
            {
                var transaction = transactions[index];
                transaction.Snapshot.Restore(
                    transaction.Target.Schematic,
                    warnings);
                transaction.Uuids.RestoreOrdinal(transaction.UuidOrdinal);
            }

            throw;
        }
    }

    /// <summary>
    /// Depth-first walk from the root. Paths start with "/" plus the root UUID and append "/" plus
    /// each sheet id, e.g. root R with sheet S gives "/R/S". Screens are listed in postorder, so
    /// children precede their parents.
    /// </summary>
    private static PhysicalTarget[] BuildInventory(Schematic root)
    {
        var byScreen = new Dictionary<Schematic, MutablePhysicalTarget>(
            ReferenceEqualityComparer.Instance);
        var postorder = new List<Schematic>();
        var postordered = new HashSet<Schematic>(ReferenceEqualityComparer.Instance);
        // Holds only the current chain of ancestors, so a screen reused in sibling branches is
        // allowed while a screen reaching itself is rejected.
        var ancestry = new HashSet<Schematic>(ReferenceEqualityComparer.Instance);
        // Every occurrence path seen so far; a repeat means two sheets under one parent share an
        // id.
        var pathOwners = new HashSet<string>(StringComparer.Ordinal);

        Visit(root, "/" + root.Uuid.ToString("D"));

        var targets = postorder.Select(screen =>
                new PhysicalTarget(
                    screen,
                    byScreen[screen].OccurrencePaths.Order(
                            StringComparer.Ordinal)
                        .ToImmutableArray()))
            .ToArray();
        // Distinct objects may not share a UUID, because the UUID identifies a screen in session
        // keys, hashes and messages.
        var duplicateUuidGroup = targets
            .GroupBy(target => target.Schematic.Uuid)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicateUuidGroup is not null)
        {
            throw Incomplete(
                "Distinct physical screens reuse schematic UUID " +
                duplicateUuidGroup.Key.ToString("D") + ".");
        }

        return targets;

        void Visit(Schematic schematic, string path)
        {
            // Both the root and every child must carry an explicit UUID that is not Guid.Empty.
            if (!schematic.HasExplicitUuid || schematic.Uuid == Guid.Empty)
                throw Incomplete(
                    "Occurrence '" + path + "' has no explicit non-empty schematic UUID.");
            // The schematic is already on the ancestor chain, so descending would loop forever.
            if (!ancestry.Add(schematic))
                throw Incomplete(
                    "Cycle detected at occurrence '" + path + "'.");
            if (!pathOwners.Add(path))
            {
                ancestry.Remove(schematic);
                throw Incomplete(
                    "Duplicate canonical occurrence path '" + path + "'.");
            }

            if (!byScreen.TryGetValue(schematic, out var target))
            {
                target = new MutablePhysicalTarget();
                byScreen.Add(schematic, target);
            }

            // A reused screen collects one path per sheet that reaches it.
            target.OccurrencePaths.Add(path);

            foreach (var sheet in schematic.Sheets)
            {
                if (!sheet.HasExplicitUuid || sheet.Id == Guid.Empty)
                {
                    ancestry.Remove(schematic);
                    throw Incomplete(
                        "Sheet under occurrence '" + path +
                        "' has no explicit non-empty UUID.");
                }

                // Checked for each sheet before descending into its child.
                RequireSynchronizedSheetProperties(sheet, path);

                var child = sheet.SubSchematic;
                if (child is null)
                {
                    ancestry.Remove(schematic);
                    throw Incomplete(
                        $"Sheet '{sheet.SheetName}' at '{path}/" +
                        $"{sheet.Id:D}' has no resolved sub-schematic.");
                }

                Visit(
                    child,
                    $"{path}/{sheet.Id:D}");
            }

            ancestry.Remove(schematic);
            // A screen reached several times is listed once, at its first completion.
            if (postordered.Add(schematic))
                postorder.Add(schematic);
        }
    }

    /// <summary>
    /// Passes only when the sheet name and file are non-blank and the sheet has exactly one
    /// Sheetname and one Sheetfile property whose values match them ordinally; a duplicate property
    /// or a case difference fails.
    /// </summary>
    private static void RequireSynchronizedSheetProperties(
        SchSheet sheet,
        string parentPath)
    {
        var sheetNameProperties = sheet.Properties
            .Where(property => string.Equals(
                property.Name,
                "Sheetname",
                StringComparison.Ordinal))
            .ToArray();
        var sheetFileProperties = sheet.Properties
            .Where(property => string.Equals(
                property.Name,
                "Sheetfile",
                StringComparison.Ordinal))
            .ToArray();
        if (string.IsNullOrWhiteSpace(sheet.SheetName)
            || string.IsNullOrWhiteSpace(sheet.SheetFile)
            || sheetNameProperties.Length != 1
            || sheetFileProperties.Length != 1
            || !string.Equals(
                sheetNameProperties[0].Value,
                sheet.SheetName,
                StringComparison.Ordinal)
            || !string.Equals(
                sheetFileProperties[0].Value,
                sheet.SheetFile,
                StringComparison.Ordinal))
        {
            throw Incomplete(
                $"Sheet {sheet.Id:D} under '{parentPath}' does not have exactly " +
                "synchronized Sheetname/Sheetfile properties.");
        }
    }

    /// <summary>
    /// Passes only for a complete build whose non-null scene has no scope exclusions.
    /// </summary>
    private static void RequireCompletePreflight(
        SchematicReadabilitySceneBuildResult build)
    {
        if (build.IsComplete
            && build.Scene?.ScopeExclusions.IsEmpty == true)
            return;

        // The message detail lists issues first, then exclusions; it falls back to "scene-absent"
        // when neither is present.
        var detail = "scene-absent";
        if (build.Issues.Length > 0)
        {
            detail = string.Join(';', build.Issues.Select(issue =>
                issue.Code + ":" + issue.Message));
        }
        else if (build.Scene is { ScopeExclusions.Length: > 0 } scene)
        {
            detail = string.Join(';', scene.ScopeExclusions.Select(exclusion =>
                exclusion.Key.Canonical + ":" + exclusion.Reason));
        }

        throw Incomplete(
            "Strict hierarchy readability preflight was incomplete: " + detail);
    }

    /// <summary>
    /// Accepts only a complete probe whose evidence is Supported and not positive-margin
    /// calibrated; anything else aborts as incomplete evidence.
    /// </summary>
    private static SchematicReadabilityCandidateProbeResult RequireComplete(
        SchematicReadabilityCandidateProbeResult probe)
    {
        if (!probe.IsComplete
            || probe.Evidence is not
            {
                Disposition: SchematicReadabilityOpenCalibrationDisposition.Supported,
                PositiveMarginCalibrated: false
            })
        {
            throw Incomplete(
                "Strict hierarchy finalization could not obtain complete " +
                "occurrence-qualified readability evidence.");
        }

        return probe;
    }

    /// <summary>
    /// Maps every occurrence path to its owning screen; the inventory guarantees unique paths, so
    /// ToDictionary finds no duplicate keys. The set removes duplicates when one screen has several
    /// failures.
    /// </summary>
    private static HashSet<PhysicalTarget> ImplicatedTargets(
        SchematicReadabilityCandidateProbeResult probe,
        IReadOnlyList<PhysicalTarget> targets)
    {
        var pathMap = targets.SelectMany(target =>
            target.OccurrencePaths.Select(path => (path, target)))
            .ToDictionary(item => item.path, item => item.target, StringComparer.Ordinal);
        var implicated = new HashSet<PhysicalTarget>();
        foreach (var occurrence in FailureOccurrences(probe))
        {
            // A failure on an unknown sheet path cannot be attributed to a screen, so the run
            // aborts instead of skipping it.
            if (!pathMap.TryGetValue(occurrence.SheetPath, out var owner))
            {
                throw Incomplete(
                    "Failure occurrence '" + occurrence.OccurrenceId +
                    "' did not map to a physical screen.");
            }

            implicated.Add(owner);
        }

        return implicated;
    }

    /// <summary>
    /// Concatenates the three text rules and keeps only Fail outcomes; Blocking outcomes do not
    /// implicate a screen.
    /// </summary>
    private static IEnumerable<
        SchematicReadabilityOpenCalibrationOccurrence> FailureOccurrences(
        SchematicReadabilityCandidateProbeResult probe)
    {
        return new[]
            {
                probe.TextWireRule,
                probe.TextTextRule,
                probe.TextBodyRule
            }
            .SelectMany(rule => rule.Occurrences)
            .Where(static occurrence =>
                occurrence.ComparatorOutcome ==
                SchematicReadabilityOpenCalibrationComparatorOutcome.Fail);
    }

    /// <summary>
    /// Counts Fail outcomes only, as used for the text/wire check and the census.
    /// </summary>
    private static int FailureCount(
        SchematicReadabilityOpenCalibrationRuleResult rule)
    {
        return rule.Occurrences.Count(static occurrence =>
            occurrence.ComparatorOutcome ==
            SchematicReadabilityOpenCalibrationComparatorOutcome.Fail);
    }

    /// <summary>
    /// For each evaluated rule, records its id, disposition, status, total occurrences, Fail count
    /// and Blocking count.
    /// </summary>
    private static ImmutableArray<SchematicReadabilityRuleCensus> BuildRuleCensus(
        SchematicReadabilityCandidateProbeResult probe)
    {
        return probe.Evaluation.Rules
            .Select(rule => new SchematicReadabilityRuleCensus(
                rule.RuleId,
                rule.Disposition,
                rule.Status,
                rule.Occurrences.Length,
                FailureCount(rule),
                rule.Occurrences.Count(static occurrence =>
                    occurrence.ComparatorOutcome ==
                    SchematicReadabilityOpenCalibrationComparatorOutcome.Blocking)))
            .ToImmutableArray();
    }

    /// <summary>
    /// Hashes fixed strategy labels plus the candidate budget overrides, so a run with an override
    /// yields a different policy identity.
    /// </summary>
    private static string CapturePolicyIdentity()
    {
        return StableIdentityHash.Create(PolicyIdentityPrefix, writer =>
        {
            writer.Add("strict-preparation/physical-screen-v1");
            writer.Add("single-occurrence-root-probe-clean-shortcut-v1");
            writer.Add("implicated-nonshared-terminal-fallback-v1");
            writer.Add("residual-text-wire-fail-closed-v1");
            // Each presence flag is written before its value, so an absent override and a present
            // one write different sequences.
            writer.Add(TextDeconflictionPass.CandidateBudgetPerPairForTests
                .HasValue);
            if (TextDeconflictionPass.CandidateBudgetPerPairForTests.HasValue)
                writer.Add(
                    TextDeconflictionPass.CandidateBudgetPerPairForTests.Value);
            writer.Add(TextDeconflictionPass.CandidateBudgetPerLabelForTests
                .HasValue);
            if (TextDeconflictionPass.CandidateBudgetPerLabelForTests.HasValue)
                writer.Add(
                    TextDeconflictionPass.CandidateBudgetPerLabelForTests.Value);
        });
    }

    /// <summary>
    /// Lengths are written before each list so boundaries are explicit; payload order also affects
    /// the hash.
    /// </summary>
    private static string HierarchyIdentity(
        string serializerIdentity,
        IEnumerable<HierarchyPayload> payloads)
    {
        return StableIdentityHash.Create(HierarchyIdentityPrefix, writer =>
        {
            writer.Add(serializerIdentity);
            // Materialized once so the count and the loop read the same sequence.
            var ordered = payloads.ToArray();
            writer.Add(ordered.Length);
            foreach (var payload in ordered)
            {
                writer.Add(payload.SchematicUuid.ToString(
                    "D", System.Globalization.CultureInfo.InvariantCulture));
                writer.Add(payload.OccurrencePaths.Length);
                foreach (var path in payload.OccurrencePaths)
                    writer.Add(path);
                writer.Add(payload.PayloadHash);
            }
        });
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the payload's UTF-8 bytes.
    /// </summary>
    private static string PayloadSha256(string payload)
    {
        return Convert.ToHexStringLower(System.Security.Cryptography.
            SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>
    /// Records every connected pin's net name, then adds unconnected pins with null only if they
    /// are not already on a net.
    /// </summary>
    private static ConnectivitySnapshot CaptureConnectivity(Schematic schematic)
    {
        var graph = SchematicNetGraph.Build(schematic);
        var pins = new Dictionary<PinKey, string?>();
        foreach (var net in graph.Nets.Values)
        {
            foreach (var pin in net.Pins)
            {
                // A pin that appears on two differently named nets aborts as incomplete evidence.
                AddConnectedPin(
                    pins,
                    new PinKey(pin.Symbol.Id, pin.PinNumber),
                    net.Name);
            }
        }

        foreach (var pin in graph.UnconnectedPins)
        {
            pins.TryAdd(
                new PinKey(pin.Symbol.Id, pin.PinNumber),
                null);
        }

        return new ConnectivitySnapshot(pins);
    }

    /// <summary>
    /// Compares partitions rather than names: the pin set and each pin's connected status must
    /// match, and net names must map one-to-one. Example: A = {p1, p2} renamed to N1 = {p1, p2}
    /// passes, but p1 on N1 and p2 on N2 conflicts with A already mapped to N1 and throws.
    /// </summary>
    private static void RequireConnectivityUnchanged(
        ConnectivitySnapshot before,
        ConnectivitySnapshot after,
        Guid schematicUuid)
    {
        // A count mismatch means pins were added or removed.
        if (before.Pins.Count != after.Pins.Count)
            throw ConnectivityChanged(schematicUuid);

        var beforeToAfter = new Dictionary<string, string>(StringComparer.Ordinal);
        var afterToBefore = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, beforeNet) in before.Pins)
        {
            if (!after.Pins.TryGetValue(key, out var afterNet)
                || (beforeNet is null) != (afterNet is null))
            {
                throw ConnectivityChanged(schematicUuid);
            }

            if (beforeNet is not null && afterNet is not null)
            {
                if ((beforeToAfter.TryGetValue(
                         beforeNet, out var mappedAfter)
                     && !string.Equals(mappedAfter, afterNet, StringComparison.Ordinal))
                    || (afterToBefore.TryGetValue(
                            afterNet, out var mappedBefore)
                        && !string.Equals(
                            mappedBefore, beforeNet, StringComparison.Ordinal)))
                {
                    throw ConnectivityChanged(schematicUuid);
                }

                // The first pairing seen for a net is kept; later pins are checked against it in
                // both directions.
                beforeToAfter.TryAdd(beforeNet, afterNet);
                afterToBefore.TryAdd(afterNet, beforeNet);
            }
        }
    }

    private static void AddConnectedPin(
        Dictionary<PinKey, string?> pins,
        PinKey key,
        string netName)
    {
        // The same pin under the same name again is a harmless repeat and is ignored.
        if (pins.TryGetValue(key, out var existingName))
        {
            if (!string.Equals(existingName, netName, StringComparison.Ordinal))
                throw Incomplete(
                    $"Connectivity pin '{key.SymbolId:D}/" +
                    $"{key.PinNumber}' maps to more than one net.");
            return;
        }

        pins.Add(key, netName);
    }

    /// <summary>
    /// Abstention for a screen whose pin partition differs after finalization.
    /// </summary>
    private static SchematicTextDeconflictionAbstentionException ConnectivityChanged(
        Guid schematicUuid)
    {
        return new SchematicTextDeconflictionAbstentionException(
            SchematicTextDeconflictionAbstentionKind.ConnectivityChanged,
            $"Strict hierarchy text finalization changed the pin partition on " +
            $"physical screen {schematicUuid:D}.");
    }

    /// <summary>
    /// Abstention used for every structural or evidence precondition failure.
    /// </summary>
    private static SchematicTextDeconflictionAbstentionException Incomplete(string message)
    {
        return new SchematicTextDeconflictionAbstentionException(
            SchematicTextDeconflictionAbstentionKind.IncompleteEvidence,
            message);
    }
}
