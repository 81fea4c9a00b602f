using System.Globalization;
using System.Text;
using TorlaVo.Simulation;

namespace TorlaVo.AI.Simulation
{
    /// <summary>A worked example the stub author shows the model: what it is, why it is built so, the request and the stub.</summary>
    public sealed record SpiceStubFewShot(string Title, string Rationale, SpiceStubRequest Request, SpiceStub Stub);

    /// <summary>The authored stub (null when every attempt failed) and what each attempt ran into.</summary>
    public sealed record SpiceStubAuthorResult(SpiceStub? Stub, IReadOnlyList<string> Attempts);

    /// <summary>
    /// LLM-backed authoring of a behavioural SPICE stub for a part that has no model. The model is
    /// shown the few-shot examples and the part's pins, and must answer one <c>.subckt</c> whose ports
    /// are the part's pin names in order. A reply that is not such a subcircuit is refused with the
    /// reason, and the reason goes into the next attempt's prompt.
    /// </summary>
    public sealed class SpiceStubAuthor
    {
        private readonly Func<string, CancellationToken, Task<string>> _complete;

        public SpiceStubAuthor(Func<string, CancellationToken, Task<string>> complete) =>
            _complete = complete ?? throw new ArgumentNullException(nameof(complete));

        public async Task<SpiceStubAuthorResult> AuthorAsync(SpiceStubRequest request, int maxAttempts, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(request);
            var attempts = new List<string>();
            string name = StubName(request);
            for (int attempt = 0; attempt < Math.Max(1, maxAttempts); attempt++)
            {
                string reply = await _complete(BuildPrompt(request, name, attempts), ct).ConfigureAwait(false);
                (SpiceStub? stub, string? problem) = Parse(reply, request, name);
                if (stub is not null)
                    return new SpiceStubAuthorResult(stub, attempts);
                attempts.Add(problem!);
            }

            return new SpiceStubAuthorResult(null, attempts);
        }

        private static string StubName(SpiceStubRequest request)
        {
            string hint = request.ValueOrModelHint ?? request.Reference;
            return "STUB_" + new string(hint.ToUpperInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        }

        private static string BuildPrompt(SpiceStubRequest request, string name, IReadOnlyList<string> refusals)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Write a behavioural SPICE subcircuit for a part that has no model. Answer only the subcircuit lines, from .subckt to .ends.");
            foreach (SpiceStubFewShot shot in SpiceStubFewShots.All)
            {
                sb.AppendLine().Append("Example: ").AppendLine(shot.Title).AppendLine(shot.Rationale);
                AppendPins(sb, shot.Request);
                foreach (string line in shot.Stub.DefinitionLines)
                    sb.AppendLine(line);
            }

            sb.AppendLine().Append(CultureInfo.InvariantCulture, $"Part {request.Reference} ({request.LibId}, {request.ValueOrModelHint ?? "no value"}); name the subcircuit {name}.").AppendLine();
            AppendPins(sb, request);
            foreach (string refusal in refusals)
                sb.Append("A previous answer was refused: ").AppendLine(refusal);
            return sb.ToString();
        }

        private static void AppendPins(StringBuilder sb, SpiceStubRequest request)
        {
            sb.Append("Ports in order:");
            foreach (SpiceStubPin pin in request.Pins)
                sb.Append(' ').Append(pin.Name).Append(" (").Append(pin.Role).Append(')');
            sb.AppendLine();
        }

        /// <summary>The subcircuit in the reply, or why the reply is not one this part can use.</summary>
        internal static (SpiceStub? Stub, string? Problem) Parse(string reply, SpiceStubRequest request, string name)
        {
            var lines = (reply ?? string.Empty).Split('\n').Select(line => line.Trim()).ToList();
            int start = lines.FindIndex(line => line.StartsWith(".subckt", StringComparison.OrdinalIgnoreCase));
            if (start < 0)
                return (null, "no .subckt line");
            int end = lines.FindIndex(start, line => line.StartsWith(".ends", StringComparison.OrdinalIgnoreCase));
            if (end < 0)
                return (null, "no .ends line");
            string[] header = lines[start].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (header.Length < 2 || !string.Equals(header[1], name, StringComparison.OrdinalIgnoreCase))
                return (null, $"the subcircuit must be named {name}");
            string[] ports = header.Skip(2).ToArray();
            string[] expected = request.Pins.Select(pin => pin.Name).ToArray();
            if (!ports.SequenceEqual(expected, StringComparer.OrdinalIgnoreCase))
                return (null, $"ports must be {string.Join(' ', expected)}, not {string.Join(' ', ports)}");
            var body = lines.Skip(start + 1).Take(end - start - 1)
                .Where(line => line.Length > 0 && !line.StartsWith('*')).ToList();
            if (body.Count == 0)
                return (null, "the subcircuit has no elements");
            var definition = new List<string> { $".subckt {name} {string.Join(' ', expected)}" };
            definition.AddRange(body);
            definition.Add($".ends {name}");
            return (new SpiceStub(name, definition), null);
        }
    }
}
