/*
 * Checks a bundle of two CSV outputs (a BOM and a pick-and-place file) and a JSON manifest against
 * the PCB bytes they are meant to derive from, an externally expected source hash and an expected
 * export policy. Evaluate starts every check as indeterminate, then hashes and projects the source
 * board, reads the manifest strictly, compares policy and component-census digests, validates the
 * file roster and finally replays both exporters to compare exact bytes and parsed rows. One
 * mutable dictionary of check states and one issue list pass through the helpers, and later steps
 * overwrite earlier states for the same check id, so call order matters. Finish emits the checks
 * in CheckIds order with the collected issues.
 */
using System.Globalization;
using System.Text;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Ir.Production;

/// <summary>
/// Fail-closed, read-only evaluator for the two-file fixture-handoff bundle. It operates only on
/// in-memory exact bytes and returns an opaque immutable evidence result.
/// </summary>
internal static class AssemblyExportFixtureEvaluator
{
    /// <summary>
    /// Throws on malformed byte sequences instead of substituting replacement characters, so
    /// decoding the manifest fails on invalid UTF-8; the same instance encodes exporter output for
    /// byte comparison.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    /// <summary>
    /// Column list passed to the CSV parser; TryReadBomRows reads fields by these positions: 0
    /// references, 1 value, 2 footprint, 3 quantity, 4 MPN, 5 manufacturer.
    /// </summary>
    private static readonly IReadOnlyList<string> BomHeader = Array.AsReadOnly(["Reference", "Value", "Footprint", "Quantity", "MPN", "Manufacturer"]);
    /// <summary>
    /// Column list for the placement file; TryReadPickAndPlaceRows reads 0 reference, 1 value, 2
    /// footprint, 3 and 4 millimetre positions, 5 rotation text and 6 side.
    /// </summary>
    private static readonly IReadOnlyList<string> PickAndPlaceHeader = Array.AsReadOnly(
        ["Reference", "Value", "Footprint", "PosX(mm)", "PosY(mm)", "Rotation(deg)", "Side"]);

    /// <summary>
    /// Argument problems throw, while defects in the bundle are recorded as issues and check
    /// states; once the manifest has been read and its schema accepted, the later stages still run
    /// after earlier mismatches so one result reports every failing check together.
    /// </summary>
    internal static AssemblyExportFixtureEvaluationResult Evaluate(
        AssemblyExportFixtureBundle bundle,
        ArtifactHash expectedSourceBoardHash,
        AssemblyExportFixturePolicy expectedPolicy)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentNullException.ThrowIfNull(expectedPolicy);
        // An unknown expected hash is rejected up front rather than reported, because every
        // source-identity comparison below depends on it.
        if (!expectedSourceBoardHash.IsKnown)
        {
            throw new ArgumentException("Expected fixture source identity must be complete.", nameof(expectedSourceBoardHash));
        }

        // Every known check id starts as Indeterminate, so a check that no later step reaches, for
        // example after a manifest read failure, is reported as not measured rather than passing;
        // this seeding also guarantees that Finish finds every id it looks up.
        var states = AssemblyExportFixtureV1.CheckIds.ToDictionary(
            checkId => checkId,
            checkId => CheckState.Indeterminate(checkId + " has not been measured."),
            StringComparer.Ordinal);
        var issues = new List<AssemblyExportFixtureEvaluationIssue>();

        // Computed from the raw owned bytes, independent of parsing, so source identity is judged
        // even when projection later fails.
        var actualSourceHash = ArtifactHash.Compute(bundle.SourceBoardBytes.AsSpan());
        var sourceIdentityMatched = actualSourceHash == expectedSourceBoardHash;
        if (!sourceIdentityMatched)
        {
            issues.Add(Issue(AssemblyExportFixtureEvaluationIssueCode.SourceArtifactBindingMismatch, null,
                "The owned PCB bytes do not reproduce the externally expected source hash."));
            // On an identity mismatch the readback check stays Indeterminate but carries the
            // actual hash as evidence; every later branch that sets it to Matched or Mismatch
            // requires sourceIdentityMatched, so it remains Indeterminate.
            states["source-board-readback"] = CheckState.Indeterminate(
                "External source identity disagrees with the owned PCB bytes.", actualSourceHash);
        }

        // Parses the board under the expected policy; on failure sourceIssue is dereferenced with
        // the null-forgiving operator, so the projection is relied on to report a reason whenever
        // it returns false.
        var projectionSucceeded = AssemblyExportFixtureProjection.TryCreate(
            bundle.SourceBoardBytes.AsSpan(), expectedPolicy, out var projection, out var sourceIssue);
        if (!projectionSucceeded)
        {
            var code = Map(sourceIssue!.Code);
            issues.Add(Issue(code, sourceIssue.Subject, sourceIssue.Diagnostic));
            // When the bytes match the expected hash and the failure lies only in the component
            // census or the export policy, the board itself read back, so readback is Matched; for
            // an invalid board or a construction failure it keeps its seeded Indeterminate state.
            if (sourceIdentityMatched && sourceIssue.Code is
                AssemblyExportFixtureSourceIssueCode.ComponentIdentityCensusInvalid or
                AssemblyExportFixtureSourceIssueCode.ExportPolicyInvalid)
            {
                states["source-board-readback"] = CheckState.Matched(
                    "The exact PCB bytes parsed and replayed, but a downstream projection is unavailable.", actualSourceHash);
            }
        }
        else if (sourceIdentityMatched)
        {
            states["source-board-readback"] = CheckState.Matched(
                "The exact source hash, strict parser, and fixture writer replay agree.", actualSourceHash);
        }

