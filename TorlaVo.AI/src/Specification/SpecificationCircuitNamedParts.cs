/*
 * Scans a user message for library:name tokens whose library prefix names an enabled symbol or
 * footprint library, and turns each into a lookup. InspectAsync reads those lookups through
 * SpecificationCircuitLibrary and appends the results to a caller-owned facts list that holds at
 * most 256 entries, counting facts already present. For each symbol read, it also tries the
 * symbol's suggested footprint. Read failures of the listed exception types become text in
 * libraryIssues instead of propagating. The returned count covers only facts added by this call.
 */
using System.Linq;

namespace TorlaVo.AI.Specification;

/// <summary>
/// Finds exact footprint and symbol identities already named in the user's current request.
/// </summary>
internal static partial class SpecificationCircuitNamedParts
{
    /// <summary>
    /// Applied after de-duplication, so 24 distinct lookups can come from a longer message.
    /// </summary>
    internal const int MaximumNamedParts = 24;

    /// <summary>
    /// Group 1 is the library and group 2 is the name. The lookbehind and lookahead reject tokens
    /// embedded in longer paths or colon chains, such as "x/Lib:R" or "Lib:R:1". The name may
    /// contain '.', so a sentence-ending period is captured. For example, "use Lib:R_1." yields
    /// "R_1." before trimming.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("(?<![A-Za-z0-9_./:+-])([A-Za-z0-9_][A-Za-z0-9_.+-]*):([A-Za-z0-9_][A-Za-z0-9_.+-]*)(?![A-Za-z0-9_/:])")]
    private static partial System.Text.RegularExpressions.Regex Identity();

    internal static System.Collections.Generic.IReadOnlyList<TorlaVo.Specification.SpecificationCircuitLookup> FromMessage(
        string message,
        TorlaVo.Core.Library.LibraryService library)
    {
        // A null library throws even when the message is blank.
        System.ArgumentNullException.ThrowIfNull(library);
        if (string.IsNullOrWhiteSpace(message))
        {
            return System.Array.Empty<TorlaVo.Specification.SpecificationCircuitLookup>();
        }

        var symbols = Enabled(library, TorlaVo.Core.Library.LibraryType.Symbol);
        var footprints = Enabled(library, TorlaVo.Core.Library.LibraryType.Footprint);
        // A library enabled as both a symbol and a footprint library is classed as "symbol".
        // InspectAsync falls back to a footprint read for that case. Distinct compares lookups by
        // value.
        return [.. Identity()
            .Matches(message)
            .Select(match => (Library: match.Groups[1].Value, Name: match.Groups[2].Value.TrimEnd('.')))
            .Where(identity => identity.Name.Length > 0 &&
                (symbols.Contains(identity.Library) || footprints.Contains(identity.Library)))
            .Select(identity => new TorlaVo.Specification.SpecificationCircuitLookup(
                symbols.Contains(identity.Library) ? "symbol" : "footprint",
                null,
                identity.Library,
                identity.Name,
                null,
                null))
            .Distinct()
            .Take(MaximumNamedParts)];
    }

    /// <summary>
    /// Builds a set of names for the membership checks. Disabled libraries are excluded, so their
    /// names never match.
    /// </summary>
    private static System.Collections.Generic.HashSet<string> Enabled(
        TorlaVo.Core.Library.LibraryService library,
        TorlaVo.Core.Library.LibraryType type) =>
        [.. library.Libraries
            .Where(entry => entry.Type == type && !entry.IsDisabled)
            .Select(entry => entry.Name)];

