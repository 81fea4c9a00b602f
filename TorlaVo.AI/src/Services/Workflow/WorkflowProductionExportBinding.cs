/*
 * Builds the deterministic inputs for a production fabrication export: content hashes of
 * mechanical intent and of export settings, a Gerber project identity, and the fixed settings for
 * the one supported output profile. Hashing goes through CanonicalDesignJson over private digest
 * records, which turn doubles, enums and timestamps into invariant-culture strings so that equal
 * inputs give equal hashes. BuildGerberIdentity produces the identity that BuildSettings stores,
 * and ComputeSettingsHash then folds that identity and each setting BuildSettings assigns into one
 * hash. ComputeSettingsHash needs GenerationInstantUtc to be set, which BuildSettings copies from
 * the request.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TorlaVo.AI.Ir.Synthesis.Mechanical;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Export;

namespace TorlaVo.AI.Services.Workflow;

internal static class WorkflowProductionExportBinding
{
    /// <summary>
    /// Hashes the mechanical contract hash together with the fixed placements in the order the
    /// analysis lists them, so reordering the same placements yields a different hash.
    /// </summary>
    internal static ArtifactHash ComputeMechanicalIntentHash(
        MechanicalIntentAnalysis intent,
        string mechanicalContractHash)
    {
        // Rotation is written with the "R" format under the invariant culture, so 90.5 is always
        // "90.5" whatever the thread culture; the side is written as its enum name.
        return CanonicalDesignJson.ComputeHash(new MechanicalIntentDigest(
            mechanicalContractHash,
            intent.FixedPlacements.Select(placement => new MechanicalPlacementDigest(
                placement.RefDes,
                placement.Position.X,
                placement.Position.Y,
                placement.RotationDegrees.ToString("R", CultureInfo.InvariantCulture),
                placement.Side.ToString())).ToArray()));
    }

    /// <summary>
    /// Returns an identity with two ids: a project id that depends only on the workflow id, and a
    /// coordinates id that also depends on the board and contract hashes.
    /// </summary>
    internal static GerberProjectIdentity BuildGerberIdentity(
        DesignWorkflow workflow,
        ArtifactHash sourceBoardHash,
        string mechanicalContractHash,
        string physicalStackupContractHash,
        bool useDrillPlaceOrigin)
    {
        // Only the schema string and WorkflowId feed this id, so it stays the same across
        // revisions and board edits of one workflow.
        string projectId = Hash128(new GerberProjectSeed(
            "torlavo.ai.workflow-production-export",
            workflow.WorkflowId));
        // Changes whenever the board hash, either contract hash or the drill/place origin flag
        // changes, since each is a seed member.
        string sameCoordinatesId = Hash128(new GerberCoordinateSeed(
            "torlavo.ai.workflow-production-export",
            sourceBoardHash,
            mechanicalContractHash,
            physicalStackupContractHash,
            useDrillPlaceOrigin));
        // The revision is formatted invariantly, so revision 3 becomes "rev-3".
        return new GerberProjectIdentity(
            BuildProjectName(workflow.ProjectPath, projectId),
            projectId,
            "rev-" + workflow.Revision.ToString(CultureInfo.InvariantCulture),
            sameCoordinatesId);
    }

    /// <summary>
    /// Fills every export switch with fixed values; only the copper layers, variant name,
    /// generation time, origin choice and identity come from the caller.
    /// </summary>
    internal static FabricationExportSettings BuildSettings(
        ProductionFabricationPublishRequest request,
        IReadOnlyList<TorlaVo.Core.Model.Layers.LayerId> copperLayers,
        bool useDrillPlaceOrigin,
        GerberProjectIdentity gerberIdentity)
    {
        // Any profile other than ComprehensiveV1 throws before any settings are built.
        if (request.Profile != ProductionFabricationOutputProfile.ComprehensiveV1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                "The requested fabrication profile is unsupported.");
        }

        // Any property added or changed here must also be passed to ProductionSettingsDigest in
        // ComputeSettingsHash, or the settings hash will not reflect it. Reference prefixes in the
        // exclusion set are matched case-insensitively, so "fid" and "FID" are both excluded.
        return new FabricationExportSettings
        {
            GenerationInstantUtc = request.GenerationInstantUtc,
            GerberProjectIdentity = gerberIdentity,
            CopperLayers = copperLayers.ToList(),
            ExportFrontMask = true,
            ExportBackMask = true,
            ExportFrontPaste = true,
            ExportBackPaste = true,
            ExportFrontSilk = true,
            ExportBackSilk = true,
            ExportEdgeCuts = true,
            PnpExcludedPrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "FID" },
            MpnFieldName = "MPN",
            ManufacturerFieldName = "Manufacturer",
            VariantName = request.VariantName,
            ExportIpcD356 = false,
            ExportIpc2581 = false,
            ExportOdb = false,
            ExportGerberPlacement = true,
            ExportFootprintReport = false,
            ExportFrontAssemblyDrawing = true,
            ExportBackAssemblyDrawing = true,
            ExportLayerStackDrawing = true,
            ExportDrillMapDrawing = true,
            ExportFabricationDocumentationDrawing = true,
            PlotDrawingSheet = false,
            SubtractSoldermaskFromSilkscreen = true,
            DnpIndication = DnpIndicationMode.MarkingLayer,
            SketchPadsOnFabricationLayers = false,
            IncludePadNumbers = true,
            DrillMarks = DrillMarksMode.None,
            PlotScaling = 1,
            PlotMode = PlotMode.Filled,
            UseDrillPlaceFileOrigin = useDrillPlaceOrigin,
            MirroredPlot = false,
            NegativePlot = false,
            CheckZoneFillsBeforePlotting = false,
            UseProtelFilenameExtensions = false,
            GenerateGerberJobFile = true,
            CoordinateFormat = GerberCoordinateFormat.FortySix,
            UseExtendedX2Format = true,
            IncludeNetlistAttributes = true,
            DisableApertureMacros = false
        };
    }

    /// <summary>
    /// Reduces the settings to a ProductionSettingsDigest and hashes its canonical JSON; the
    /// constant profile id and version 1 are part of the input, so changing the version changes
    /// every hash.
    /// </summary>
    internal static ArtifactHash ComputeSettingsHash(FabricationExportSettings settings)
    {
        // Copper layer order is kept, so the same layers in a different order hash differently.
        var copperLayerIds = settings.CopperLayers
            .Select(layer => layer.ToString())
            .ToArray();
        // The prefix set has no defined enumeration order, so it is sorted case-insensitively
        // first to keep the hash stable.
        var normalizedPnpExcludedPrefixes = settings.PnpExcludedPrefixes
            .OrderBy(static value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The null-forgiving Value access throws InvalidOperationException when
        // GenerationInstantUtc is null; the "O" format keeps the full round-trip timestamp.
        return CanonicalDesignJson.ComputeHash(new ProductionSettingsDigest(
            "torlavo.production-fabrication.comprehensive",
            1,
            settings.GenerationInstantUtc!.Value.ToString("O", CultureInfo.InvariantCulture),
            settings.GerberProjectIdentity.Name,
            settings.GerberProjectIdentity.ProjectId,
            settings.GerberProjectIdentity.Revision,
            settings.GerberProjectIdentity.SameCoordinatesId,
            copperLayerIds,
            settings.ExportFrontMask,
            settings.ExportBackMask,
            settings.ExportFrontPaste,
            settings.ExportBackPaste,
            settings.ExportFrontSilk,
            settings.ExportBackSilk,
            settings.ExportEdgeCuts,
            normalizedPnpExcludedPrefixes,
            settings.MpnFieldName,
            settings.ManufacturerFieldName,
            settings.VariantName,
            settings.ExportIpcD356,
            settings.ExportIpc2581,
            settings.ExportOdb,
            settings.ExportGerberPlacement,
            settings.ExportFootprintReport,
            settings.ExportFrontAssemblyDrawing,
            settings.ExportBackAssemblyDrawing,
            settings.ExportLayerStackDrawing,
            settings.ExportDrillMapDrawing,
            settings.ExportFabricationDocumentationDrawing,
            settings.PlotDrawingSheet,
            settings.SubtractSoldermaskFromSilkscreen,
            settings.DnpIndication.ToString(),
            settings.SketchPadsOnFabricationLayers,
            settings.IncludePadNumbers,
            settings.DrillMarks.ToString(),
            settings.PlotScaling.ToString("R", CultureInfo.InvariantCulture),
            settings.PlotMode.ToString(),
            settings.UseDrillPlaceFileOrigin,
            settings.MirroredPlot,
            settings.NegativePlot,
            settings.CheckZoneFillsBeforePlotting,
            settings.UseProtelFilenameExtensions,
            settings.GenerateGerberJobFile,
            settings.CoordinateFormat.ToString(),
            settings.UseExtendedX2Format,
            settings.IncludeNetlistAttributes,
            settings.DisableApertureMacros));
    }

    /// <summary>
    /// Builds a Gerber project name from the last folder or file name of the path, with unsafe
    /// characters replaced, plus the first eight characters of the project id.
    /// </summary>
    private static string BuildProjectName(string projectPath, string projectId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectPath);
        // Trimming a trailing separator first means "/work/Board A/" yields "Board A" rather than
        // an empty name.
        string projectLeaf = Path.GetFileName(Path.TrimEndingDirectorySeparator(projectPath));
        var builder = new StringBuilder(projectLeaf.Length);
        foreach (char character in projectLeaf)
        {
            // Keeps printable ASCII from space to tilde except comma, asterisk and percent;
            // "Board,1" becomes "Board_1", and a non-ASCII letter becomes '_'.
            builder.Append(
                character is >= ' ' and <= '~' and not ',' and not '*' and not '%'
                    ? character
                    : '_');
        }

        // Trimming runs after replacement, so a leaf made only of spaces or of characters replaced
        // by '_' behaves differently: spaces vanish and fall back to "torlavo", underscores
        // survive.
        string safeProjectName = builder.ToString().Trim();
        if (safeProjectName.Length == 0)
        {
            safeProjectName = "torlavo";
        }

        // The cap applies after trimming and fallback, so names are cut to 64 characters before
        // the suffix is added.
        if (safeProjectName.Length > 64)
        {
            safeProjectName = safeProjectName[..64];
        }

        // projectId comes from Hash128 and has 32 characters, so the eight-character slice always
        // succeeds; for example "Board_1-" followed by eight hex digits.
        return safeProjectName + "-" + projectId[..8];
    }

    /// <summary>
    /// Hashes the canonical JSON bytes with SHA-256 and keeps the first 32 hex characters, which
    /// are the first 16 bytes, in lowercase, because Convert.ToHexString returns uppercase.
    /// </summary>
    private static string Hash128<T>(T value)
    {
        byte[] bytes = SHA256.HashData(CanonicalDesignJson.SerializeToUtf8Bytes(value));
        return Convert.ToHexString(bytes)[..32].ToLowerInvariant();
    }

    private sealed record GerberProjectSeed(string SchemaId, string WorkflowId);

    /// <summary>
    /// Holds every input that decides the coordinate frame; a change to any member gives a new
    /// coordinates id.
    /// </summary>
    private sealed record GerberCoordinateSeed(
        string SchemaId,
        ArtifactHash SourceBoardHash,
        string MechanicalContractHash,
        string PhysicalStackupContractHash,
        bool UseDrillPlaceFileOrigin);

    private sealed record MechanicalIntentDigest(
        string MechanicalContractHash,
        IReadOnlyList<MechanicalPlacementDigest> FixedPlacements);

    /// <summary>
    /// Rotation and side are held as strings so the hashed text does not depend on culture or enum
    /// number formatting.
    /// </summary>
    private sealed record MechanicalPlacementDigest(
        string Reference,
        long X,
        long Y,
        string RotationDegrees,
        string Side);

    /// <summary>
    /// Mirrors the settings one member per field, with enums, scaling and the timestamp already
    /// turned into strings; a new setting needs a member here to affect the hash.
    /// </summary>
    private sealed record ProductionSettingsDigest(
        string ProfileId,
        int ProfileVersion,
        string GenerationInstantUtc,
        string GerberProjectName,
        string GerberProjectId,
        string GerberProjectRevision,
        string GerberSameCoordinatesId,
        IReadOnlyList<string> CopperLayers,
        bool ExportFrontMask,
        bool ExportBackMask,
        bool ExportFrontPaste,
        bool ExportBackPaste,
        bool ExportFrontSilk,
        bool ExportBackSilk,
        bool ExportEdgeCuts,
        IReadOnlyList<string> PnpExcludedPrefixes,
        string MpnFieldName,
        string ManufacturerFieldName,
        string VariantName,
        bool ExportIpcD356,
        bool ExportIpc2581,
        bool ExportOdb,
        bool ExportGerberPlacement,
        bool ExportFootprintReport,
        bool ExportFrontAssemblyDrawing,
        bool ExportBackAssemblyDrawing,
        bool ExportLayerStackDrawing,
        bool ExportDrillMapDrawing,
        bool ExportFabricationDocumentationDrawing,
        bool PlotDrawingSheet,
        bool SubtractSoldermaskFromSilkscreen,
        string DnpIndication,
        bool SketchPadsOnFabricationLayers,
        bool IncludePadNumbers,
        string DrillMarks,
        string PlotScaling,
        string PlotMode,
        bool UseDrillPlaceFileOrigin,
        bool MirroredPlot,
        bool NegativePlot,
        bool CheckZoneFillsBeforePlotting,
        bool UseProtelFilenameExtensions,
        bool GenerateGerberJobFile,
        string CoordinateFormat,
        bool UseExtendedX2Format,
        bool IncludeNetlistAttributes,
        bool DisableApertureMacros);
}
