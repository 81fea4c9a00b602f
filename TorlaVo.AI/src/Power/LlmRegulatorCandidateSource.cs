using System.Globalization;
using System.Text.Json;
using TorlaVo.AI.Models;
using TorlaVo.AI.Quality;
using TorlaVo.Core.Power.Selection;

namespace TorlaVo.AI.Power;

/// <summary>
/// The on-request <see cref="IRegulatorCandidateSource"/>: an AI assist that PROPOSES specific
/// regulator parts for a <see cref="RegulatorSpec"/>. Two decoupled delegates keep this testable:
/// <c>ask</c> turns a prompt into a reply, and <c>fetch</c> reads a proposal's datasheet facts.
/// Each proposal with a part number is fetched and mapped through
/// <see cref="RegulatorCandidateMapper"/>; proposals that do not map are dropped. A returned
/// candidate is a SUGGESTION only.
/// </summary>
public sealed class LlmRegulatorCandidateSource : IRegulatorCandidateSource
{
    private readonly Func<string, CancellationToken, Task<string>> _ask;
    private readonly Func<DatasheetFactsRequest, CancellationToken, Task<ComponentAnalysisResult>> _fetch;

    /// <summary>Construct with the LLM-ask delegate and a cache-first datasheet fetch.</summary>
    public LlmRegulatorCandidateSource(
        Func<string, CancellationToken, Task<string>> ask,
        Func<DatasheetFactsRequest, CancellationToken, Task<ComponentAnalysisResult>> fetch)
    {
        ArgumentNullException.ThrowIfNull(ask);
        ArgumentNullException.ThrowIfNull(fetch);
        _ask = ask;
        _fetch = fetch;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<RegulatorCandidate>> ProposeAsync(RegulatorSpec spec, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(spec);

        string prompt = BuildPrompt(spec);
        List<Proposal> proposals = ParseProposals(await _ask(prompt, cancellationToken).ConfigureAwait(false));

        var result = new List<RegulatorCandidate>();
        foreach (Proposal proposal in proposals)
        {
            // A proposal without a part number cannot be keyed for a datasheet fetch, so it is
            // dropped before any fetch.
            if (string.IsNullOrWhiteSpace(proposal.Mpn))
            {
                continue;
            }

            // A missing datasheet URL is passed as an empty string, leaving it to the fetch
            // delegate to handle a proposal that gave only a part number.
            ComponentAnalysisResult? facts = await _fetch(
                new DatasheetFactsRequest(proposal.Mpn, proposal.DatasheetUrl ?? "", proposal.Mpn, null),
                cancellationToken).ConfigureAwait(false);
            // Null is checked even though the delegate's declared return type is non-nullable, so
            // a fetch that yields nothing skips that proposal instead of reaching the mapper.
            if (facts is null)
            {
                continue;
            }

            RegulatorCandidate? candidate = RegulatorCandidateMapper.Map(facts, spec.Kind);
            if (candidate is not null)
            {
                result.Add(candidate);
            }
        }

        return result;
    }

    /// <summary>
    /// Invariant culture keeps the decimal point as '.', so 3.3 V is always rendered "3.30" and
    /// never "3,30" on a comma-decimal system.
    /// </summary>
    private static string BuildPrompt(RegulatorSpec spec) =>
        string.Create(CultureInfo.InvariantCulture,
            $"Propose up to 4 real {spec.Kind} regulator parts for: Vin {spec.VinNominalV:F1} V, Vout {spec.VoutV:F2} V, Iout {spec.IoutA:F2} A.\r\nReply ONLY with a JSON array of objects {{\"mpn\",\"datasheetUrl\",\"manufacturer\"}}. No prose.");

    // Case-insensitive but strict JSON. The reply may wrap the array in prose or a fence,
    // so the text is sliced from the first '[' to the last ']' before parsing.
    private static List<Proposal> ParseProposals(string reply)
    {
        // Text is sliced from the first '[' to the last ']', so a reply holding several arrays is
        // parsed as one span and usually fails as invalid JSON.
        int start = reply.IndexOf('[', StringComparison.Ordinal);
        int end = reply.LastIndexOf(']');
        if (start < 0 || end <= start)
        {
            return new List<Proposal>();
        }

        try
        {
            // Deserializing a JSON null gives null, which becomes an empty list. Any malformed
            // JSON is caught below, so a bad reply yields no candidates rather than an exception.
            return JsonSerializer.Deserialize<List<Proposal>>(reply.Substring(start, end + 1 - start), s_jsonOptions)
                ?? new List<Proposal>();
        }
        catch (JsonException)
        {
            return new List<Proposal>();
        }
    }

    private static readonly JsonSerializerOptions s_jsonOptions = new() { PropertyNameCaseInsensitive = true };

    private sealed record Proposal(string? Mpn, string? DatasheetUrl, string? Manufacturer);
}
