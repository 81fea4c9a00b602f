/*
 * Compares every pair of layout variants three ways: a diagnostics ordering, the finalist
 * selector's first differing ranking key, and any recorded preference for that pair. It then
 * renders the results as Markdown. Build hands each pair to Row, which uses
 * CompareFanBandCrossings for its tie-break and SelectedVariant to read the selector's verdict.
 * ToMarkdown needs the same evidence list that fed Build, so it can expand the disagreeing rows
 * term by term.
 */
using System.Text;
using TorlaVo.Core.DesignQuality;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// The two rankings the pipeline will eventually have to reconcile. Should
/// they select different layouts anywhere, the designer's recorded preferences
/// (docs/AGENTS/schematic-layout-feasibility.md#recorded-designer-preferences)
/// arbitrate.
/// </summary>
internal static class SelectionDisagreementReport {
	/// <summary>
	/// Pairs are taken by index with i &lt; j, so each unordered pair appears once, in list order.
	/// Four variants give six rows: (0,1), (0,2), (0,3), (1,2), (1,3), (2,3). An empty list or a
	/// single variant gives no rows. Pairing ignores DesignId, and each row carries the first
	/// variant's DesignId.
	/// </summary>
	internal static System.Collections.Immutable.ImmutableArray<DisagreementRow> Build(
		System.Collections.Generic.IReadOnlyList<VariantEvidence> variants,
		System.Collections.Generic.IReadOnlyList<PreferenceEvidence> preferences) {
		System.ArgumentNullException.ThrowIfNull(variants);
		System.ArgumentNullException.ThrowIfNull(preferences);
		var rows = System.Collections.Immutable.ImmutableArray.CreateBuilder<DisagreementRow>();
		for (int i = 0; i < variants.Count; i++) {
			for (int j = i + 1; j < variants.Count; j++) {
				rows.Add(Row(variants[i], variants[j], preferences));
			}
		}
		return rows.ToImmutable();
	}

	private static DisagreementRow Row(
		VariantEvidence x,
		VariantEvidence y,
		System.Collections.Generic.IReadOnlyList<PreferenceEvidence> preferences) {
		// A negative result favours x (see diagnosticsPrefers below). Each later comparison runs
		// only while every earlier one ties. If all three tie, diagnosticsPrefers stays null.
		int region = RegionScore.Compare(x.RegionTotal, y.RegionTotal);
		if (region == 0) {
			region = CompareFanBandCrossings(x.FanBandCrossings, y.FanBandCrossings);
		}
		if (region == 0) {
			region = x.ChannelInconsistency.CompareTo(y.ChannelInconsistency);
		}
		string? diagnosticsPrefers = region < 0 ? x.Variant : region > 0 ? y.Variant : null;
		// A preference recorded for this design beats a "*" wildcard entry. Within each group, the
		// first match in list order wins. Matches accepts the pair in either orientation, so a
		// preference for (Y over X) still applies to the row (X, Y).
		PreferenceEvidence? preference = System.Linq.Enumerable.FirstOrDefault(
			preferences,
			p => p.DesignId == x.DesignId && Matches(p))
			?? System.Linq.Enumerable.FirstOrDefault(preferences, p => p.DesignId == "*" && Matches(p));

		// Either side unrankable: the selector never got far enough to compare
		// the real keys, so any key difference computed now would describe
		// DQA/wire theft against poisoned zeros and report it as the deciding
		// key. Say what actually happened and stop.
		if (!x.Unrankable.IsEmpty || !y.Unrankable.IsEmpty) {
			string reasons = string.Join(
				"; ",
				System.Linq.Enumerable.Select(
					System.Linq.Enumerable.Where(new[] { x, y }, v => !v.Unrankable.IsEmpty),
					v => v.Variant + ": " + string.Join(", ", v.Unrankable)));
			return new DisagreementRow(
				x.DesignId,
				x.Variant,
				y.Variant,
				diagnosticsPrefers,
				preference?.Preferred,
				preference?.Source,
				"not rankable: " + reasons,
				DecidingKey: null,
				Disagrees: false);
		}

		// Only rankable pairs reach this point, so the key difference is computed on real
		// evidence.
		SchematicFinalistRankingEvidence left = x.ToRanking();
		SchematicFinalistRankingEvidence right = y.ToRanking();
		SchematicRankingKeyDifference? key = SchematicFinalistSelector.FirstDifferingKey(
			left, x.Variant, right, y.Variant);
		// With no differing key, the selection falls to x.
		string selected = SelectedVariant(key, x.Variant, y.Variant);
		// A recorded preference outranks the diagnostics ordering. When both are null, nothing can
		// disagree; for example, a diagnostics tie with no recorded preference yields Disagrees
		// false.
		string? prefers = preference?.Preferred ?? diagnosticsPrefers;
		return new DisagreementRow(
			x.DesignId,
			x.Variant,
			y.Variant,
			diagnosticsPrefers,
			preference?.Preferred,
			preference?.Source,
			selected,
			key,
			prefers is not null && prefers != selected);

		bool Matches(PreferenceEvidence p)
			=> (p.Preferred == x.Variant && p.Other == y.Variant)
				|| (p.Preferred == y.Variant && p.Other == x.Variant);
	}

