/*
 * Checks that a candidate from an authentic, current production frontier is identical by reference
 * to one of its retained members, and only then rebuilds that candidate's layout plan into a
 * single flat root schematic. The input's embedded symbol payloads are loaded, and the planner
 * geometry is re-verified against them. The schematic is serialized into an in-memory one-file
 * bundle, read back strictly, and compared field by field. Each rejection becomes an Indeterminate
 * result with a single issue code. Successes are recorded in a weak identity table, so WasIssued
 * can later tell results produced here from objects built elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using TorlaVo.AI.Ir.Intent;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;
using SchematicModel = TorlaVo.Core.Model.Schematic.Schematic;

namespace TorlaVo.AI.Ir;

/// <summary>
/// Narrow continuation of the production candidate-input root. Given only
/// the frozen input root and an exact candidate from its retained production
/// frontier, it statically materializes a flat KiCad schematic artifact and
/// strictly reads that artifact back. It does not infer a project, discover or execute
/// provider work, perform DRC/export/quality scoring, repair, compare scores,
/// choose a winner, or publish authority.
/// </summary>
internal static class SchematicProductionFinalistMaterializer
{
    internal const string PolicyIdentity = "schematic-production-finalist-materializer/flat-v1";

    /// <summary>
    /// Weak-keyed identity registry of every materialized candidate this class returned. Keys are
    /// compared by reference, and an entry does not keep its candidate alive.
    /// </summary>
    private static readonly ConditionalWeakTable<
        SchematicProductionMaterializedCandidate, object> Issued = new();
    private const string RootRelativePath = "root.kicad_sch";

    internal static SchematicProductionFinalistMaterializationResult Materialize(
        SchematicProductionFinalistSourceFrontier frontier,
        SchematicProductionFinalistSourceCandidate sourceCandidate,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(frontier);
        ArgumentNullException.ThrowIfNull(sourceCandidate);
        // Cancellation is reported as a result rather than thrown, and this check comes before any
        // frontier or candidate check runs.
        if (cancellationToken.IsCancellationRequested)
        {
            return Indeterminate(
                SchematicProductionFinalistMaterializationIssueCode.CancellationRequested,
                sourceCandidate.CandidateId,
                "Production materialization was cancelled before realization began.");
        }

        if (!frontier.IsAuthenticallyIssued || !frontier.IsSourceCurrent)
        {
            return Indeterminate(
                SchematicProductionFinalistMaterializationIssueCode.FrontierNotAuthenticOrCurrent,
                sourceCandidate.CandidateId,
                "The production source frontier is not authentic and current.");
        }

        // Membership is tested by reference, not by value. An equal-looking copy of a retained
        // candidate, or one bound to a different input object, is rejected here. The candidate
        // must also carry the default disposition, a plan, a successful build result and no plan
        // integrity findings.
        if (sourceCandidate.Disposition != default ||
            sourceCandidate.Plan is null ||
            sourceCandidate.BuildResult is not { Succeeded: true } ||
            !sourceCandidate.PlanIntegrityFindings.IsEmpty ||
            !ReferenceEquals(sourceCandidate.Input, frontier.Input) ||
            !frontier.ProductionCandidates.Any(candidate => ReferenceEquals(candidate, sourceCandidate)))
        {
            return Indeterminate(
                SchematicProductionFinalistMaterializationIssueCode.CandidateNotRetainedMember,
                sourceCandidate.CandidateId,
                "Only an exact retained member of the authentic production frontier can be materialized.");
        }

        // The runtime captured here supplies the UUID sessions, intent, page selection and
        // postprocess context used by every later step. If capture fails, its own diagnostic
        // becomes the issue text.
        if (!SchematicProductionBuildRuntime.TryCapture(
                frontier.Input, sourceCandidate, out var runtime, out var captureDiagnostic))
        {
            return Indeterminate(
                SchematicProductionFinalistMaterializationIssueCode.RuntimeBindingInvalid,
                sourceCandidate.CandidateId,
                captureDiagnostic);
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            SchematicModel schematic = CreateSeed(runtime);
            // On failure, the partly seeded schematic is simply abandoned, because the method
            // returns here before the schematic is used.
            if (!TryLoadExactAssets(runtime.Input, schematic, out Dictionary<string, LibSymbol>? loaded))
            {
                return Indeterminate(
                    SchematicProductionFinalistMaterializationIssueCode.AssetPayloadInvalid,
                    sourceCandidate.CandidateId,
                    "An input-owned embedded symbol payload is malformed, non-canonical, renamed, or incomplete.");
            }

            LibSymbolPinGeometry geometry = new(loaded!, runtime.CreateUuidSession("geometry"));
            // Recomputes the geometry profile digest from the canonical design and the freshly
            // parsed symbols. It must equal, ordinally, the identity recorded with the input's
            // assets, so planning and realization use the same pin geometry.
            if (!SchematicEffectiveGeometryProfileDigest.Create(runtime.Input.Design.CreateCanonicalDesign(), geometry)
                    .Equals(runtime.Input.Context.Assets.EffectiveGeometryProfileIdentity, StringComparison.Ordinal))
            {
                return Indeterminate(
                    SchematicProductionFinalistMaterializationIssueCode.GeometryProfileMismatch,
                    sourceCandidate.CandidateId,
                    "The exact input-owned assets do not reproduce the qualified planner geometry.");
            }

            return BuildAndReadBack(frontier, sourceCandidate, runtime, schematic, loaded!, geometry, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return Indeterminate(
                SchematicProductionFinalistMaterializationIssueCode.CancellationRequested,
                sourceCandidate.CandidateId,
                "Production materialization was cancelled before the exact bundle was complete.");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or InvalidOperationException or
                                       KeyNotFoundException or OverflowException or
                                       SchematicCompilerContractException or ParseException)
        {
            return Indeterminate(
                SchematicProductionFinalistMaterializationIssueCode.BuildFailed,
                sourceCandidate.CandidateId,
                "The static schematic realization engine failed (" + ex.GetType().Name + ").");
        }
    }

    /// <summary>
    /// Only objects added by BuildAndReadBack pass this check. Null, or a structurally identical
    /// object made elsewhere, yields false.
    /// </summary>
    internal static bool WasIssued(SchematicProductionMaterializedCandidate? candidate) =>
        candidate is not null && Issued.TryGetValue(candidate, out _);

    /// <summary>
    /// Builds the empty root document from the candidate's document snapshot, taking its UUID from
    /// the "document" session. The read-back later compares this root UUID against the parsed file.
    /// </summary>
    private static SchematicModel CreateSeed(SchematicProductionBuildRuntime runtime)
    {
        SchematicDocumentSnapshot document = runtime.Candidate.PostprocessContext.Document;
        SchematicUuidSession session = runtime.CreateUuidSession("document");
        SchematicModel result = new()
        {
            Uuid = session.Next("root"),
            FormatVersion = document.FormatVersion,
            Generator = document.Generator,
            Paper = document.InitialPaper,
            Title = document.EffectiveTitle,
            Date = document.EffectiveDate,
            Revision = document.Revision,
            Company = document.Company,
            SourceFilePath = string.Empty
        };
        result.MarkUuidForSerialization();
        return result;
    }

    private static bool TryLoadExactAssets(
        SchematicProductionInputRoot input,
        SchematicModel schematic,
        out Dictionary<string, LibSymbol>? loaded)
    {
        loaded = new Dictionary<string, LibSymbol>(StringComparer.Ordinal);
        // The requested IDs are sorted ordinally, but the payload order is used as given. The
        // assets must therefore already be in ordinal order with the same count. For example,
        // requested {"B:x","A:y"} sorts to ["A:y","B:x"], and a payload ordered ["B:x","A:y"] is
        // rejected.
        string[] requested = input.Design.RequestedSymbolLibIds.Order(StringComparer.Ordinal).ToArray();
        string[] payload = input.Assets.Assets.Select(static asset => asset.FullLibId).ToArray();
        if (!requested.SequenceEqual(payload, StringComparer.Ordinal))
        {
            loaded = null;
            return false;
        }

        foreach (SchematicProductionAssetPayload asset in input.Assets.Assets)
        {
            LibSymbol parsed;
            try
            {
                parsed = KicadSchParser.ParseLibSymbolDefinition(asset.DefinitionPayload);
            }
            catch (Exception ex) when (ex is ParseException or FormatException or InvalidOperationException)
            {
                loaded = null;
                return false;
            }

            // Each asset must round-trip exactly: its parsed name equals its lib ID, reserializing
            // reproduces the payload string byte for byte, and the hash matches the stored
            // SHA-256. TryAdd comes last and catches a repeated lib ID that the sequence check let
            // through.
            if (!parsed.Name.Equals(asset.FullLibId, StringComparison.Ordinal) ||
                !KicadSchSerializer.SerializeLibSymbolDefinition(parsed)
                    .Equals(asset.DefinitionPayload, StringComparison.Ordinal) ||
                !SchematicProductionAssetPayloadHash(parsed)
                    .Equals(asset.DefinitionSha256, StringComparison.Ordinal) ||
                !loaded.TryAdd(asset.FullLibId, parsed))
            {
                loaded = null;
                return false;
            }
            schematic.LibSymbols.Add(asset.FullLibId, parsed);
        }
        return true;
    }

    private static SchematicProductionFinalistMaterializationResult BuildAndReadBack(
        SchematicProductionFinalistSourceFrontier frontier,
        SchematicProductionFinalistSourceCandidate sourceCandidate,
        SchematicProductionBuildRuntime runtime,
        SchematicModel schematic,
        Dictionary<string, LibSymbol> loaded,
        IPinGeometry geometry,
        CancellationToken cancellationToken)
    {
        SchematicLayoutPlan plan = sourceCandidate.Plan!;
        // The plan is re-signed and re-checked with the asset-backed geometry. A retained plan
        // whose signature drifted, or that now yields any integrity finding, is treated as changed
        // source.
        if (!SchematicLayoutPlanSemanticSignature.Create(plan)
                .Equals(sourceCandidate.PlanSemanticSignature, StringComparison.Ordinal) ||
            LayoutPlanIntegrity.Check(plan, geometry).Any())
        {
            return Indeterminate(
                SchematicProductionFinalistMaterializationIssueCode.SourceChanged,
                sourceCandidate.CandidateId,
                "The retained plan changed or no longer passes the exact asset-backed integrity check.");
        }

        BoardDesign design = runtime.Input.Design.CreateCanonicalDesign();
        ReconciledIntent intent = runtime.CreateIntent();
        List<string> realizationDiagnostics = [];
        List<(string Id, TorlaVo.Core.Geometry.Box2L Box)> realizationBoxes = [];
        SchematicUuidSession session = runtime.CreateUuidSession("artifact");
        // The flat instance path is "/" followed by the root UUID in hyphenated "D" form, for
        // example a 36-character GUID giving a 37-character path.
        string? flatInstancePath = "/" + schematic.Uuid.ToString("D");
        // Realization mutates the schematic in place and appends to the two lists. It draws UUIDs
        // from a separate "artifact" session, so they do not collide with the document or geometry
        // sessions.
        SchematicPlanRealizationOutcome realization = SchematicPlanRealizer.Realize(
            schematic,
            plan,
            loaded,
            design,
            intent,
            flatInstancePath,
            runtime.Candidate.PostprocessContext.Document.ProjectName,
            runtime.Candidate.PostprocessContext.Text,
            runtime.PageSelection,
            runtime.Input.Design.IsSynthesizedFlatPath,
            runtime.Candidate.PostprocessContext.Document.RootSheetPage,
            runtime.Candidate.PostprocessContext.Document.EmbeddedFonts,
            SchematicPlanRealizationProfile.Default,
            realizationDiagnostics,
            realizationBoxes,
            session,
            cancellationToken);
        int symbols = realization.SymbolsPlaced;
        int nets = realization.NetsRealized;
        // Clears the path again after realization. ReadBackMatches requires an empty
        // SourceFilePath on the parsed model.
        schematic.SourceFilePath = string.Empty;
        // This is the last cancellation point before serialization. The thrown exception is turned
        // into CancellationRequested by Materialize.
        cancellationToken.ThrowIfCancellationRequested();

        string text = KicadSchSerializer.Serialize(schematic);
        // Encoding.GetBytes emits no byte order mark, so the file bytes are exactly the serialized
        // UTF-8 text.
        SchematicArtifactFile file = new(
            RootRelativePath,
            System.Text.Encoding.UTF8.GetBytes(text));
        SchematicArtifactBundle bundle = new(RootRelativePath, [file]);
        // The bundle is read from memory, so the check covers only what the serialized bytes
        // carry, not the in-memory model.
        SchematicArtifactBundleReadResult readBack = SchematicArtifactBundleReader.Read(bundle);
        if (!readBack.IsComplete ||
            !ReadBackMatches(runtime, schematic, readBack.Model!))
        {
            return Indeterminate(
                SchematicProductionFinalistMaterializationIssueCode.ReadBackRejected,
                sourceCandidate.CandidateId,
                "Strict fresh read-back did not reproduce the complete flat artifact contract.");
        }

        // Source currency is checked a second time after all the work. A frontier or candidate
        // that went stale during materialization is not issued, even with a valid artifact.
        if (!frontier.IsSourceCurrent || !sourceCandidate.IsSourceCurrent)
        {
            return Indeterminate(
                SchematicProductionFinalistMaterializationIssueCode.SourceChanged,
                sourceCandidate.CandidateId,
                "The qualified source changed while its artifact was being materialized.");
        }

        SchematicProductionMaterializedCandidate materialized = new(
            frontier,
            sourceCandidate,
            runtime,
            bundle,
            readBack.Model!,
            symbols,
            nets,
            realizationDiagnostics);
        // Registration happens only after every check has passed. That ordering is what makes
        // WasIssued mean "fully validated here".
        Issued.Add(materialized, new object());
        return SchematicProductionFinalistMaterializationResult.Materialized(materialized);
    }

    /// <summary>
    /// Confirms the artifact is flat: exactly one screen, one occurrence path, no sheet symbols,
    /// and one sheet instance at "/" carrying the root page. The parsed model must also have an
    /// explicitly present root UUID equal to the built one, and title, date, revision, company,
    /// format version, generator and embedded-font flag equal to the document snapshot.
    /// </summary>
    private static bool ReadBackMatches(
        SchematicProductionBuildRuntime runtime,
        SchematicModel built,
        SchematicArtifactBundleReadModel readBack)
    {
        SchematicModel parsed = readBack.ParseFresh(RootRelativePath);
        SchematicDocumentSnapshot document = runtime.Candidate.PostprocessContext.Document;
        return readBack.Screens.Length == 1 &&
               readBack.OccurrenceExpectation.OccurrencePaths.Length == 1 &&
               parsed.Sheets.Count == 0 &&
               parsed.Uuid == built.Uuid && parsed.HasExplicitUuid &&
               parsed.Title.Equals(document.EffectiveTitle, StringComparison.Ordinal) &&
               parsed.Date.Equals(document.EffectiveDate, StringComparison.Ordinal) &&
               parsed.Revision.Equals(document.Revision, StringComparison.Ordinal) &&
               parsed.Company.Equals(document.Company, StringComparison.Ordinal) &&
               parsed.FormatVersion == document.FormatVersion &&
               parsed.Generator.Equals(document.Generator, StringComparison.Ordinal) &&
               parsed.EmbeddedFonts == document.EmbeddedFonts &&
               parsed.SheetInstances.Count == 1 &&
               parsed.SheetInstances[0].Path.Equals("/", StringComparison.Ordinal) &&
               parsed.SheetInstances[0].Page.Equals(document.RootSheetPage, StringComparison.Ordinal) &&
               string.IsNullOrEmpty(parsed.SourceFilePath);
    }

    /// <summary>
    /// Lowercase hexadecimal SHA-256 (64 characters) of the canonical serialization encoded as
    /// UTF-8. Because the round-trip check has already passed, this equals the hash of the stored
    /// payload text.
    /// </summary>
    private static string SchematicProductionAssetPayloadHash(LibSymbol definition) =>
        Convert.ToHexStringLower(SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(
                KicadSchSerializer.SerializeLibSymbolDefinition(definition))));

    /// <summary>
    /// Every rejection path produces a result holding exactly one issue, tagged with the
    /// candidate's ID.
    /// </summary>
    private static SchematicProductionFinalistMaterializationResult Indeterminate(
        SchematicProductionFinalistMaterializationIssueCode code,
        string candidateId,
        string diagnostic) =>
        SchematicProductionFinalistMaterializationResult.Indeterminate(
            [new SchematicProductionFinalistMaterializationIssue(code, candidateId, diagnostic)]);
}