    internal static async System.Threading.Tasks.Task<int> InspectAsync(
        string message,
        TorlaVo.Core.Library.LibraryService library,
        System.Collections.Generic.List<TorlaVo.Specification.SpecificationCircuitFact> facts,
        System.Collections.Generic.List<string> libraryIssues,
        System.IProgress<string>? progress,
        System.Threading.CancellationToken token)
    {
        System.ArgumentNullException.ThrowIfNull(facts);
        System.ArgumentNullException.ThrowIfNull(libraryIssues);
        var added = 0;
        var footprintLibraries = Enabled(library, TorlaVo.Core.Library.LibraryType.Footprint);
        foreach (var lookup in FromMessage(message, library))
        {
            // The cap counts facts that existed before this call, so a list that is already full
            // returns 0.
            if (facts.Count >= 256)
            {
                break;
            }
            // Skips lookups already inspected, whether by an earlier call or earlier in this loop.
            if (facts.Any(fact => fact.Lookup is not null && fact.Lookup == lookup))
            {
                continue;
            }

            progress?.Report($"Inspecting the named part {lookup.Library}:{lookup.Name}");
            if (lookup.Kind == "footprint")
            {
                var footprint = await ReadAsync(library, lookup, libraryIssues, token)
                    .ConfigureAwait(false);
                if (footprint is not null)
                {
                    facts.Add(footprint);
                    added++;
                }
                continue;
            }

            // Symbol errors are held back here. They are dropped if the footprint fallback
            // succeeds or the footprint fact already exists.
            var symbolIssues = new System.Collections.Generic.List<string>();
            var symbol = await ReadAsync(library, lookup, symbolIssues, token)
                .ConfigureAwait(false);
            // This only happens for a name enabled as both library types that failed as a symbol.
            if (symbol is null && footprintLibraries.Contains(lookup.Library))
            {
                var asFootprint = lookup with { Kind = "footprint" };
                if (facts.Any(fact => fact.Lookup is not null && fact.Lookup == asFootprint))
                {
                    continue;
                }
                // Fallback failures join symbolIssues, so both messages are reported together when
                // neither read works.
                var footprint = await ReadAsync(library, asFootprint, symbolIssues, token)
                    .ConfigureAwait(false);
                if (footprint is not null)
                {
                    facts.Add(footprint);
                    added++;
                    continue;
                }
            }
            if (symbol is null)
            {
                libraryIssues.AddRange(symbolIssues);
                continue;
            }
            facts.Add(symbol);
            added++;

            // The cap is re-checked in the condition below because adding the symbol may have
            // reached 256.
            var footprintLookup = SpecificationCircuitLibrary.SuggestedFootprint(symbol);
            if (footprintLookup is not null &&
                !facts.Any(fact => fact.Lookup is not null && fact.Lookup == footprintLookup) &&
                256 > facts.Count)
            {
                progress?.Report(
                    $"Inspecting the suggested footprint " +
                    $"{footprintLookup.Library}:{footprintLookup.Name}");
                // Failures here go straight to libraryIssues, even though the symbol fact was
                // already added.
                var footprint = await ReadAsync(library, footprintLookup, libraryIssues, token)
                    .ConfigureAwait(false);
                if (footprint is not null)
                {
                    facts.Add(footprint);
                    added++;
                }
            }
        }
        return added;
    }

    private static async System.Threading.Tasks.Task<TorlaVo.Specification.SpecificationCircuitFact?>
        ReadAsync(
            TorlaVo.Core.Library.LibraryService library,
            TorlaVo.Specification.SpecificationCircuitLookup lookup,
            System.Collections.Generic.List<string> libraryIssues,
            System.Threading.CancellationToken token)
    {
        // Exception types outside the filter, including cancellation, propagate to the caller.
        try
        {
            return await SpecificationCircuitLibrary.ReadAsync(library, lookup, token)
                .ConfigureAwait(false);
        }
        catch (System.Exception exception) when (
            exception is System.IO.IOException or System.IO.InvalidDataException
                or System.InvalidOperationException or System.TimeoutException
                or System.ComponentModel.Win32Exception or System.Text.Json.JsonException)
        {
            // Control characters are stripped and the exception text is limited to 300 characters,
            // which keeps each issue to one bounded line.
            libraryIssues.Add(
                $"The named {lookup.Kind} {lookup.Library}:{lookup.Name} could not be inspected in " +
                $"the enabled libraries: {new string([.. exception.Message.Where(character => !char.IsControl(character)).Take(300)])} " +
                "Search the library for an available exact name before citing it as a candidate.");
            return null;
        }
    }
}
