using System.Globalization;
using System.Collections.Immutable;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.DesignQuality.Readability;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Rendering;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.AI.Ir.Quality;

namespace TorlaVo.AI.Ir;

/// <summary>
/// Side-effect-free measurement of one schematic under the production
/// selection key (design note §5), for the expanded-backbone A/B probe.
/// Mirrors <c>SchematicProductionSelectionPipeline.MeasureSheet</c> /
/// <c>SelectSheet</c> but computes the key fields once per variant; it never
/// mutates the sheet.
/// </summary>
internal static class SelectionKeyProbe
{
	internal static SelectionKeyProbeResult Measure(
		string variant,
		Schematic sheet,
		BoardDesign design,
		SchematicQualityAnnotations annotations)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(variant);
		ArgumentNullException.ThrowIfNull(sheet);
		ArgumentNullException.ThrowIfNull(design);
		ArgumentNullException.ThrowIfNull(annotations);

		// Generated profile — identical evaluation context in both pipelines.
		var context = new QualitySettings
		{
			Profile = QualityProfile.Generated,
		};

		// Human-like metric off the immutable post-postprocess snapshot: built
		// from the same design the run renders, so the substrate /
		// identifier-translation side table preserves the "I<net>" net names
		// (design note §5.2 — never re-parse the produced sheet).
		var snapshot = new BoardDesignPostprocessSnapshot(design);
		var readabilityInputs = new[]
		{
			SchematicReadabilitySheetInput.ForRoot(sheet),
		};
		var scenes = SchematicReadabilitySceneBuilder.Build(
			readabilityInputs,
			SchematicRenderSettings.PinnedReadabilityV1,
			readabilityInputs[0].SheetPath);
		var occurrence = SchematicProductionOccurrenceReadabilityPolicy.Evaluate(scenes);
		// The human-like metric needs a built scene, so a failed build aborts the whole
		// measurement with the builder's issue messages instead of recording a gate failure.
		var scene = scenes.Scene
			?? throw new InvalidOperationException(
				"The readability scene did not build: "
				+ string.Join(" | ", scenes.Issues.Select(static i => i.Message)));
		// The empty plan profile and the 25400 value are passed identically in both pipelines;
		// changing either makes the variants incomparable.
		var humanLike = SchematicProductionHumanLikeMetric.Measure(
			snapshot,
			new HumanLikeSchematicPlanProfile(null, null),
			25400L,
			readabilityInputs,
			scene,
			occurrence);
		// Overall hierarchy score scaled to integer thousandths and clamped to 0..100000, so
		// 0.8765 becomes 877 under away-from-zero rounding. The clamp keeps the checked cast from
		// overflowing.
		var structuralUnits = checked((int)Math.Clamp(
			Math.Round(SchematicHierarchyScore.ScoreOverall(sheet, context, null) * 1000.0, MidpointRounding.AwayFromZero),
			0.0,
			100_000.0));
		var evidence = new SchematicFinalistRankingEvidence(
			EvidenceIdentifier: null,
			OccurrencePolicy: "schematic-production-human-like-final-state/v2",
			TaxonomyPolicy: "schematic-hierarchy-dqa/generated-profile-v1",
			PaperAreaPolicy: "schematic-production-paper-area/occurrence-sum-v1",
			VisibleOccupiedAreaPolicy: "schematic-production-visible-occupied-area/occurrence-union-v1",
			WireLengthPolicy: "schematic-production-wire-manhattan-length/occurrence-sum-v1",
			HumanLikePenalty: humanLike.HumanLikePenalty,
			StructuralScoreUnits: structuralUnits,
			PaperAreaSquareIu: humanLike.PaperAreaSquareIu,
			OccupiedAreaSquareIu: humanLike.OccupiedAreaSquareIu,
			WireLengthIu: humanLike.WireLengthIu);

		// Hard gates — never folded into a number.
		var gateFailures = ImmutableArray.CreateBuilder<string>();

		// ERC (post-emission reading), whole hierarchy like the pipeline.
		try
		{
			var erc = ErcEngine.CreateDefault().RunHierarchy(sheet, new ErcSettings());
			// Excluded ERC items fail the gate just like errors, so nothing can pass by being
			// excluded.
			if (erc.ErrorCount != 0 || erc.ExcludedCount != 0)
			{
				gateFailures.Add(string.Create(
					CultureInfo.InvariantCulture,
					$"erc: {erc.ErrorCount} error(s), {erc.ExcludedCount} excluded"));
			}
		}
		catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
		{
			gateFailures.Add(string.Create(CultureInfo.InvariantCulture, $"erc: indeterminate ({exception.GetType().Name})"));
		}

