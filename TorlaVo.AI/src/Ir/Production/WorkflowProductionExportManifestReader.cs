/*
 * Finds the single production-manifest file in an exact fabrication census, decodes it, and checks
 * it, returning the parsed document with its hashes and any issues found. A rejected census, or a
 * manifest that is missing or ambiguous, ends evaluation early with no document and one or more
 * issues. Past that point, every check only adds a soft issue to a list and evaluation carries on.
 * So a caller can receive a parsed document together with issues, or a null document with the
 * census and file-set hashes still filled in.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Ir.Production;

internal static class WorkflowProductionExportManifestReader
{
    /// <summary>
    /// Files are matched to this name case-insensitively first; the exact-case comparison further
    /// down then flags a differently cased match as non-canonical instead of treating it as
    /// missing.
    /// </summary>
    private const string ManifestFileName = "torlavo-production-export.v1.json";

    internal static WorkflowProductionExportManifestEvaluationResult Evaluate(
        DetachedFabricationFileCensusObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);

        // The census hash is read here only to test that it is present. The rejection result still
        // passes it on, even when null, along with null document, file and file-set hashes.
        if (!observation.IsExact || observation.Evaluation.Document is null ||
            observation.Evaluation.CensusContentHash is not { } censusContentHash)
        {
            // Each census issue becomes one CensusRejected issue. When the census reports none, a
            // single generic issue is used so that a rejection never comes back with an empty
            // issue list.
            WorkflowProductionExportManifestIssue[] issues = observation.Evaluation.Issues.Count == 0
                ? [Issue(WorkflowProductionExportManifestIssueCode.CensusRejected, "The fabrication census observation is not exact.")]
                : observation.Evaluation.Issues.Select(
                        issue => Issue(
                            WorkflowProductionExportManifestIssueCode.CensusRejected,
                            $"Fabrication census rejected ({issue.Code}): {issue.Diagnostic}"))
                    .ToArray();
            return new WorkflowProductionExportManifestEvaluationResult(
                null, null, observation.Evaluation.CensusContentHash, null, issues);
        }

        ArtifactHash censusHash = censusContentHash;
        // The observed files and the census descriptors are filtered separately, so the two sides
        // can disagree in count.
        DetachedFabricationFileSnapshot[] snapshots = observation.Files
            .Where(file => string.Equals(
                file.RelativePath, ManifestFileName, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        DetachedFabricationFileDescriptor[] descriptors = observation.Evaluation.Document.Body.Files
            .Where(file => string.Equals(
                file.RelativePath, ManifestFileName, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Absence on either side counts as missing, even when the other side has several matches.
        // For example, two snapshots and no descriptor gives ManifestMissing, not
        // ManifestAmbiguous.
        if (snapshots.Length == 0 || descriptors.Length == 0)
        {
            return Invalid(
                censusHash,
                observation.Evaluation.Document.Body.FileSetHash,
                WorkflowProductionExportManifestIssueCode.ManifestMissing,
                "The fixed workflow production-manifest payload is absent.");
        }

        // More than one match on a side, such as two names differing only in case, is ambiguous,
        // because no single file can be chosen.
        if (snapshots.Length != 1 || descriptors.Length != 1)
        {
            return Invalid(
                censusHash,
                observation.Evaluation.Document.Body.FileSetHash,
                WorkflowProductionExportManifestIssueCode.ManifestAmbiguous,
                "The workflow production-manifest payload is ambiguous.");
        }

        DetachedFabricationFileSnapshot snapshot = snapshots[0];
        DetachedFabricationFileDescriptor descriptor = descriptors[0];
        ArtifactHash fileContentHash = snapshot.ContentHash;

        List<WorkflowProductionExportManifestIssue> softIssues = [];
        if (!string.Equals(snapshot.RelativePath, ManifestFileName, StringComparison.Ordinal) ||
            !string.Equals(descriptor.RelativePath, ManifestFileName, StringComparison.Ordinal))
        {
            softIssues.Add(Issue(
                WorkflowProductionExportManifestIssueCode.ManifestInvalidOrNonCanonical,
                "The workflow production-manifest filename is not canonical."));
        }

        // Both hash and byte length must agree for the descriptor to bind the bytes that were
        // actually read.
        if (descriptor.ContentHash != fileContentHash || descriptor.ByteLength != snapshot.ByteLength)
        {
            softIssues.Add(Issue(
                WorkflowProductionExportManifestIssueCode.CensusBindingMismatch,
                "The census descriptor does not bind the exact workflow production-manifest bytes."));
        }

        WorkflowProductionExportManifestDocument? document = null;
        try
        {
            // The strict decoder throws on invalid UTF-8 rather than substituting characters, and
            // that exception is caught below as an invalid document.
            string json = s_strictUtf8.GetString(snapshot.ExactBytes.AsSpan());
            document = CanonicalDesignJson.Deserialize<WorkflowProductionExportManifestDocument>(json);
            // Round trip: the parsed document is re-serialized and compared byte for byte with the
            // file. Any difference in spacing or property order flags the file as non-canonical,
            // but the parsed document is still kept.
            byte[] canonical = CanonicalDesignJson.SerializeToUtf8Bytes(document);
            if (!canonical.AsSpan().SequenceEqual(snapshot.ExactBytes.AsSpan()))
            {
                softIssues.Add(Issue(
                    WorkflowProductionExportManifestIssueCode.ManifestInvalidOrNonCanonical,
                    "The workflow production-manifest bytes are not the canonical document encoding."));
            }
        }
        catch (Exception exception) when (
            exception is DecoderFallbackException or JsonException or ArgumentException or
            FormatException or InvalidOperationException or NotSupportedException or OverflowException)
        {
            softIssues.Add(Issue(
                WorkflowProductionExportManifestIssueCode.ManifestInvalidOrNonCanonical,
                "The workflow production manifest is not a valid canonical v1 document."));
        }

        if (document is not null)
        {
            WorkflowProductionExportManifestBody body = document.Body;
            if (!string.Equals(body.SchemaId, "torlavo.ai.workflow-production-export", StringComparison.Ordinal) ||
                body.SchemaVersion != 1 ||
                !string.Equals(body.ProducerId, "torlavo.workflow-production-export-service", StringComparison.Ordinal) ||
                !string.Equals(body.ProducerVersion, "v1", StringComparison.Ordinal))
            {
                softIssues.Add(Issue(
                    WorkflowProductionExportManifestIssueCode.UnsupportedSchema,
                    "The workflow production-manifest schema or producer identity is unsupported."));
            }

            if (!string.Equals(body.ProfileId, "torlavo.production-fabrication.comprehensive", StringComparison.Ordinal) ||
                body.ProfileVersion != 1)
            {
                softIssues.Add(Issue(
                    WorkflowProductionExportManifestIssueCode.UnsupportedProfile,
                    "The workflow production-manifest output profile is unsupported."));
            }

            // The seal is recomputed over the canonical body and must equal the stored BodyHash.
            if (CanonicalDesignJson.ComputeHash(body) != document.BodyHash)
            {
                softIssues.Add(Issue(
                    WorkflowProductionExportManifestIssueCode.BodySealMismatch,
                    "The workflow production-manifest body seal does not match its canonical body."));
            }
        }

        // The file content hash is returned even when parsing failed, and the list of soft issues
        // may be empty.
        return new WorkflowProductionExportManifestEvaluationResult(
            document,
            fileContentHash,
            censusHash,
            observation.Evaluation.Document.Body.FileSetHash,
            softIssues);
    }

    private static WorkflowProductionExportManifestEvaluationResult Invalid(
        ArtifactHash censusContentHash,
        ArtifactHash fileSetHash,
        WorkflowProductionExportManifestIssueCode code,
        string diagnostic) =>
        new(null, null, censusContentHash, fileSetHash, [Issue(code, diagnostic)]);

    private static WorkflowProductionExportManifestIssue Issue(
        WorkflowProductionExportManifestIssueCode code,
        string diagnostic) => new(code, diagnostic);

    /// <summary>
    /// The second argument makes decoding throw on invalid bytes.
    /// </summary>
    private static readonly UTF8Encoding s_strictUtf8 = new(false, true);
}
