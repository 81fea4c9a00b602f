/*
 * Judges each placement obligation in a ledger against where symbols actually sit on a sheet,
 * giving one outcome per obligation in ledger order. Symbols are indexed by their reference under
 * the given occurrence path. Each obligation is Unplaced if either symbol or any mapped pin is
 * missing. Otherwise it is Held if every pin-pair distance is within its class threshold, and
 * Missed if not.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using TorlaVo.AI.Ir.Change;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Placement
{
    /// <summary>The per-class distance bound.</summary>
    public static class IntentLocalityMeasure
    {
        public const long CrystalThreshold = 254000;

        public const long LoadCapThreshold = 127000;

        public const long DefaultThreshold = 101600;

        /// <summary>
        /// Any class other than the two named ones gets the default bound.
        /// </summary>
        public static long Threshold(ObligationClass obligationClass) => obligationClass switch
        {
            ObligationClass.CrystalToIc => CrystalThreshold,
            ObligationClass.LoadCapToCrystal => LoadCapThreshold,
            _ => DefaultThreshold,
        };

        /// <summary>
        /// Measure every obligation against the sheet as truth. A designator the sheet no longer holds is
        /// <see cref="ObligationStatus.Unplaced"/> - "the nearest apart pair" cannot mean one fetched at random.
        /// </summary>
        public static ImmutableArray<ObligationOutcome> Measure(Schematic sheet, string occurrencePath, IEnumerable<Obligation> ledger)
        {
            ArgumentNullException.ThrowIfNull(sheet);
            ArgumentNullException.ThrowIfNull(ledger);

            // Several symbols sharing a reference collapse to the first in sheet order; keys
            // compare ordinally, so case matters.
            var symbols = sheet.Symbols.GroupBy(s => DocumentPlanProjection.ReferenceIn(s, occurrencePath), StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            var results = new List<ObligationOutcome>();
            foreach (var obligation in ledger)
            {
                var relation = obligation.Edge.Edge;
                if (!symbols.TryGetValue(relation.Member, out var member) || !symbols.TryGetValue(relation.Owner, out var owner))
                {
                    results.Add(new ObligationOutcome(obligation, ObligationStatus.Unplaced, ImmutableArray<long>.Empty));
                    continue;
                }

                var pinDistances = new List<long>();
                foreach (var pair in obligation.Edge.TerminalMap)
                {
                    if (!DocumentPinGeometry.TryPin(sheet, member, pair.MemberPin, out var memberPin)
                        || !DocumentPinGeometry.TryPin(sheet, owner, pair.OwnerPin, out var ownerPin))
                    {
                        // Dropping the distances already gathered keeps a partly measured pair
                        // from being judged on a subset of its pins.
                        pinDistances.Clear();
                        break;
                    }

                    double x = memberPin.World.X - ownerPin.World.X;
                    double y = memberPin.World.Y - ownerPin.World.Y;
                    // This is straight-line distance, rounded half-to-even; pin offsets of (3, 4)
                    // give 5.
                    pinDistances.Add((long)Math.Round(Math.Sqrt((x * x) + (y * y))));
                }

                // An empty terminal map also lands here, so it is not reported as vacuously Held.
                if (pinDistances.Count == 0)
                {
                    // A pin the matrix named is not on the sheet: the geometry is absent, which is Unplaced.
                    results.Add(new ObligationOutcome(obligation, ObligationStatus.Unplaced, ImmutableArray<long>.Empty));
                    continue;
                }

                var threshold = Threshold(relation.Class);
                // The bound is inclusive: under LoadCapToCrystal, a distance of 127000 is Held and
                // 127001 is Missed.
                var status = pinDistances.All(d => d <= threshold) ? ObligationStatus.Held : ObligationStatus.Missed;
                results.Add(new ObligationOutcome(obligation, status, pinDistances.ToImmutableArray()));
            }

            return results.ToImmutableArray();
        }
    }
}