        // A manifest that cannot be read ends evaluation here: the readback state set above is
        // kept and every other check stays at its seeded Indeterminate state.
        if (!TryReadManifest(bundle.ManifestBytes.AsSpan(), out var manifest, out var bodySealMatches, out var manifestDiagnostic))
        {
            issues.Add(Issue(AssemblyExportFixtureEvaluationIssueCode.EvidenceConstructionFailed, null, manifestDiagnostic!));
            return Finish(states, issues);
        }

        var body = manifest!.Body;
        // Only one schema, version and producer identity is accepted; anything else stops before
        // the body's fields are interpreted, with the declared schema id as the issue subject.
        if (!string.Equals(body.SchemaId, "torlavo.ai.assembly-export-fixture", StringComparison.Ordinal)
            || body.SchemaVersion != 1
            || !string.Equals(body.ProducerId, "torlavo.assembly-export-fixture-builder", StringComparison.Ordinal)
            || !string.Equals(body.ProducerVersion, "v1", StringComparison.Ordinal))
        {
            issues.Add(Issue(AssemblyExportFixtureEvaluationIssueCode.EvidenceConstructionFailed, body.SchemaId,
                "The fixture manifest schema ID or version is unsupported."));
            return Finish(states, issues);
        }

        // A broken body seal is recorded but evaluation continues; the same flag goes to
        // TryValidateFileClosure, where it also forces the closure check to Mismatch.
        if (!bodySealMatches)
        {
            issues.Add(Issue(AssemblyExportFixtureEvaluationIssueCode.BundleBindingMismatch, null,
                "The manifest body does not reproduce its semantic seal."));
        }

        // Both hash and byte length must agree. When the external identity matched, this
        // downgrades readback to Mismatch, overriding any Matched set above; when identity already
        // failed, readback stays Indeterminate.
        if (body.SourceBoardContentHash != actualSourceHash || body.SourceBoardByteLength != bundle.SourceBoardBytes.Length)
        {
            issues.Add(Issue(AssemblyExportFixtureEvaluationIssueCode.BundleBindingMismatch, null,
                "The manifest does not bind the exact owned source PCB bytes."));
            if (sourceIdentityMatched)
            {
                states["source-board-readback"] = CheckState.Mismatch(
                    "The source parses, but the manifest source binding differs.", actualSourceHash);
            }
        }

        // Without a projection there is no resolved policy to compare against, so
        // export-policy-binding keeps its seeded Indeterminate state and policyMatches stays
        // false.
        var policyMatches = false;
        if (projectionSucceeded)
        {
            // Compared by canonical serialized bytes through CanonicalEquals, not by record
            // equality.
            policyMatches = CanonicalEquals(body.Policy, projection!.Policy);
            if (policyMatches)
            {
                // On a match the evidence hash is taken from the projected policy; on a mismatch
                // it is taken from the manifest's policy, the value actually observed.
                states["export-policy-binding"] = CheckState.Matched(
                    "The explicit profile and board-owned variant name agree.", CanonicalDesignJson.ComputeHash(projection.Policy));
            }
            else
            {
                states["export-policy-binding"] = CheckState.Mismatch(
                    "The manifest policy differs from the externally expected resolved policy.", CanonicalDesignJson.ComputeHash(body.Policy));
                issues.Add(Issue(AssemblyExportFixtureEvaluationIssueCode.ExportPolicyBindingMismatch, body.Policy.ProfileId,
                    "The manifest policy or canonical variant binding is stale."));
            }
        }

        var bomComponentCensusMatches = false;
        var pickAndPlaceComponentCensusMatches = false;
        // Census digests are compared only when the policy agrees; otherwise both flags stay
        // false, which forces both component-census states to Mismatch once EvaluateBom and
        // EvaluatePickAndPlace reach their row comparison.
        if (projectionSucceeded && policyMatches)
        {
            // Manifest and source components pass through the same projection, so only the fields
            // carried by the digest rows take part in each comparison.
            var manifestBomCensus = ProjectBomComponentCensus(body.Components);
            var sourceBomCensus = ProjectBomComponentCensus(projection!.Components);
            var manifestPnPCensus = ProjectPickAndPlaceComponentCensus(body.Components);
            var sourcePnPCensus = ProjectPickAndPlaceComponentCensus(projection.Components);
            bomComponentCensusMatches = CanonicalEquals(manifestBomCensus, sourceBomCensus);
            pickAndPlaceComponentCensusMatches = CanonicalEquals(manifestPnPCensus, sourcePnPCensus);
            // These states are provisional: EvaluateBom and EvaluatePickAndPlace overwrite them
            // after comparing the actual CSV rows, unless they return early.
            states["bom-component-census"] = bomComponentCensusMatches
                ? CheckState.Matched("The manifest BOM component projection covers the exact source census.", CanonicalDesignJson.ComputeHash(manifestBomCensus))
                : CheckState.Mismatch("The manifest BOM component projection differs from the source census.", CanonicalDesignJson.ComputeHash(manifestBomCensus));
            states["pnp-component-census"] = pickAndPlaceComponentCensusMatches
                ? CheckState.Matched("The manifest PnP component projection covers the exact source census.", CanonicalDesignJson.ComputeHash(manifestPnPCensus))
                : CheckState.Mismatch("The manifest PnP component projection differs from the source census.", CanonicalDesignJson.ComputeHash(manifestPnPCensus));
            if (!bomComponentCensusMatches)
            {
                issues.Add(Issue(AssemblyExportFixtureEvaluationIssueCode.BomComponentCensusMismatch, null,
                    "The sealed component census does not reproduce the BOM projection."));
            }

            if (!pickAndPlaceComponentCensusMatches)
            {
                issues.Add(Issue(AssemblyExportFixtureEvaluationIssueCode.PickAndPlaceComponentCensusMismatch, null,
                    "The sealed component census does not reproduce the PnP projection."));
            }
        }

