/*
 * Turns a layout plan into a finished schematic by running a fixed sequence of in-place passes on
 * the same schematic. It renders the plan, places power flags, deconflicts text, and realizes
 * annotations. It then normalizes into the frame, verifies the layout and wire anchoring, appends
 * the root sheet instance and sets embedded fonts. `warnings`, `placedBoxes` and `uuids` are
 * shared across passes and accumulate as they run. The link and wire counts from rendering are the
 * only values returned.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using TorlaVo.AI.Ir.Intent;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.Providers.SemanticKernel;
using TorlaVo.AI.Rules;
using TorlaVo.Contracts.Metrics;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Geometry.Schematic;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Model.Schematic.Primitives;
using TorlaVo.Core.Schematic;

namespace TorlaVo.AI.Ir;

internal static class SchematicPlanRealizer
{
	/// <summary>
	/// Per-async-flow hook: when set, each `Realize` call reports the field-repair flag to it
	/// before text deconfliction.
	/// </summary>
	internal static readonly AsyncLocal<Action<bool>?>
		FieldRepairObserverForTests = new();

	internal static SchematicPlanRealizationOutcome Realize(
		Schematic schematic,
		SchematicLayoutPlan plan,
		Dictionary<string, LibSymbol> loaded,
		BoardDesign design,
		ReconciledIntent? intent,
		string rootOccurrencePath,
		string projectName,
		SchematicTextPostprocessSnapshot textProfile,
		SchematicPageSelectionProfile pageSelection,
		bool synthesizedFlatPath,
		string rootSheetPage,
		bool embeddedFonts,
		SchematicPlanRealizationProfile profile,
		List<string> warnings,
		List<(string FinalRef, Box2L Bounds)> placedBoxes,
		SchematicUuidSession uuids,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(schematic);
		ArgumentNullException.ThrowIfNull(plan);
		ArgumentNullException.ThrowIfNull(loaded);
		ArgumentNullException.ThrowIfNull(design);
		ArgumentNullException.ThrowIfNull(textProfile);
		ArgumentNullException.ThrowIfNull(pageSelection);
		ArgumentNullException.ThrowIfNull(profile);
		ArgumentNullException.ThrowIfNull(warnings);
		ArgumentNullException.ThrowIfNull(placedBoxes);
		ArgumentNullException.ThrowIfNull(uuids);
		// The counts come only from rendering; later passes do not change the returned values.
		var (linkCount, wireCount) = SchematicCompiler.RenderPlan(schematic,
			plan, loaded, rootOccurrencePath, projectName, warnings,
			placedBoxes, uuids, cancellationToken);
		cancellationToken.ThrowIfCancellationRequested();
		// Power output nets are computed from the design and loaded symbols, then used to decide
		// flag placement.
		var outputNets = SchematicCompiler.ComputePowerOutputNets(design, loaded);
		SchematicCompiler.PlacePowerFlags(schematic, design, loaded, outputNets,
			rootOccurrencePath, projectName, warnings, uuids, cancellationToken);

		var repairFieldsNearForeignBodies =
			profile.RepairFieldsNearForeignBodies;
		FieldRepairObserverForTests.Value?.Invoke(repairFieldsNearForeignBodies);
		// Runs after rendering and power flags, so text from both is already in the schematic it
		// processes.
		TextDeconflictionPass.Apply(schematic, warnings,
			textProfile, uuids, cancellationToken, repairFieldsNearForeignBodies);
		AnnotationRealizationPass.Apply(schematic, design, placedBoxes, warnings,
			intent, uuids, cancellationToken);
		// Normalization follows the text and annotation passes, and verification comes after it,
		// so the checks see final positions. With a null intent the paper argument is null.
		SchematicCompiler.NormalizeIntoFrame(
			schematic, warnings, synthesizedFlatPath, pageSelection,
			intent?.Paper, cancellationToken);
		SchematicCompiler.VerifyLayout(placedBoxes, schematic, warnings);
		SchematicCompiler.VerifyWireEndpointsAnchored(schematic);
		// The root sheet instance with path "/" is appended only after all verification passes.
		schematic.SheetInstances.Add(new SchSheetInstance
		{
			Path = "/",
			Page = rootSheetPage,
		});
		schematic.EmbeddedFonts = embeddedFonts;

		// A last cancellation check before the outcome is built, even though all mutations are
		// already done.
		cancellationToken.ThrowIfCancellationRequested();
		return new SchematicPlanRealizationOutcome(
			linkCount,
			wireCount);
	}
}