	/// <summary>
	/// The first variant wins unless the deciding key's sign favours the
	/// second, so anything else – including no key at all – selects <paramref
	/// name="xVariant"/>.
	/// </summary>
	internal static string SelectedVariant(
		SchematicRankingKeyDifference? key,
		string xVariant,
		string yVariant)
		=> key is { Sign: > 0 } ? yVariant : xVariant;

	/// <summary>
	/// A missing count on either side counts as a tie. This leaves the decision to channel
	/// inconsistency.
	/// </summary>
	private static int CompareFanBandCrossings(int? left, int? right) {
		if (left is null || right is null) {
			return 0;
		}
		return left.Value.CompareTo(right.Value);
	}

	internal static string ToMarkdown(
		System.Collections.Generic.IReadOnlyList<DisagreementRow> rows,
		System.Collections.Generic.IReadOnlyList<VariantEvidence> evidence) {
		System.ArgumentNullException.ThrowIfNull(rows);
		System.ArgumentNullException.ThrowIfNull(evidence);
		var builder = new StringBuilder();
		builder.AppendLine(
			"| design | X | Y | diagnostics prefer | recorded preference | source | selector selects | deciding key | X value | Y value | disagrees |");
		builder.AppendLine("|---|---|---|---|---|---|---|---|---|---|---|");
		// A null DiagnosticsPrefers means the diagnostics ordering tied, so it prints as "tie". An
		// absent deciding key prints its name and both values as "—".
		foreach (DisagreementRow row in rows) {
			builder.AppendLine(System.Globalization.CultureInfo.InvariantCulture,
				$"| {row.DesignId} | {row.VariantX} | {row.VariantY} | {row.DiagnosticsPrefers ?? "tie"} | {row.PreferencePrefers ?? "—"} | {row.PreferenceSource ?? "—"} | {row.Selector} | {row.DecidingKey?.Key.ToString() ?? "—"} | {row.DecidingKey?.LeftValue ?? "—"} | {row.DecidingKey?.RightValue ?? "—"} | {(row.Disagrees ? "**yes**" : "no")} |");
		}
		// Term-by-term decomposition for every row where a ranking fact and a
		// recorded preference point opposite ways – the only rows the report
		// exists to be read for.
		foreach (DisagreementRow row in System.Linq.Enumerable.Where(rows, r => r.Disagrees)) {
			// Single throws unless evidence holds exactly one entry for this design and variant.
			// Unrankable rows never set Disagrees, so only rankable pairs are looked up here.
			VariantEvidence x = System.Linq.Enumerable.Single(evidence, e => e.DesignId == row.DesignId && e.Variant == row.VariantX);
			VariantEvidence y = System.Linq.Enumerable.Single(evidence, e => e.DesignId == row.DesignId && e.Variant == row.VariantY);
			builder.AppendLine();
			builder.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"### {row.DesignId}: {row.VariantX} vs {row.VariantY}");
			builder.AppendLine();
			builder.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"| component | {x.Variant} | {y.Variant} |");
			builder.AppendLine("|---|---|---|");
			builder.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"| HumanLikePenalty | {x.HumanLikePenalty} | {y.HumanLikePenalty} |");
			// Rows follow x's component keys in ordinal order. A component present only in y is
			// not listed, and one missing from y prints as 0.
			foreach (string component in System.Linq.Enumerable.Order(
					x.Components.Keys,
					System.StringComparer.Ordinal)) {
				builder.AppendLine(System.Globalization.CultureInfo.InvariantCulture,
					$"| {component} | {x.Components[component]} | {(y.Components.TryGetValue(component, out long right) ? right : 0L)} |");
			}
			builder.AppendLine(System.Globalization.CultureInfo.InvariantCulture,
				$"| AggregateDqaMilli (selector, no annotations) | {x.AggregateDqaMilli} | {y.AggregateDqaMilli} |");
			builder.AppendLine(System.Globalization.CultureInfo.InvariantCulture,
				$"| Annotated corpus DQA (diagnostic) | {x.AnnotatedOverall:0.0} | {y.AnnotatedOverall:0.0} |");
		}
		// Without any disagreeing row, the output is only the summary table.
		return builder.ToString();
	}
}