        // Runs whatever the policy and census outcome; the returned filesByRole is never null and
        // is the only lookup the per-file evaluations use.
        var closureMatches = TryValidateFileClosure(bundle, body, bodySealMatches, out var filesByRole, out var fileSetHash, out var closureIssues);
        issues.AddRange(closureIssues);
        states["exact-file-closure"] = closureMatches
            ? CheckState.Matched("The two exact path-free files reproduce the sealed output roster.", fileSetHash)
            : CheckState.Mismatch("The exact output roster, hashes, lengths, or output-set seal differ.", fileSetHash);

        // Both receive the projection even when it is null; in that case they only record whether
        // their file is present.
        EvaluateBom(projection, filesByRole, states, issues, bomComponentCensusMatches);
        EvaluatePickAndPlace(projection, filesByRole, states, issues, pickAndPlaceComponentCensusMatches);

        return Finish(states, issues);
    }

    /// <summary>
    /// Replays the BOM exporter, compares exact bytes, then parses the CSV rows and compares them
    /// with the grouped source census; it writes bom-canonical-bytes and the final
    /// bom-component-census state.
    /// </summary>
    private static void EvaluateBom(
        AssemblyExportFixtureProjection? projection,
        IReadOnlyDictionary<string, AssemblyExportFixtureFile>? filesByRole,
        IDictionary<string, CheckState> states,
        List<AssemblyExportFixtureEvaluationIssue> issues,
        bool componentCensusMatches)
    {
        // A BOM role that is missing or appears more than once (the closure step drops duplicated
        // roles from the lookup) makes both BOM checks Mismatch, even without a projection.
        if (filesByRole is null || !filesByRole.TryGetValue("bom", out var file))
        {
            states["bom-canonical-bytes"] = CheckState.Mismatch("The mandatory BOM file is absent or ambiguous.");
            states["bom-component-census"] = CheckState.Mismatch("The mandatory BOM row census cannot be present without one BOM file.");
            return;
        }

        // Without a projection nothing can be replayed, so bom-canonical-bytes stays Indeterminate
        // and the census keeps whatever state it already has.
        if (projection is null)
        {
            return;
        }

        byte[] expected;
        try
        {
            // The exporter's string output, encoded as strict UTF-8, is the byte sequence the file
            // must equal exactly.
            expected = StrictUtf8.GetBytes(TorlaVo.Core.Export.BomExporter.Generate(projection.Board, projection.Settings));
        }
        catch (Exception exception) when (AssemblyExportFixtureProjection.IsBoundaryException(exception))
        {
            // Only exceptions that IsBoundaryException accepts become an issue here; any other
            // exception propagates out of Evaluate. Both BOM checks keep their previous states
            // after this return.
            issues.Add(Issue(AssemblyExportFixtureEvaluationIssueCode.EvidenceConstructionFailed, "bom",
                "The expected BOM projection could not be reproduced (" + exception.GetType().Name + ")."));
            return;
        }

        // The envelope check gates the byte comparison, so a file that fails the shape check
        // produces two issues: non-canonical output and a byte mismatch.
        var csvShapeMatches = AssemblyExportFixtureCsv.HasCanonicalEnvelope(file.ExactBytes.AsSpan());
        var formatterMatches = csvShapeMatches && file.ExactBytes.AsSpan().SequenceEqual(expected);
        states["bom-canonical-bytes"] = formatterMatches
            ? CheckState.Matched("BOM bytes exactly reproduce the canonical formatter.", file.ContentHash)
            : CheckState.Mismatch("BOM bytes differ from the canonical source-derived formatter.", file.ContentHash);
        if (!csvShapeMatches)
        {
            issues.Add(Issue(AssemblyExportFixtureEvaluationIssueCode.OutputInvalidOrNonCanonical, "bom",
                "The BOM is not strict UTF-8, LF-only, BOM-free terminated CSV."));
        }

        if (!formatterMatches)
        {
            issues.Add(Issue(AssemblyExportFixtureEvaluationIssueCode.BomCanonicalBytesMismatch, "bom",
                "The BOM exact bytes do not replay from the frozen board and policy."));
        }

        // The row census is judged separately from the exact bytes: a file whose bytes differ can
        // still get a Matched census if its parsed rows equal the expected groups and the
        // component census matched.
        var parsed = TryReadBomRows(file.ExactBytes.AsSpan(), out var actualRows);
        var expectedRows = ExpectedBomRows(projection.Components);
        // Both sides are ordered with BomDigestRowComparer before wrapping; actualRows is non-null
        // whenever parsed is true, which the null-forgiving operators rely on.
        var rowsMatch = parsed && CanonicalEquals(new BomCensusDigest(actualRows!), new BomCensusDigest(expectedRows));
        if (!componentCensusMatches || !rowsMatch)
        {
            // When the rows cannot be parsed there is nothing to hash, so the Mismatch carries no
            // evidence hash.
            states["bom-component-census"] = CheckState.Mismatch(
                "The BOM membership, grouping, references, fields, or quantities differ from the source census.",
                parsed ? CanonicalDesignJson.ComputeHash(new BomCensusDigest(actualRows!)) : null);
            issues.Add(Issue(AssemblyExportFixtureEvaluationIssueCode.BomRowMismatch, "bom",
                "The BOM rows do not exactly cover the effective BOM component census."));
        }
        else
        {
            // The evidence hash covers the parsed rows, which at this point serialize identically
            // to the expected rows.
            states["bom-component-census"] = CheckState.Matched(
                "BOM membership, grouping, observed fields, and quantities match the source census.",
                CanonicalDesignJson.ComputeHash(new BomCensusDigest(actualRows!)));
        }
    }

    /// <summary>
    /// Mirrors EvaluateBom for the placement file; the difference lies in the row comparison, which
    /// separates pose drift from membership or field differences.
    /// </summary>
    private static void EvaluatePickAndPlace(
        AssemblyExportFixtureProjection? projection,
        IReadOnlyDictionary<string, AssemblyExportFixtureFile>? filesByRole,
        IDictionary<string, CheckState> states,
        List<AssemblyExportFixtureEvaluationIssue> issues,
        bool componentCensusMatches)
    {
        // A missing or duplicated placement role makes both placement checks Mismatch, even when
        // no projection exists.
        if (filesByRole is null || !filesByRole.TryGetValue("pick-and-place", out var file))
        {
            states["pnp-canonical-bytes"] = CheckState.Mismatch("The mandatory PnP file is absent or ambiguous.");
            states["pnp-component-census"] = CheckState.Mismatch("The mandatory PnP row census cannot be present without one PnP file.");
            return;
        }

        if (projection is null)
        {
            return;
        }

        byte[] expected;
        try
        {
            expected = StrictUtf8.GetBytes(TorlaVo.Core.Export.PickAndPlaceExporter.Generate(projection.Board, projection.Settings));
        }
        catch (Exception exception) when (AssemblyExportFixtureProjection.IsBoundaryException(exception))
        {
            // Only boundary exceptions become an issue; both placement checks keep their previous
            // states after this return.
            issues.Add(Issue(AssemblyExportFixtureEvaluationIssueCode.EvidenceConstructionFailed, "pick-and-place",
                "The expected PnP projection could not be reproduced (" + exception.GetType().Name + ")."));
            return;
        }

        // As for the BOM, a failed envelope also counts as a byte mismatch, giving two issues.
        var csvShapeMatches = AssemblyExportFixtureCsv.HasCanonicalEnvelope(file.ExactBytes.AsSpan());
        var formatterMatches = csvShapeMatches && file.ExactBytes.AsSpan().SequenceEqual(expected);
        states["pnp-canonical-bytes"] = formatterMatches
            ? CheckState.Matched("PnP bytes exactly reproduce the canonical formatter.", file.ContentHash)
            : CheckState.Mismatch("PnP bytes differ from the canonical source-derived formatter.", file.ContentHash);
        if (!csvShapeMatches)
        {
            issues.Add(Issue(AssemblyExportFixtureEvaluationIssueCode.OutputInvalidOrNonCanonical, "pick-and-place",
                "The PnP file is not strict UTF-8, LF-only, BOM-free terminated CSV."));
        }

        if (!formatterMatches)
        {
            issues.Add(Issue(AssemblyExportFixtureEvaluationIssueCode.PickAndPlaceCanonicalBytesMismatch, "pick-and-place",
                "The PnP exact bytes do not replay from the frozen board and policy."));
        }

        var parsed = TryReadPickAndPlaceRows(file.ExactBytes.AsSpan(), out var actualRows);
        var expectedRows = ExpectedPickAndPlaceRows(projection.Components);
        // Called even when parsing failed; null actual rows are classified as a Row mismatch.
        var mismatchKind = ComparePickAndPlaceRows(actualRows, expectedRows);
        if (!parsed || !componentCensusMatches || mismatchKind is not PickAndPlaceMismatchKind.None)
        {
            states["pnp-component-census"] = CheckState.Mismatch(
                "PnP membership, observed fields, or poses differ from the source census.",
                parsed ? CanonicalDesignJson.ComputeHash(new PickAndPlaceCensusDigest(actualRows!)) : null);
            // Pose is reported whenever the row comparison found only pose drift, even if the
            // component census also differed; every other failure, including unparseable rows, is
            // reported as a census mismatch.
            var code = mismatchKind == PickAndPlaceMismatchKind.Pose
                ? AssemblyExportFixtureEvaluationIssueCode.PickAndPlacePoseMismatch
                : AssemblyExportFixtureEvaluationIssueCode.PickAndPlaceComponentCensusMismatch;
            issues.Add(Issue(code, "pick-and-place",
                "The PnP rows do not exactly cover the effective placement census and poses."));
        }
        else
        {
            states["pnp-component-census"] = CheckState.Matched(
                "PnP membership, observed fields, auxiliary-origin poses, rotations, and sides match.",
                CanonicalDesignJson.ComputeHash(new PickAndPlaceCensusDigest(actualRows!)));
        }
    }

    /// <summary>
    /// Closure holds when the bundle and the manifest each list two entries with two distinct known
    /// roles and the CSV media type, every file's hash and length equal its manifest entry, the
    /// output-set seal reproduces from both, and the manifest body seal holds.
    /// </summary>
    private static bool TryValidateFileClosure(
        AssemblyExportFixtureBundle bundle,
        AssemblyExportFixtureManifestBody body,
        bool bodySealMatches,
        out IReadOnlyDictionary<string, AssemblyExportFixtureFile>? filesByRole,
        out ArtifactHash? fileSetHash,
        out IReadOnlyList<AssemblyExportFixtureEvaluationIssue> issues)
    {
        var list = new List<AssemblyExportFixtureEvaluationIssue>();
        // A lenient lookup is built first, so per-file evaluation can still inspect each role that
        // appears exactly once with the right media type when closure fails; for example, a bundle
        // with a BOM, a PnP file and an unknown third file fails closure but keeps both roles
        // usable.
        var filesByRoleMutable = bundle.Files
            .Where(file => AssemblyExportFixtureV1.IsKnownOutputRole(file.Role) && string.Equals(file.MediaType, "text/csv; charset=utf-8", StringComparison.Ordinal))
            .GroupBy(file => file.Role, StringComparer.Ordinal)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single(), StringComparer.Ordinal);
        filesByRole = new System.Collections.ObjectModel.ReadOnlyDictionary<string, AssemblyExportFixtureFile>(filesByRoleMutable);
        // Stays null on a structural failure, so the exact-file-closure Mismatch then carries no
        // evidence hash.
        fileSetHash = null;

        // The role lookups below index "bom" and "pick-and-place" directly, and they run only
        // after both this test and the manifest test pass.
        var filesClose = bundle.Files.Count == 2
            && bundle.Files.All(file => AssemblyExportFixtureV1.IsKnownOutputRole(file.Role)
                && string.Equals(file.MediaType, "text/csv; charset=utf-8", StringComparison.Ordinal))
            && bundle.Files.Select(file => file.Role).Distinct(StringComparer.Ordinal).Count() == 2;
        var manifestClose = body.Outputs.Count == 2
            && body.Outputs.All(output => AssemblyExportFixtureV1.IsKnownOutputRole(output.Role)
                && string.Equals(output.MediaType, "text/csv; charset=utf-8", StringComparison.Ordinal))
            && body.Outputs.Select(output => output.Role).Distinct(StringComparer.Ordinal).Count() == 2;
        if (!filesClose || !manifestClose)
        {
            list.Add(Issue(AssemblyExportFixtureEvaluationIssueCode.BundleFileClosureMismatch, null,
                "The bundle and manifest must each contain exactly one BOM and one PnP output."));
            issues = list;
            return false;
        }

        // After the gate the roles are distinct, so these ToDictionary calls cannot meet a
        // duplicate key.
        var filesByRoleDictionary = bundle.Files.ToDictionary(file => file.Role, StringComparer.Ordinal);
        var manifestByRole = body.Outputs.ToDictionary(output => output.Role, StringComparer.Ordinal);
        // The set hash is rebuilt from the bundle files' own ContentHash and ByteLength, not from
        // the manifest entries, and is checked against the manifest's seal below.
        var descriptors = filesByRoleDictionary.Values.Select(file =>
            new AssemblyExportFixtureOutputDescriptor(file.Role, file.MediaType, file.ContentHash, file.ByteLength)).ToArray();
        fileSetHash = AssemblyExportFixtureManifestBody.ComputeOutputSetHash(descriptors);
        var bytesMatch = true;
        foreach (var role in new[] { "bom", "pick-and-place" })
        {
            var file = filesByRoleDictionary[role];
            var descriptor = manifestByRole[role];
            if (descriptor.ContentHash != file.ContentHash || descriptor.ByteLength != file.ByteLength)
            {
                bytesMatch = false;
                list.Add(Issue(AssemblyExportFixtureEvaluationIssueCode.ExactBytesHashMismatch, role,
                    "The exact output bytes do not reproduce their manifest hash and length."));
            }
        }

        // The seal must reproduce from the manifest's own outputs and also from the files; either
        // failure yields a single binding issue.
        var sealMatches = body.OutputSetHash == AssemblyExportFixtureManifestBody.ComputeOutputSetHash(body.Outputs) && body.OutputSetHash == fileSetHash;
        if (!sealMatches)
        {
            list.Add(Issue(AssemblyExportFixtureEvaluationIssueCode.BundleBindingMismatch, null,
                "The output-set seal does not reproduce the manifest and exact files."));
        }
        // A broken body seal also fails closure, because the outputs roster was read from a body
        // that does not match its seal.
        if (!bodySealMatches)
        {
            bytesMatch = false;
        }

        filesByRole = new System.Collections.ObjectModel.ReadOnlyDictionary<string, AssemblyExportFixtureFile>(filesByRoleDictionary);
        var closed = bytesMatch && sealMatches && bodySealMatches;
        // Any failed part adds one summary closure issue next to the specific hash or seal issues
        // already recorded.
        if (!closed && list.All(finding => finding.Code != AssemblyExportFixtureEvaluationIssueCode.BundleFileClosureMismatch))
        {
            list.Add(Issue(AssemblyExportFixtureEvaluationIssueCode.BundleFileClosureMismatch, null,
                "The exact output files do not close over the sealed manifest roster."));
        }

        issues = list;
        return closed;
    }

    /// <summary>
    /// Accepts only bytes that equal the canonical re-serialization of the document they
    /// deserialize to; bodySealMatches is computed only on that success path and is false
    /// otherwise.
    /// </summary>
    private static bool TryReadManifest(
        ReadOnlySpan<byte> exactBytes,
        out AssemblyExportFixtureManifestDocument? manifest,
        out bool bodySealMatches,
        out string? diagnostic)
    {
        manifest = null;
        bodySealMatches = false;
        diagnostic = null;
        // Empty input, a trailing LF and a leading UTF-8 byte order mark (EF BB BF) are rejected
        // by byte inspection before any decoding.
        if (exactBytes.Length == 0 || exactBytes[^1] == (byte)'\n'
            || exactBytes.Length >= 3 && exactBytes[0] == 0xEF && exactBytes[1] == 0xBB && exactBytes[2] == 0xBF)
        {
            diagnostic = "The fixture manifest is empty or violates canonical JSON framing.";
            return false;
        }

        try
        {
            var text = StrictUtf8.GetString(exactBytes);
            manifest = CanonicalDesignJson.Deserialize<AssemblyExportFixtureManifestDocument>(text);
            // Bytes that parse but differ from the serializer's own output for the same document
            // are rejected, so only one byte form per manifest is accepted.
            if (!CanonicalDesignJson.SerializeToUtf8Bytes(manifest).AsSpan().SequenceEqual(exactBytes))
            {
                manifest = null;
                diagnostic = "The fixture manifest bytes are not canonical for the declared contract.";
                return false;
            }

            // A seal mismatch is not fatal here; the caller reports it and passes it on to the
            // closure check.
            bodySealMatches = CanonicalDesignJson.ComputeHash(manifest.Body) == manifest.BodyHash;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or InvalidOperationException or
            System.Text.Json.JsonException or OverflowException)
        {
            // Only the listed exception types become a diagnostic. A DecoderFallbackException from
            // StrictUtf8 is an ArgumentException and lands here, while other exceptions propagate.
            diagnostic = "The fixture manifest cannot be read strictly (" + exception.GetType().Name + ").";
            return false;
        }
    }

    /// <summary>
    /// Groups included components by value, footprint, MPN and manufacturer. For example, R1 and R2
    /// with the same four fields give one row with references [R1, R2] and quantity 2, while R3
    /// with the same value but another MPN gets its own row.
    /// </summary>
    private static BomDigestRow[] ExpectedBomRows(IReadOnlyList<AssemblyExportFixtureComponentObservation> components)
        => components.Where(component => component.IncludedInBom)
            .GroupBy(component => (component.EffectiveValue, component.FootprintLibraryId, component.ObservedMpn, component.ObservedManufacturer))
            .Select(group => new BomDigestRow(
                group.Select(component => component.Reference).OrderBy(reference => reference, StringComparer.Ordinal).ToArray(),
                group.Key.EffectiveValue,
                group.Key.FootprintLibraryId,
                group.Count(),
                group.Key.ObservedMpn,
                group.Key.ObservedManufacturer))
            .Order(BomDigestRowComparer.Instance)
            .ToArray();

    /// <summary>
    /// Rebuilds digest rows from the CSV so they can be compared with ExpectedBomRows. The quantity
    /// is not checked against the reference count here; the digest comparison catches that, because
    /// expected rows carry the group size.
    /// </summary>
    private static bool TryReadBomRows(ReadOnlySpan<byte> exactBytes, out IReadOnlyList<BomDigestRow>? rows)
    {
        rows = null;
        if (!AssemblyExportFixtureCsv.TryParse(exactBytes, BomHeader, out var parsed, out _))
        {
            return false;
        }

        var parsedRows = new List<BomDigestRow>(parsed!.Count);
        foreach (var record in parsed)
        {
            // For example, "R1, R2" splits into [R1, R2], while "R1,R2" stays one entry containing
            // a comma and is rejected; an empty field gives one empty entry, which is also
            // rejected.
            var references = record[0].Split(", ");
            if (references.Length == 0
                || references.Any(reference => reference.Length == 0 || reference.Contains(','))
                || references.Distinct(StringComparer.OrdinalIgnoreCase).Count() != references.Length
                || !int.TryParse(record[3], NumberStyles.None, CultureInfo.InvariantCulture, out var quantity)
                || quantity <= 0)
            {
                return false;
            }

            parsedRows.Add(new BomDigestRow(references.OrderBy(reference => reference, StringComparer.Ordinal).ToArray(),
                record[1], record[2], quantity, record[4], record[5]));
        }

        // Ordered with the same comparer as ExpectedBomRows, so both digests list their rows in
        // the same order.
        rows = parsedRows.Order(BomDigestRowComparer.Instance).ToArray();
        return true;
    }

    /// <summary>
    /// One row per included component with no grouping, ordered by ordinal reference to line up
    /// with the parsed rows.
    /// </summary>
    private static PickAndPlaceDigestRow[] ExpectedPickAndPlaceRows(IReadOnlyList<AssemblyExportFixtureComponentObservation> components)
        => components.Where(component => component.IncludedInPickAndPlace)
            .Select(component => new PickAndPlaceDigestRow(
                component.Reference,
                component.EffectiveValue,
                component.FootprintLibraryId,
                component.XNmAfterOrigin,
                component.YNmAfterOrigin,
                component.RotationDegreesText,
                component.Side))
            .OrderBy(row => row.Reference, StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Converts positions to integer nanometres and canonicalises rotation text; any
    /// ArgumentException raised inside the loop rejects the whole file rather than a single row.
    /// </summary>
    private static bool TryReadPickAndPlaceRows(ReadOnlySpan<byte> exactBytes, out IReadOnlyList<PickAndPlaceDigestRow>? rows)
    {
        rows = null;
        if (!AssemblyExportFixtureCsv.TryParse(exactBytes, PickAndPlaceHeader, out var parsed, out _))
        {
            return false;
        }

        var parsedRows = new List<PickAndPlaceDigestRow>(parsed!.Count);
        try
        {
            foreach (var record in parsed)
            {
                if (record[0].Length == 0 || record[0].Contains(',')
                    || !TryParseMillimetres(record[3], out var x) || !TryParseMillimetres(record[4], out var y)
                    || record[6] is not "top" and not "bottom")
                {
                    return false;
                }

                parsedRows.Add(new PickAndPlaceDigestRow(record[0],
                    record[1], record[2], x, y, AssemblyExportFixtureContractGuards.RequireCanonicalPnpRotation(record[5]), record[6]));
            }
        }
        catch (ArgumentException)
        {
            return false;
        }

        // References must be unique ignoring case, so "C1" and "c1" together fail parsing.
        if (parsedRows.Select(row => row.Reference).Distinct(StringComparer.OrdinalIgnoreCase).Count() != parsedRows.Count)
        {
            return false;
        }

        rows = parsedRows.OrderBy(row => row.Reference, StringComparer.Ordinal).ToArray();
        return true;
    }

    /// <summary>
    /// Expects both lists to be sorted by ordinal reference. A different length or reference
    /// sequence, or any value or footprint difference, is a Row mismatch; if those all agree, any
    /// difference in position, rotation or side is Pose.
    /// </summary>
    private static PickAndPlaceMismatchKind ComparePickAndPlaceRows(
        IReadOnlyList<PickAndPlaceDigestRow>? actual,
        IReadOnlyList<PickAndPlaceDigestRow> expected)
    {
        if (actual is null || actual.Count != expected.Count
            || !actual.Select(row => row.Reference).SequenceEqual(expected.Select(row => row.Reference), StringComparer.Ordinal))
        {
            return PickAndPlaceMismatchKind.Row;
        }

        var poseDrift = false;
        for (var index = 0; index < actual.Count; index++)
        {
            var left = actual[index];
            var right = expected[index];
            if (!string.Equals(left.Value, right.Value, StringComparison.Ordinal)
                || !string.Equals(left.Footprint, right.Footprint, StringComparison.Ordinal))
            {
                return PickAndPlaceMismatchKind.Row;
            }

            // Pose drift is accumulated instead of returned, so a later value or footprint
            // difference still wins as Row over earlier pose drift.
            poseDrift |= left.XNm != right.XNm || left.YNm != right.YNm
                || !string.Equals(left.RotationDegreesText, right.RotationDegreesText, StringComparison.Ordinal)
                || !string.Equals(left.Side, right.Side, StringComparison.Ordinal);
        }

        return poseDrift ? PickAndPlaceMismatchKind.Pose : PickAndPlaceMismatchKind.None;
    }

    /// <summary>
    /// Converts a millimetre string to whole nanometres. For example, "1.5" becomes 1.5 × 1,000,000
    /// = 1,500,000, while "0.0000001" scales to 0.1 and is rejected because it is not integral. A
    /// leading sign and a decimal point are allowed; exponents, thousands separators and
    /// surrounding whitespace are not.
    /// </summary>
    private static bool TryParseMillimetres(string text, out long nanometres)
    {
        nanometres = 0;
        if (!decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var value))
        {
            return false;
        }

        // Bounds the value so that the scaled result fits in a long; the test below checks the
        // bound again on the scaled value together with integrality.
        if (value > long.MaxValue / 1_000_000m || value < long.MinValue / 1_000_000m)
        {
            return false;
        }

        var scaled = value * 1_000_000m;
        if (scaled != decimal.Truncate(scaled) || scaled > long.MaxValue || scaled < long.MinValue)
        {
            return false;
        }

        nanometres = decimal.ToInt64(scaled);
        return true;
    }

    /// <summary>
    /// Output order follows CheckIds, not the order in which states were set; every id was seeded
    /// in Evaluate, so each lookup succeeds.
    /// </summary>
    private static AssemblyExportFixtureEvaluationResult Finish(
        IReadOnlyDictionary<string, CheckState> states,
        IReadOnlyList<AssemblyExportFixtureEvaluationIssue> issues)
        => new(AssemblyExportFixtureV1.CheckIds.Select(checkId => states[checkId].ToContract(checkId)).ToArray(), issues);

    /// <summary>
    /// Maps the four source codes one to one; any other value throws instead of being reported as
    /// an issue.
    /// </summary>
    private static AssemblyExportFixtureEvaluationIssueCode Map(AssemblyExportFixtureSourceIssueCode code) => code switch
    {
        AssemblyExportFixtureSourceIssueCode.SourceBoardInvalidOrNonCanonical => AssemblyExportFixtureEvaluationIssueCode.SourceBoardInvalidOrNonCanonical,
        AssemblyExportFixtureSourceIssueCode.ComponentIdentityCensusInvalid => AssemblyExportFixtureEvaluationIssueCode.ComponentIdentityCensusInvalid,
        AssemblyExportFixtureSourceIssueCode.ExportPolicyInvalid => AssemblyExportFixtureEvaluationIssueCode.ExportPolicyInvalid,
        AssemblyExportFixtureSourceIssueCode.EvidenceConstructionFailed => AssemblyExportFixtureEvaluationIssueCode.EvidenceConstructionFailed,
        _ => throw new ArgumentOutOfRangeException(nameof(code), code, "Unknown fixture source issue.")
    };
    private static AssemblyExportFixtureEvaluationIssue Issue(AssemblyExportFixtureEvaluationIssueCode code, string? subject, string diagnostic)
        => new(code, subject, diagnostic);

    /// <summary>
    /// Equality means identical canonical bytes, so the serializer and any CanonicalCollection
    /// attributes decide it; record Equals would compare the list properties by reference.
    /// </summary>
    private static bool CanonicalEquals<T>(T left, T right)
        => CanonicalDesignJson.SerializeToUtf8Bytes(left).AsSpan()
            .SequenceEqual(CanonicalDesignJson.SerializeToUtf8Bytes(right));

    /// <summary>
    /// Working state for one check, held in the shared dictionary until Finish converts it with
    /// ToContract, which attaches the check id.
    /// </summary>
    private sealed record CheckState(
        AssemblyExportFixtureCheckOutcome Outcome,
        ArtifactHash? EvidenceHash,
        string Diagnostic)
    {
        internal static CheckState Matched(string diagnostic, ArtifactHash? evidenceHash = null)
            => new(AssemblyExportFixtureCheckOutcome.Matched, evidenceHash, diagnostic);

        internal static CheckState Mismatch(string diagnostic, ArtifactHash? evidenceHash = null)
            => new(AssemblyExportFixtureCheckOutcome.Mismatch, evidenceHash, diagnostic);

        internal static CheckState Indeterminate(string diagnostic, ArtifactHash? evidenceHash = null)
            => new(AssemblyExportFixtureCheckOutcome.Indeterminate, evidenceHash, diagnostic);

        internal AssemblyExportFixtureCheck ToContract(string checkId)
            => new(checkId, 1, Outcome, EvidenceHash, Diagnostic);
    }

    /// <summary>
    /// Compared only through CanonicalEquals and hashed as evidence; the attribute tells the
    /// canonical serializer how to treat the component list.
    /// </summary>
    private sealed record BomComponentCensusDigest(
        [property: CanonicalCollection(CanonicalCollectionSemantics.SemanticSet, "reference")]
        IReadOnlyList<BomComponentDigestRow> Components);

    /// <summary>
    /// Carries FootprintId and the inclusion flags as well as the printed fields, so a component
    /// that moves in or out of the BOM changes the digest even when its visible fields stay the
    /// same.
    /// </summary>
    private sealed record BomComponentDigestRow(
        Guid FootprintId,
        string Reference,
        string EffectiveValue,
        string FootprintLibraryId,
        string ObservedMpn,
        string ObservedManufacturer,
        bool EffectiveDnp,
        bool EffectiveExcludeFromBom,
        bool IncludedInBom);

    private sealed record PickAndPlaceComponentCensusDigest(
        [property: CanonicalCollection(CanonicalCollectionSemantics.SemanticSet, "reference")]
        IReadOnlyList<PickAndPlaceComponentDigestRow> Components);

    /// <summary>
    /// Positions are stored as nanometres after origin and rotation as text, so pose comparison is
    /// exact with no floating-point tolerance.
    /// </summary>
    private sealed record PickAndPlaceComponentDigestRow(
        Guid FootprintId,
        string Reference,
        string EffectiveValue,
        string FootprintLibraryId,
        bool EffectiveDnp,
        bool EffectiveExcludeFromPosFiles,
        bool ExcludedByPnpPrefix,
        bool IncludedInPickAndPlace,
        bool IsPlacedAutoplaceStatus,
        long XNmAfterOrigin,
        long YNmAfterOrigin,
        string RotationDegreesText,
        string Side);

    private static BomComponentCensusDigest ProjectBomComponentCensus(
        IReadOnlyList<AssemblyExportFixtureComponentObservation> components)
        => new(components.Select(component => new BomComponentDigestRow(
                component.FootprintId, component.Reference, component.EffectiveValue,
                component.FootprintLibraryId, component.ObservedMpn, component.ObservedManufacturer,
                component.EffectiveDnp, component.EffectiveExcludeFromBom, component.IncludedInBom))
            .ToArray());

    private static PickAndPlaceComponentCensusDigest ProjectPickAndPlaceComponentCensus(
        IReadOnlyList<AssemblyExportFixtureComponentObservation> components)
        => new(components.Select(component => new PickAndPlaceComponentDigestRow(
                component.FootprintId, component.Reference, component.EffectiveValue,
                component.FootprintLibraryId, component.EffectiveDnp, component.EffectiveExcludeFromPosFiles,
                component.ExcludedByPnpPrefix, component.IncludedInPickAndPlace, component.IsPlacedAutoplaceStatus,
                component.XNmAfterOrigin, component.YNmAfterOrigin, component.RotationDegreesText, component.Side))
            .ToArray());
    /// <summary>
    /// Digest of grouped CSV rows, unlike BomComponentCensusDigest, which digests per-component
    /// observations.
    /// </summary>
    private sealed record BomCensusDigest([property: CanonicalCollection] IReadOnlyList<BomDigestRow> Rows);
    private sealed record BomDigestRow(
        [property: CanonicalCollection(CanonicalCollectionSemantics.SemanticSet)]
        IReadOnlyList<string> References,
        string Value,
        string Footprint,
        int Quantity,
        string ObservedMpn,
        string ObservedManufacturer);

    /// <summary>
    /// Orders rows by value, footprint, MPN and manufacturer, all ordinal, then by the joined
    /// references; nulls sort first. For example, "10k" sorts before "1k" because '0' (0x30) is
    /// below 'k' (0x6B).
    /// </summary>
    private sealed class BomDigestRowComparer : IComparer<BomDigestRow>
    {
        internal static readonly BomDigestRowComparer Instance = new();
        public int Compare(BomDigestRow? left, BomDigestRow? right)
        {
            if (ReferenceEquals(left, right))
            {
                return 0;
            }

            if (left is null)
            {
                return -1;
            }

            if (right is null)
            {
                return 1;
            }

            var comparison = string.Compare(left.Value, right.Value, StringComparison.Ordinal);
            if (comparison != 0)
            {
                return comparison;
            }

            comparison = string.Compare(left.Footprint, right.Footprint, StringComparison.Ordinal);
            if (comparison != 0)
            {
                return comparison;
            }

            comparison = string.Compare(left.ObservedMpn, right.ObservedMpn, StringComparison.Ordinal);
            if (comparison != 0)
            {
                return comparison;
            }

            comparison = string.Compare(left.ObservedManufacturer, right.ObservedManufacturer, StringComparison.Ordinal);
            // References are joined with U+001F, which separates entries so that ["R1", "R2"] and
            // ["R1R2"] do not produce the same key.
            return comparison != 0
                ? comparison
                : string.Compare(string.Join('\u001F', left.References), string.Join('\u001F', right.References), StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Digest of parsed or expected placement rows, hashed as census evidence and compared row by
    /// row in ComparePickAndPlaceRows.
    /// </summary>
    private sealed record PickAndPlaceCensusDigest([property: CanonicalCollection] IReadOnlyList<PickAndPlaceDigestRow> Rows);
    private sealed record PickAndPlaceDigestRow(
        string Reference,
        string Value,
        string Footprint,
        long XNm,
        long YNm,
        string RotationDegreesText,
        string Side);

    /// <summary>
    /// None means all rows agree; Row means membership, value or footprint differ; Pose means only
    /// position, rotation or side differ.
    /// </summary>
    private enum PickAndPlaceMismatchKind
    {
        None,
        Row,
        Pose
    }
}
