using System.Globalization;
using System.Text.Json;

using TorlaVo.Core.Design;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.DesignQuality.Repair;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Quality.Repair
{
    /// <summary>
    /// MANUAL step 1, and only step 1: the model's answer on which rail pin each spare package belongs
    /// to — and, fenced out, the check that it is one. The model names symbols it was handed and pins
    /// TorlaVo named, so a name that isn't a pin, or isn't a spare package the findings asked about,
    /// is an added component; and "one package, one pin" stands here too, because the repair would
    /// otherwise put the same package on two nets. Parsing and validation are pure: no kernel, no
    /// finding, no sheet is needed to prove a string does or does not answer.
    /// </summary>
    public static class AiCapAssignment
    {
        /// <summary>
        /// Three backticks, the markdown code fence models often wrap JSON in.
        /// </summary>
        private const string Fence = "```";

        /// <summary>Parses the model's JSON answer — fenced or not — into its assignments.</summary>
        /// <exception cref="AiAnswerException">The answer is missing, not JSON, or carries neither
        /// assignments nor an abstention.</exception>
        public static AiAssignAnswer Parse(string content)
        {
            ArgumentNullException.ThrowIfNull(content);

            JsonDocument document;
            try
            {
                // Only the outer fence is stripped; anything else that is not JSON surfaces as the
                // single "not JSON" error.
                document = JsonDocument.Parse(StripFence(content));
            }
            catch (JsonException)
            {
                throw new AiAnswerException("answer is not JSON");
            }

            // The document is disposed only once parsing has succeeded; a failed parse leaves
            // nothing to release.
            using (document)
            {
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) throw new AiAnswerException("answer is not a JSON object");
                // An abstention wins over everything else: other fields alongside it are neither
                // checked nor read.
                if (root.TryGetProperty("abstain", out var abstain))
                {
                    if (abstain.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(abstain.GetString()))
                        throw new AiAnswerException("abstain is not a non-empty string");
                    return new AiAssignAnswer(Array.Empty<DecouplingAssignment>(), null, abstain.GetString());
                }

                // Any field besides the two known ones rejects the whole answer rather than being
                // ignored.
                var unknown = root.EnumerateObject().Select(p => p.Name).FirstOrDefault(n => n is not ("assignments" or "rationale"));
                if (unknown is not null) throw new AiAnswerException($"answer has unknown field '{unknown}'");

                if (!root.TryGetProperty("assignments", out var list) || list.ValueKind != JsonValueKind.Array || list.GetArrayLength() == 0)
                    throw new AiAnswerException("assignments is missing or not a non-empty array");

                var problems = new List<string>();
                var assignments = new List<DecouplingAssignment>();
                // The index only labels error messages, such as "assignments[2] is not an object".
                var i = 0;
                foreach (var entry in list.EnumerateArray())
                {
                    if (ParseOne(entry, i++, problems) is { } assignment) assignments.Add(assignment);
                }

                // Every entry is checked before throwing, so one exception reports all broken
                // entries at once.
                if (problems.Count > 0) throw new AiAnswerException(problems);
                // A rationale that is present but not a string is dropped rather than rejected.
                var rationale = root.TryGetProperty("rationale", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
                return new AiAssignAnswer(assignments, rationale, null);
            }
        }

        /// <summary>
        /// Everything the chat's answer would invent, as one reason per problem, or none: every named
        /// symbol is an IC or a spare package on the sheet, every named pin exists, a package is given
        /// once, and it is given to the rail pin its IC sits on.
        /// </summary>
        public static IReadOnlyList<string> Validate(Schematic sch, IReadOnlyList<DecouplingAssignment> assignments, IReadOnlyList<QualityViolation> findings)
        {
            ArgumentNullException.ThrowIfNull(sch);
            ArgumentNullException.ThrowIfNull(assignments);
            ArgumentNullException.ThrowIfNull(findings);

            // The set of packages the findings asked about; an assignment may name only these, and
            // each must be named.
            var spare = findings.SelectMany(AiRepairEdits.Capacitors).Select(c => c.Reference).ToHashSet(StringComparer.Ordinal);
            var nets = NetsByReference(sch);
            var problems = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var assignment in assignments)
            {
                // Checked once per assignment; if the IC or pin is unknown, the net is null and
                // the per-capacitor net check is skipped to avoid a second error for the same
                // cause.
                var net = PinNet(sch, nets, assignment, problems);
                foreach (var cap in assignment.Caps)
                {
                    // Order matters: a duplicate is reported once as a duplicate, not again as
                    // foreign or off-net.
                    if (!seen.Add(cap)) problems.Add($"capacitor {cap} is assigned more than once");
                    else if (!spare.Contains(cap)) problems.Add($"capacitor {cap} is not one of the findings' capacitors ({string.Join(", ", spare.Order(StringComparer.Ordinal))})");
                    else if (net is not null && !CapOnNet(nets, cap, net)) problems.Add($"capacitor {cap} has no pin on {net}, the net of {assignment.Ic} pin {assignment.Pin}");
                }
            }

            // Missing packages are listed in ordinal order so the message text stays stable
            // between runs.
            problems.AddRange(spare.Where(c => !seen.Contains(c)).Order(StringComparer.Ordinal).Select(c => $"capacitor {c} is not assigned"));
            return problems;
        }

        private static DecouplingAssignment? ParseOne(JsonElement e, int index, List<string> problems)
        {
            var slot = $"assignments[{index.ToString(CultureInfo.InvariantCulture)}]";
            if (e.ValueKind != JsonValueKind.Object) { problems.Add($"{slot} is not an object"); return null; }

            // Only the first unknown field is reported, but the ic, pin and caps checks below
            // still run so all their problems are gathered too.
            var unknown = e.EnumerateObject().Select(p => p.Name).FirstOrDefault(n => n is not ("ic" or "pin" or "caps"));
            var ic = e.TryGetProperty("ic", out var ice) && ice.ValueKind == JsonValueKind.String ? ice.GetString() : null;
            var pin = e.TryGetProperty("pin", out var pine) && pine.ValueKind == JsonValueKind.String ? pine.GetString() : null;
            // A caps array holding even one non-string element counts as absent, not partly read.
            List<string>? caps = e.TryGetProperty("caps", out var cape) && cape.ValueKind == JsonValueKind.Array && cape.GetArrayLength() > 0 && cape.EnumerateArray().All(c => c.ValueKind == JsonValueKind.String)
                ? cape.EnumerateArray().Select(c => c.GetString()!).ToList() : null;

            // Returns an assignment only if this entry added no problem; counting before and after
            // keeps earlier entries' problems out of the test.
            var problemsBefore = problems.Count;
            if (unknown is not null) problems.Add($"{slot} has unknown field '{unknown}'");
            if (string.IsNullOrWhiteSpace(ic) || string.IsNullOrWhiteSpace(pin)) problems.Add($"{slot} needs a string ic and pin");
            if (caps is null) problems.Add($"{slot} caps is not a non-empty array of references");
            return problems.Count == problemsBefore ? new DecouplingAssignment(ic!, pin!, caps!) : null;
        }

        private static string? PinNet(Schematic sch, Dictionary<(string reference, string pin), string> nets, DecouplingAssignment a, List<string> problems)
        {
            // Ordinal match, so "u1" does not match a symbol "U1".
            if (!sch.Symbols.Exists(s => string.Equals(s.Reference, a.Ic, StringComparison.Ordinal)))
            {
                problems.Add($"IC {a.Ic} is not on the sheet");
                return null;
            }

            if (!nets.TryGetValue((a.Ic, a.Pin), out var net))
            {
                problems.Add($"{a.Ic} has no pin {a.Pin} on a net");
                return null;
            }

            return net;
        }

        /// <summary>
        /// Net names compare ignoring case, unlike references and pins, which compare ordinally.
        /// </summary>
        private static bool CapOnNet(Dictionary<(string reference, string pin), string> nets, string cap, string net) =>
            nets.Any(kv => string.Equals(kv.Key.reference, cap, StringComparison.Ordinal) && string.Equals(kv.Value, net, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Every pin's net, found the way the whole sheet is graphed. A pin that is on no net of the
        /// graph is left out.
        /// </summary>
        private static Dictionary<(string reference, string pin), string> NetsByReference(Schematic sch)
        {
            var nets = new Dictionary<(string, string), string>();
            foreach (var net in SchematicNetGraph.Build(sch).Nets.Values)
            {
                // TryAdd keeps the first net seen for a pin, so a pin reached by two graph nets
                // never throws and keeps one of them.
                foreach (var pin in net.Pins) nets.TryAdd((pin.Symbol.Reference, pin.PinNumber), net.Name);
            }

            return nets;
        }

        private static string StripFence(string content)
        {
            var text = content.Trim();
            if (text.StartsWith(Fence, StringComparison.Ordinal))
            {
                var firstBreak = text.IndexOf('\n', StringComparison.Ordinal);
                // With no newline the fence is removed but a language tag on that line is kept,
                // and JSON parsing then fails.
                text = firstBreak < 0 ? text[Fence.Length..] : text[(firstBreak + 1)..];
            }

            if (text.EndsWith(Fence, StringComparison.Ordinal)) text = text[..^Fence.Length];
            return text.Trim();
        }
    }
}
