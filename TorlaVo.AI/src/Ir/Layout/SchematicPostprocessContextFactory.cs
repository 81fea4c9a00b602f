/*
 * Builds the post-process context snapshot for flat schematic compilation, after checking that the
 * compiled schematic's embedded symbol definitions and the prepared assets match the design's
 * requested symbol IDs. CreateIncomplete validates the inputs, derives a revision identity through
 * CreateDesignRevisionIdentity, and bundles document metadata, asset evidence and fixed policy
 * version strings. WithIntent later swaps only the intent on a capture that CreateIncomplete
 * produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorlaVo.AI.Ir.Intent;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Assembles the post-process context snapshot for the flat schematic compiler.
///
/// Captures produced here are marked incomplete, because the flat schematic
/// postpasses still consume ambient execution state.
/// </summary>
internal static class SchematicPostprocessContextFactory
{
    /// <summary>
    /// Prefix fed into the revision hash; changing it changes every revision identity this factory
    /// derives.
    /// </summary>
    internal const string FlatDesignRevisionPrefix = "flat-schematic-design-revision-sha256/v1:";
    internal const string PipelinePolicyVersion = "flat-schematic-postprocess/v1";
    internal const string PowerPolicyVersion = "flat-schematic-power-flags/v1";
    internal const string TextPolicyVersion = "text-deconfliction/v1";
    internal const string AnnotationPolicyVersion = "annotation-realization/v1";
    internal const string PagePolicyVersion = "flat-schematic-page-fit/v1";
    internal const string SerializerPolicyVersion = "kicad-sch-serializer/v1";
    internal const string SemanticNoisePolicyVersion = "schematic-uuid-finalist-noise/v1";
    /// <summary>
    /// WithIntent compares against this exact text, together with the Incomplete binding, to
    /// recognise captures made here.
    /// </summary>
    internal const string IncompleteReason =
        "Flat schematic postpasses still consume ambient execution state; explicit snapshot binding is pending.";

    internal static SchematicPostprocessContextSnapshot CreateIncomplete(
        BoardDesign design,
        ReconciledIntent postprocessIntent,
        string projectName,
        IPinGeometry geometry,
        Schematic schematic,
        SchematicTextPostprocessSnapshot capturedTextPolicy,
        IReadOnlyList<SchematicCompilerPreparedAsset> preparedAssets)
    {
        ArgumentNullException.ThrowIfNull(design);
        // An empty or whitespace project name is rejected; postprocessIntent is not checked and is
        // stored as given, null included.
        ArgumentException.ThrowIfNullOrWhiteSpace(projectName);
        ArgumentNullException.ThrowIfNull(geometry);
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(capturedTextPolicy);
        ArgumentNullException.ThrowIfNull(preparedAssets);

        // This one snapshot supplies both the revision hash and the requested symbol IDs that the
        // checks below compare against.
        var designSnapshot = new BoardDesignPostprocessSnapshot(design);
        var revision = CreateDesignRevisionIdentity(designSnapshot);
        // A null EmbeddedFonts flag is recorded as false; the remaining literal values are fixed
        // for every capture.
        var document = new SchematicDocumentSnapshot(
            projectName,
            schematic.Title,
            schematic.Date,
            schematic.FormatVersion,
            schematic.Generator,
            schematic.Paper,
            schematic.Revision,
            schematic.Company,
            schematic.EmbeddedFonts ?? false,
            "1",
            25400L,
            12700L,
            SemanticNoisePolicyVersion);
        // Fails on any embedded definition the design did not request. For example, keys {A, B, C}
        // with requested [A, C] throws naming "B". Sorting keeps the message stable. Requested IDs
        // that have no definition are not caught here.
        var unrequestedDefinitions = schematic.LibSymbols.Keys
            .Except(designSnapshot.RequestedSymbolLibIds, StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();
        if (unrequestedDefinitions.Length != 0)
        {
            throw new ArgumentException(
                "The fresh compiler schematic contains unrequested embedded definitions: " +
                string.Join(", ", unrequestedDefinitions),
                nameof(schematic));
        }

        var assets = preparedAssets.ToArray();
        // Null assets are rejected first, so the FullLibId and Evidence reads below cannot meet a
        // null.
        if (Array.Exists(assets, asset => asset is null))
        {
            throw new ArgumentException("Prepared assets cannot contain null.", nameof(preparedAssets));
        }

        var orderedAssets = assets.Select(asset => asset).ToArray();
        // Order and count must both match. Requested [A, B] with assets [B, A] or [A] throws.
        if (!designSnapshot.RequestedSymbolLibIds.SequenceEqual(
                orderedAssets.Select(asset => asset.FullLibId),
                StringComparer.Ordinal))
        {
            throw new ArgumentException(
                "Prepared assets must retain the exact requested symbol-ID order.",
                nameof(preparedAssets));
        }

        foreach (var asset in orderedAssets)
        {
            // Each asset is checked against the schematic's embedded definitions before its
            // evidence is captured.
            asset.ThrowIfChanged(schematic.LibSymbols);
        }

        // Evidence follows the requested-ID order confirmed above, alongside a digest taken over
        // the design and geometry.
        var assetSnapshot = new SchematicCompilerAssetSnapshot(
            SchematicEffectiveGeometryProfileDigest.Create(design, geometry),
            orderedAssets.Select(asset => asset.Evidence));
        var policy = new SchematicPostprocessPolicySnapshot(
            PipelinePolicyVersion,
            PowerPolicyVersion,
            TextPolicyVersion,
            AnnotationPolicyVersion,
            PagePolicyVersion,
            SerializerPolicyVersion);
        return new SchematicPostprocessContextSnapshot(
            revision,
            document,
            designSnapshot,
            capturedTextPolicy,
            assetSnapshot,
            policy,
            postprocessIntent,
            SchematicPostprocessContextBinding.Incomplete,
            IncompleteReason);
    }

    internal static SchematicPostprocessContextSnapshot WithIntent(
        SchematicPostprocessContextSnapshot captured,
        ReconciledIntent postprocessIntent)
    {
        ArgumentNullException.ThrowIfNull(captured);
        // Rejects snapshots with any other binding or reason text, so only this factory's
        // incomplete captures are rebound.
        if (captured.Binding != SchematicPostprocessContextBinding.Incomplete ||
            !captured.IncompleteReason.Equals(IncompleteReason, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Only this compiler factory's incomplete capture can be rebound.",
                nameof(captured));
        }

        // Every captured field is reused unchanged, including binding and reason; only the intent
        // is replaced.
        return new SchematicPostprocessContextSnapshot(
            captured.DesignRevisionIdentity,
            captured.Document,
            captured.Design,
            captured.Text,
            captured.Assets,
            captured.Policy,
            postprocessIntent,
            captured.Binding,
            captured.IncompleteReason);
    }

    internal static string CreateDesignRevisionIdentity(
        BoardDesignPostprocessSnapshot design)
    {
        ArgumentNullException.ThrowIfNull(design);
        // The hash covers only the design's stable identity under the versioned prefix, so equal
        // stable identities yield equal revision strings.
        return StableIdentityHash.Create(
            FlatDesignRevisionPrefix,
            writer => writer.Add(design.StableIdentity));
    }
}
