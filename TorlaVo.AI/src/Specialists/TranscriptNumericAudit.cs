using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorlaVo.AI.Specialists;

/// <summary>
/// The zero-uncited-numerics audit of a specialist transcript: every engineering figure a reply
/// states (a number with a unit: V, A, W, Ω, Hz, F, H, %, mm, °C and their prefixes) must be
/// produced by a tool result of that turn or an earlier one. A figure matches a tool number when
/// they agree to the precision the reply states it, allowing the unit-prefix scalings (×10^±3,
/// ×10^±6; ×100 for a fraction stated in percent). A figure cited only by failure envelopes
/// (<c>{"error": ...}</c>, which only echo the caller's own input back) is echo-only cited: it
/// passes, but is counted apart.
/// </summary>
public static class TranscriptNumericAudit
{
    private static readonly Regex s_claim = new(
        @"(?<![\p{L}\d.])[-+−]?(?<num>\d+(?:[.,]\d+)?)\s?(?<unit>%|°C|[kMmuµnp]?(?:Ω|ohms?|V|A|W|Hz|F|H)|mm|USD)(?![\p{L}\d])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex s_number = new(@"-?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly double[] s_scales = [1, 1e3, 1e-3, 1e6, 1e-6];

    private static readonly double[] s_percentScales = [1, 100];

    /// <summary>One turn: the reply text and the results of the tools called in it.</summary>
    public sealed record AuditTurn(string Reply, IReadOnlyList<string> ToolResults);

    /// <summary>A figure stated in a reply, with its 0-based turn.</summary>
    public sealed record NumericClaim(int Turn, string Text, double Value);

    /// <summary>The audit's outcome.</summary>
    public sealed record AuditResult(
        IReadOnlyList<NumericClaim> AllClaims,
        IReadOnlyList<NumericClaim> UncitedClaims,
        int EchoOnlyCitedClaims)
    {
        public bool Passed => UncitedClaims.Count == 0;

        /// <summary>The uncited figures, one line.</summary>
        public string Describe() => UncitedClaims.Count == 0
            ? "every numeric claim is cited"
            : $"{UncitedClaims.Count} uncited: " + string.Join(", ", UncitedClaims.Select(c => $"'{c.Text}' (turn {c.Turn + 1})"));
    }

    /// <summary>Audits the turns in order; a turn's figures may cite any tool result so far.</summary>
    public static AuditResult Audit(IReadOnlyList<AuditTurn> turns)
    {
        ArgumentNullException.ThrowIfNull(turns);
        var sourced = new List<double>();
        var echoed = new List<double>();
        var all = new List<NumericClaim>();
        var uncited = new List<NumericClaim>();
        int echoOnly = 0;
        for (int t = 0; t < turns.Count; t++)
        {
            foreach (string result in turns[t].ToolResults ?? [])
            {
                (IsFailureEnvelope(result) ? echoed : sourced).AddRange(Numbers(result));
            }

            foreach (Match match in s_claim.Matches(turns[t].Reply ?? string.Empty))
            {
                string digits = match.Groups["num"].Value.Replace(',', '.');
                double value = double.Parse(digits, CultureInfo.InvariantCulture);
                int dot = digits.IndexOf('.');
                double tolerance = 0.5 * Math.Pow(10, dot < 0 ? 0 : -(digits.Length - dot - 1));
                var claim = new NumericClaim(t, match.Value, value);
                double[] scales = match.Groups["unit"].Value == "%" ? s_percentScales : s_scales;
                all.Add(claim);
                if (Cites(sourced, value, tolerance, scales))
                {
                    continue;
                }

                if (Cites(echoed, value, tolerance, scales))
                {
                    echoOnly++;
                    continue;
                }

                uncited.Add(claim);
            }
        }

        return new AuditResult(all, uncited, echoOnly);
    }

    private static bool Cites(List<double> numbers, double value, double tolerance, double[] scales) =>
        numbers.Any(n => scales.Any(scale => Math.Abs(n * scale - value) <= Math.Max(tolerance, Math.Abs(value) * 1e-9)));

    private static IEnumerable<double> Numbers(string text) =>
        s_number.Matches(text ?? string.Empty)
            .Select(m => double.Parse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture))
            .Select(Math.Abs);

    private static bool IsFailureEnvelope(string result)
    {
        try
        {
            using var document = JsonDocument.Parse(result);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out _);
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
