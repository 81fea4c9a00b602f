/*
 * Checks a proposed change batch against a document snapshot and collects readable findings
 * instead of throwing. The new-part pass runs first and fills a set of references, which the
 * terminal pass then uses to resolve terminals marked new. Existing terminals are resolved through
 * the snapshot and checked for the pin on their occurrence's sheet. A last pass checks the shape
 * of each connection.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;

using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Rendering;

namespace TorlaVo.AI.Ir.Change;

/// <summary>The structural rules a batch must satisfy before anything else looks at it:
/// each new part's pins are accounted for exactly once, every symbol the batch names
/// resolves in the document, and every connection names exactly one target.</summary>
public static class ChangeBatchValidator
{
    /// <summary>One finding per fact, so the caller can echo them back to the model.
    /// An empty array means the batch is structurally sound.</summary>
    public static ImmutableArray<string> Validate(ChangeBatch batch, ChangeSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(snapshot);
        var findings = new List<string>();
        var added = new HashSet<string>(StringComparer.Ordinal);

        foreach (var part in batch.NewParts)
        {
            // A repeated reference is reported but still checked below, so each copy can add its
            // own pin findings.
            if (!added.Add(part.Reference)) findings.Add($"New part {part.Reference} is listed twice.");
            // A part may target an occurrence that the batch's own sheet plan creates, not only
            // one already in the snapshot.
            if (snapshot.FindOccurrence(part.TargetOccurrencePath) is null
                && !batch.SheetPlan.Contains(part.TargetOccurrencePath))
            {
                findings.Add($"New part {part.Reference} targets unknown occurrence {part.TargetOccurrencePath}.");
            }

            foreach (var pin in NewPartPins(part))
            {
                // Any number of connections, on either end, count as one mention, so a pin may
                // join several connections. Open and no-connect listings each add one, so two
                // connections plus an open entry give 1 + 1 = 2, which is reported.
                var mentions = Math.Min(Count(batch.Connections.Select(c => c.Terminal), part.Reference, pin)
                    + Count(batch.Connections.Where(c => c.Other is not null).Select(c => c.Other!), part.Reference, pin), 1)
                    + Count(batch.IntendedOpen, part.Reference, pin)
                    + Count(batch.NoConnects, part.Reference, pin);
                if (mentions != 1)
                {
                    findings.Add($"New part {part.Reference} pin {pin} must be connected, open or no-connect exactly once (found {mentions}).");
                }
            }
        }

        foreach (var terminal in batch.Connections.SelectMany(c => new[] { c.Terminal, c.Other })
            .Concat(batch.IntendedOpen).Concat(batch.NoConnects).Where(t => t is not null).Cast<TerminalRef>())
        {
            // New terminals resolve only against references collected in the first loop, which is
            // why that loop must run first.
            if (terminal.IsNew)
            {
                if (!added.Contains(terminal.Reference)) findings.Add($"Terminal {terminal.Reference}.{terminal.PinNumber} names a part the batch does not add.");
                continue;
            }

            // An existing terminal needs a symbol id naming a SchSymbol item and an occurrence
            // path that resolves. Any missing piece gives one finding and skips the pin check.
            if (terminal.SymbolId is not { } id || snapshot.Items.TryGetValue(id, out var item) is false
                || item is not SchSymbol symbol || terminal.OccurrencePath is null
                || snapshot.FindOccurrence(terminal.OccurrencePath) is not { } occurrence)
            {
                findings.Add($"Terminal {terminal.Reference}.{terminal.PinNumber} does not resolve to a symbol in the document.");
                continue;
            }

            if (DocumentPinGeometry.TryPin(occurrence.Sheet, symbol, terminal.PinNumber, out _) is false)
            {
                findings.Add($"Symbol {terminal.Reference} has no pin {terminal.PinNumber} in its placed unit.");
            }
        }

        // Exactly one of Net and Other must be set. Comparing the two null tests catches both set
        // and neither set.
        foreach (var connection in batch.Connections.Where(c => (c.Net is null) == (c.Other is null)).Select(c => c.Terminal))
        {
            findings.Add($"Connection of {connection.Reference}.{connection.PinNumber} must name a net or another terminal, not both or neither.");
        }

        return [.. findings];
    }

    private static IEnumerable<string> NewPartPins(NewPart part)
    {
        // Probe as unit 1 with body style 1; pins of every sub-symbol visible to it are counted once.
        var probe = new SchSymbol { LibId = part.LibIdAsWritten, Unit = 1, BodyStyle = 1 };
        return part.Definition.SubSymbols
            .Where(sub => SchematicLibraryTextGeometry.IsSubSymbolVisible(probe, sub))
            .SelectMany(sub => sub.Pins.Select(p => p.Number))
            .Distinct(StringComparer.Ordinal);
    }

    /// <summary>
    /// Counts only terminals marked new whose reference and pin match ordinally, so existing-symbol
    /// terminals with the same reference are ignored.
    /// </summary>
    private static int Count(IEnumerable<TerminalRef> terminals, string reference, string pin)
        => terminals.Count(t => t.IsNew && string.Equals(t.Reference, reference, StringComparison.Ordinal)
            && string.Equals(t.PinNumber, pin, StringComparison.Ordinal));
}
