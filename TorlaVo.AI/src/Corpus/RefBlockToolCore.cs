/*
 * Turns reference-block API results into plain text for the agent. FindAsync runs a corpus search
 * and lists one line per hit. FetchAsync loads one block and passes it to FormatBlockDetail. Both
 * report client failures as short strings through Shorten instead of throwing. Corpus fields go
 * through RefBlockTextSanitizer before interpolation, and numbers use the invariant culture, so
 * decimals print with a dot in any locale.
 */
using System.Globalization;
using System.Text;

namespace TorlaVo.AI.Corpus;

/// <summary>
/// Pure, testable cores for the reference-block corpus tools
/// (<c>find_reference_block</c> and <c>fetch_reference_block</c>).
/// </summary>
public static class RefBlockToolCore
{
    /// <summary>
    /// Searches the corpus for reference blocks matching <paramref name="query"/>
    /// and returns a formatted multi-line string the agent quotes. Every dynamic
    /// field from the corpus is sanitized before interpolation. Errors are
    /// returned as a short text message, never thrown.
    /// </summary>
    public static async Task<string> FindAsync(
        RefBlockApiClient client,
        string query,
        int topK,
        CancellationToken cancellationToken)
    {
        // This null check runs outside the try blocks, so a null client throws instead of being
        // turned into a message.
        ArgumentNullException.ThrowIfNull(client);

        RefBlockSearchResponse? searchResponse;
        try
        {
            searchResponse = await client.SearchAsync(query, topK, cancellationToken).ConfigureAwait(false);
        }
        catch (RefBlockApiException ex)
        {
            // API exceptions are returned without a prefix. Other failures get an
            // operation-specific prefix.
            return Shorten(ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The filter lets an OperationCanceledException escape only when this call's own token
            // was cancelled. A cancellation the caller did not request is reported as text like
            // any other error.
            return "reference-block search error: " + Shorten(ex.Message);
        }

        // A null response and an empty hit list give the same message. The tier prints as "none"
        // when it is missing or sanitizes to an empty string.
        if (searchResponse is null || searchResponse.Hits.Count == 0)
        {
            string tierNone = RefBlockTextSanitizer.Sanitize(searchResponse?.MatchTier);
            return $"No blocks found for \"{query}\" (tier={(tierNone.Length > 0 ? tierNone : "none")}).";
        }

        // The tier is sanitized once and repeated on the header and on every hit line.
        string tier = RefBlockTextSanitizer.Sanitize(searchResponse.MatchTier);
        var lines = new List<string>
        {
            $"Found {searchResponse.Hits.Count} reference block(s), tier={tier}:",
        };
        foreach (RefBlockHitDto hit in searchResponse.Hits)
        {
            if (hit is null)
            {
                continue;
            }

            // For example, anchors ["A1", "B\n2"] become "A1, B 2", and an empty list becomes
            // "(none)".
            string anchor = hit.AnchorMpns.Count > 0
                ? string.Join(", ", hit.AnchorMpns.Select(static a => RefBlockTextSanitizer.Sanitize(a)))
                : "(none)";
            // Sanitize strips newlines from every field, so each hit stays on one line. Confidence
            // is rounded to two places, so 0.876 prints as "0.88".
            lines.Add(string.Create(CultureInfo.InvariantCulture,
                $"{RefBlockTextSanitizer.Sanitize(hit.BlockPublicId)} | " +
                $"{RefBlockTextSanitizer.Sanitize(hit.Title)} | " +
                $"tier={tier} | conf={hit.Confidence:0.00} ({RefBlockTextSanitizer.Sanitize(hit.ReviewStatus)}) | " +
                $"anchors={anchor}"));
        }

        // The lines are joined with '\n' and have no trailing newline.
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Fetches one reference block by publicId and returns a formatted detail
    /// string (title, vendor, anchors, capabilities, ports, members,
    /// provenance). Unknown ids yield a not-found message. Errors are returned
    /// as a short text message, never thrown.
    /// </summary>
    public static async Task<string> FetchAsync(
        RefBlockApiClient client,
        string blockPublicId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(client);

        RefBlockDetail? detail;
        try
        {
            detail = await client.GetBlockAsync(blockPublicId, cancellationToken).ConfigureAwait(false);
        }
        catch (RefBlockApiException ex)
        {
            return Shorten(ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return "reference-block fetch error: " + Shorten(ex.Message);
        }

        // A null detail is treated as an unknown id. The id is echoed exactly as the caller passed
        // it.
        if (detail is null)
        {
            return $"Reference block \"{blockPublicId}\" not found.";
        }

        return FormatBlockDetail(detail);
    }

    /// <summary>
    /// Writes the sections in a fixed order: title, design, anchors, capabilities, ports, parts,
    /// provenance. AppendLine uses Environment.NewLine here, unlike the '\n' join in FindAsync.
    /// </summary>
    private static string FormatBlockDetail(RefBlockDetail detail)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
            $"{RefBlockTextSanitizer.Sanitize(detail.Title)}  (block {RefBlockTextSanitizer.Sanitize(detail.BlockPublicId)})"));
        sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
            $"Design: {RefBlockTextSanitizer.Sanitize(detail.Design.Title)} by {RefBlockTextSanitizer.Sanitize(detail.Design.Vendor)} " +
            $"({RefBlockTextSanitizer.Sanitize(detail.Design.PublicId)})"));
        sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
            $"Anchor MPNs: {(detail.AnchorMpns.Count > 0 ? string.Join(", ", detail.AnchorMpns.Select(static a => RefBlockTextSanitizer.Sanitize(a))) : "(none)")}"));
        sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
            $"Capabilities: {(detail.Capabilities.Count > 0 ? string.Join(", ", detail.Capabilities.Select(static c => RefBlockTextSanitizer.Sanitize(c))) : "(none)")}"));
        sb.AppendLine("Ports:");
        if (detail.Ports.Count == 0)
        {
            sb.AppendLine("  (none)");
        }
        else
        {
            foreach (RefBlockPortDto port in detail.Ports)
            {
                if (port is null)
                {
                    continue;
                }

                // With the "0.##" format, 3.3 prints as ", 3.3V" and 5.0 as ", 5V". A null voltage
                // leaves the bracket with only direction and role.
                string voltage = port.VoltageV is { } v
                    ? string.Create(CultureInfo.InvariantCulture, $", {v:0.##}V")
                    : string.Empty;
                sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                    $"  {RefBlockTextSanitizer.Sanitize(port.Name)} " +
                    $"[{RefBlockTextSanitizer.Sanitize(port.Direction)}, {RefBlockTextSanitizer.Sanitize(port.NetRole)}{voltage}]"));
            }
        }

        sb.AppendLine("Parts:");
        if (detail.Members.Count == 0)
        {
            sb.AppendLine("  (none)");
        }
        else
        {
            foreach (RefBlockMemberDto member in detail.Members)
            {
                if (member is null)
                {
                    continue;
                }

                // Falls back to Value when Mpn is null. If both are null, Sanitize yields an empty
                // string.
                string mpn = RefBlockTextSanitizer.Sanitize(member.Mpn ?? member.Value);
                // The tags are appended anchor first, then DNP. For example: "R1 10k [anchor]
                // [DNP]".
                string anchor = member.IsAnchor ? " [anchor]" : string.Empty;
                string dnp = member.IsDnp ? " [DNP]" : string.Empty;
                sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                    $"  {RefBlockTextSanitizer.Sanitize(member.RefDes)} {mpn}{anchor}{dnp}"));
            }
        }

        // Append rather than AppendLine, so the text ends without a newline.
        sb.Append(string.Create(CultureInfo.InvariantCulture,
            $"Provenance: machine-extracted, confidence {detail.Confidence:0.00}, review status {RefBlockTextSanitizer.Sanitize(detail.ReviewStatus)}"));

        return sb.ToString();
    }

    /// <summary>
    /// Unlike Sanitize, this only trims the ends and caps the text at 500 characters plus an
    /// ellipsis, so inner newlines survive.
    /// </summary>
    private static string Shorten(string body)
    {
        if (string.IsNullOrEmpty(body))
        {
            // Null or empty input gives this placeholder. Whitespace-only input is not empty, so
            // it trims down to an empty string instead.
            return "(empty response)";
        }

        string trimmed = body.Trim();
        return trimmed.Length <= 500 ? trimmed : trimmed[..500] + "…";
    }
}
