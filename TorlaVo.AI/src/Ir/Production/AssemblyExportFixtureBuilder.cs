/*
 * Turns exact PCB bytes into a fixture bundle. It first checks that the bytes hash to the expected
 * identity, then projects them under the policy and renders BOM and pick-and-place CSV from that
 * projection. Each CSV must pass the envelope check. The files are then described in a manifest
 * body, which is wrapped with its canonical JSON hash. Hash mismatches, projection issues,
 * envelope failures and boundary exceptions come back as a Refused result carrying a single issue,
 * while a null policy or incomplete hash throws.
 */
namespace TorlaVo.AI.Ir.Production
{
    using System;
    using System.Linq;
    using System.Text;

    using TorlaVo.Core.Design.Artifacts;
    using TorlaVo.Core.Design.Serialization;
    using TorlaVo.Core.Export;

    internal static class AssemblyExportFixtureBuilder
    {
        /// <summary>
        /// No byte-order mark is emitted, and throwOnInvalidBytes makes GetBytes throw on unpaired
        /// surrogates instead of substituting replacement characters.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        internal static AssemblyExportFixtureBuildResult Build(
            ReadOnlyMemory<byte> exactSourceBoardBytes,
            ArtifactHash expectedSourceBoardHash,
            AssemblyExportFixturePolicy policy)
        {
            if (policy is null) throw new ArgumentNullException(nameof(policy));
            if (!expectedSourceBoardHash.IsKnown)
            {
                throw new ArgumentException("Fixture source identity must be a complete hash.",
                    nameof(expectedSourceBoardHash));
            }

            // One copy is taken so the same array is hashed, projected, measured for the manifest
            // and stored in the bundle.
            byte[] sourceBytes = exactSourceBoardBytes.ToArray();
            // The binding check runs before any parsing, so bytes that differ from the expected
            // source never reach the projection.
            if (ArtifactHash.Compute(sourceBytes) != expectedSourceBoardHash)
            {
                return Refused(AssemblyExportFixtureBuildIssueCode.SourceArtifactBindingMismatch, null,
                    "The supplied PCB bytes do not reproduce the expected fixture source hash.");
            }

            if (!AssemblyExportFixtureProjection.TryCreate(
                    sourceBytes, policy, out AssemblyExportFixtureProjection projection,
                    out AssemblyExportFixtureSourceIssue issue))
            {
                // Projection issue codes are translated into build codes, while the subject and
                // diagnostic are passed through unchanged.
                return Refused(Map(issue.Code), issue.Subject, issue.Diagnostic);
            }

            try
            {
                byte[] bom = StrictUtf8.GetBytes(BomExporter.Generate(projection.Board, projection.Settings));
                byte[] pick = StrictUtf8.GetBytes(
                    PickAndPlaceExporter.Generate(projection.Board, projection.Settings));
                // Both files are checked, and if either fails the whole build is refused, so a
                // bundle never holds a partial output set.
                if (!AssemblyExportFixtureCsv.HasCanonicalEnvelope(bom) ||
                    !AssemblyExportFixtureCsv.HasCanonicalEnvelope(pick))
                {
                    return Refused(AssemblyExportFixtureBuildIssueCode.EvidenceConstructionFailed, null,
                        "The formatter produced bytes outside the v1 UTF-8/LF CSV envelope.");
                }

                var files = new[]
                {
                    new AssemblyExportFixtureFile(
                        "bom",
                        "text/csv; charset=utf-8",
                        bom),
                    new AssemblyExportFixtureFile(
                        "pick-and-place",
                        "text/csv; charset=utf-8",
                        pick)
                };

                // Descriptors keep role, media type, content hash and length but not the bytes, so
                // the manifest and its output-set hash commit to the files by hash alone.
                AssemblyExportFixtureOutputDescriptor[] outputs = files
                    .Select(file => new AssemblyExportFixtureOutputDescriptor(
                        file.Role, file.MediaType, file.ContentHash, file.ByteLength))
                    .ToArray();
                var body = new AssemblyExportFixtureManifestBody(
                    "torlavo.ai.assembly-export-fixture",
                    1,
                    "torlavo.assembly-export-fixture-builder",
                    "v1",
                    expectedSourceBoardHash,
                    sourceBytes.Length,
                    projection.Policy,
                    projection.Components,
                    outputs,
                    AssemblyExportFixtureManifestBody.ComputeOutputSetHash(outputs));
                // The envelope hash covers only the body; the document then pairs the body with
                // that hash before serialization.
                var envelopeHash = CanonicalDesignJson.ComputeHash(body);
                var document = new AssemblyExportFixtureManifestDocument(body, envelopeHash);
                byte[] manifest = CanonicalDesignJson.SerializeToUtf8Bytes(document);

                var bundle = new AssemblyExportFixtureBundle(sourceBytes, manifest, files);
                return AssemblyExportFixtureBuildResult.Complete(bundle);
            }
            catch (Exception exception) when (AssemblyExportFixtureProjection.IsBoundaryException(exception))
            {
                // Only exceptions that the projection classifies as boundary exceptions are caught
                // here, and others propagate. The diagnostic records only the exception type name,
                // not its message.
                return Refused(AssemblyExportFixtureBuildIssueCode.EvidenceConstructionFailed, null,
                    "Assembly evidence construction failed deterministically (" + exception.GetType().Name + ").");
            }
        }

        private static AssemblyExportFixtureBuildResult Refused(
            AssemblyExportFixtureBuildIssueCode code,
            string subject,
            string diagnostic)
        {
            return AssemblyExportFixtureBuildResult.Refused(
                new[] { new AssemblyExportFixtureBuildIssue(code, subject, diagnostic) });
        }

        private static AssemblyExportFixtureBuildIssueCode Map(AssemblyExportFixtureSourceIssueCode code)
        {
            switch (code)
            {
                case AssemblyExportFixtureSourceIssueCode.SourceBoardInvalidOrNonCanonical:
                    return AssemblyExportFixtureBuildIssueCode.SourceBoardInvalidOrNonCanonical;
                case AssemblyExportFixtureSourceIssueCode.ComponentIdentityCensusInvalid:
                    return AssemblyExportFixtureBuildIssueCode.ComponentIdentityCensusInvalid;
                case AssemblyExportFixtureSourceIssueCode.ExportPolicyInvalid:
                    return AssemblyExportFixtureBuildIssueCode.ExportPolicyInvalid;
                case AssemblyExportFixtureSourceIssueCode.EvidenceConstructionFailed:
                    return AssemblyExportFixtureBuildIssueCode.EvidenceConstructionFailed;
                default:
                    // A source issue code added without a case here throws instead of yielding a
                    // refusal.
                    throw new ArgumentOutOfRangeException(nameof(code), code,
                        "Unknown fixture source issue.");
            }
        }
    }
}