		// Protected readability: any finding, any suppression, or any
		// unexecuted rule is a hard gate failure.
		try
		{
			var protectedReadability = SchematicProtectedReadabilityPolicy.EvaluateAuthority(
				sheet,
				context,
				null);
			// Executed, not-applicable and unevaluated rules all count as run; any other status
			// counts as unexecuted.
			var unexecuted = protectedReadability.Results.Count(static result =>
				result.Status is not (SchematicQualityRuleExecutionStatus.Executed
					or SchematicQualityRuleExecutionStatus.NotApplicable
					or SchematicQualityRuleExecutionStatus.Unevaluated));
			if (protectedReadability.Findings.Count != 0
				|| protectedReadability.Suppressions.Count != 0
				|| unexecuted != 0)
			{
				gateFailures.Add(string.Create(
					CultureInfo.InvariantCulture,
					$"protected-readability: {protectedReadability.Findings.Count} finding(s), {protectedReadability.Suppressions.Count} suppression(s), {unexecuted} unexecuted rule(s)"));
			}
		}
		catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
		{
			gateFailures.Add(string.Create(
				CultureInfo.InvariantCulture,
				$"protected-readability: indeterminate ({exception.GetType().Name})"));
		}

		// Semantic connectivity against production's canonical-domain-keyed
		// hierarchy expectation over the immutable snapshot.
		try
		{
			// The expectation comes from the snapshot's canonical design, not from the produced
			// sheet, so connectivity is checked against what the design declared.
			var hierarchy = SemanticConnectivityChecker.CheckHierarchy(
				SemanticConnectivityExpectation.FromDesign(snapshot.CreateCanonicalDesign()),
				sheet,
				null);
			if (!hierarchy.IsConsistent)
			{
				gateFailures.Add(string.Create(
					CultureInfo.InvariantCulture,
					$"semantic-connectivity: {hierarchy.Mismatches.Count} mismatch(es)"));
			}
		}
		catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
		{
			gateFailures.Add(string.Create(
				CultureInfo.InvariantCulture,
				$"semantic-connectivity: indeterminate ({exception.GetType().Name})"));
		}

		// Specification fidelity — every binding declared by the specification
		// document and the IR must survive into the emitted sheet.
		try
		{
			var fidelity = SchematicProductionFinalistEvaluator.SpecificationFidelityFindings(
				snapshot,
				sheet);
			// Only the first tuple element, the mismatch list, decides this gate.
			if (fidelity.Item1.Count != 0)
			{
				gateFailures.Add(string.Create(
					CultureInfo.InvariantCulture,
					$"specification-fidelity: {fidelity.Item1.Count} mismatch(es)"));
			}
		}
		catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
		{
			gateFailures.Add(string.Create(
				CultureInfo.InvariantCulture,
				$"specification-fidelity: indeterminate ({exception.GetType().Name})"));
		}

		// A failed, indeterminate, or unavailable occurrence policy is a
		// HARD GATE, never a penalty inside the ordering.
		if (occurrence.Status != SchematicProductionOccurrenceReadabilityStatus.Pass)
		{
			// Each issue renders as its code plus a readable subject, so a gate message names
			// symbols instead of raw canonical keys.
			var issues = string.Join(", ", occurrence.Issues.Select(i => i.Code + " " + SubjectName(sheet, i.Subject)));
			gateFailures.Add(string.Create(
				CultureInfo.InvariantCulture,
				$"occurrence-text-wire: {occurrence.Status} [{issues}]"));
		}

		// This runs outside any catch, so an exception from the quality engine propagates to the
		// caller instead of becoming a gate failure.
		var dqaReport = SchematicQualityEngine.CreateDefault().Run(
			sheet,
			context,
			annotations,
			netGraph: null,
			sheetName: "root");
		var overall = dqaReport.Overall;
		// Gate failures keep the order the checks ran in: ERC, protected readability,
		// connectivity, fidelity, occurrence.
		return new SelectionKeyProbeResult(variant, gateFailures.ToImmutable(), occurrence.Status, evidence, humanLike, overall);
	}

	/// <summary>
	/// Maps a '|'-separated canonical subject to a display name. Token 2, when it parses as a Guid
	/// of a symbol on this sheet, gives that symbol's reference, suffixed with token 3 if present:
	/// "x|y|&lt;id&gt;|3" becomes "U1.3" when the id belongs to U1. Otherwise token 1, otherwise
	/// the whole string; null gives "?".
	/// </summary>
	private static string SubjectName(Schematic sheet, string? canonical)
	{
		if (canonical is null)
		{
			return "?";
		}

		var tokens = canonical.Split('|');
		if (tokens.Length >= 3 && Guid.TryParse(tokens[2], out var id))
		{
			var symbol = sheet.Symbols.FirstOrDefault(s => s.Id == id);
			if (symbol is not null)
			{
				return tokens.Length > 3 ? $"{symbol.Reference}.{tokens[3]}" : symbol.Reference;
			}
		}

		// Reached when the id token is missing, is not a Guid, or matches no symbol on this sheet.
		return tokens.Length >= 2 ? tokens[1] : canonical;
	}
}
