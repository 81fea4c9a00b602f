using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TorlaVo.AI.Gateway;
using TorlaVo.AI.Telemetry;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.DesignQuality.Motifs.IcSupply;
using TorlaVo.Core.DesignQuality.Repair;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Quality.Repair;

/// <summary>
/// Reads the notes a schematic group claims and names the IC it serves. The note is a claim,
/// never an answer that bypasses the engine's checks: every answer is validated against the
/// sheet before it is acted on.
/// </summary>
/// <remarks>
/// The ladder is Luna ×2 → Sol ×2 — one question, and the attempts after a failure carry the
/// rejection reasons.
/// </remarks>
public sealed class NoteIntentLadder : INoteIntentInterpreter
{
    /// <summary>
    /// The ladder's own label: what the ledger and the run report call it, so a reader of either
    /// can tell which ladder answered.
    /// </summary>
    public const string LadderLabel = "intent: luna×2→sol×2";

    private const string Stage = "schematic-repair-intent";

    /// <summary>
    /// The spend ceiling for one attempt, used for the pre-call budget decision: a reading is a
    /// short JSON object, so a small fixed margin is ample.
    /// </summary>
    public const int MaxCompletionTokens = 4096;

    private const int MaxParts = 40;
    private const double IuPerMm = 10000d;

    private static readonly JsonSerializerOptions s_json = new() { WriteIndented = false };

    public NoteIntentLadder(ILlmGateway gateway, string primaryRoute, string escalationRoute,
        TokenLedger primaryLedger, TokenLedger escalationLedger)
    {
        ArgumentNullException.ThrowIfNull(gateway);
        ArgumentException.ThrowIfNullOrWhiteSpace(primaryRoute);
        ArgumentException.ThrowIfNullOrWhiteSpace(escalationRoute);
        ArgumentNullException.ThrowIfNull(primaryLedger);
        ArgumentNullException.ThrowIfNull(escalationLedger);
        _gateway = gateway;
        _primaryRoute = primaryRoute;
        _escalationRoute = escalationRoute;
        _primaryLedger = primaryLedger;
        _escalationLedger = escalationLedger;

        // The composed task prompt for every attempt: later attempts differ only by the
        // rejection reasons appended to the document.
        _system =
            Specialists.Definitions.SchematicRepairIntentSpecialistDefinition.Definition.ComposeSystemPrompt();
    }

    private readonly ILlmGateway _gateway;
    private readonly string _primaryRoute;
    private readonly string _escalationRoute;
    private readonly TokenLedger _primaryLedger;
    private readonly TokenLedger _escalationLedger;
    private readonly string _system;

    /// <summary>Receives a line for each abstention and rejected answer.</summary>
    public Action<string>? Diagnostics { get; init; }

    /// <summary>
    /// The group and the intent context's parts as one JSON document for the reader.
    /// </summary>
    internal static string Document(IntentContext context, NoteGroup group)
    {
        // The key names here are what the specialist prompt reads. Renaming one changes what the
        // model is asked about.
        var document = new Dictionary<string, object?>
        {
            ["kind"] = "schematic_repair_intent",
            ["rail"] = group.Rail,
            ["railNames"] = group.RailNames,
            ["engineOwner"] = group.IcReference,
            ["caps"] = group.Caps.Select(c => new Dictionary<string, object?>
            {
                ["ref"] = c.Reference,
                ["value"] = c.Value,
                ["nets"] = context.NetsOf(c),
            }).ToList(),
            ["notes"] = group.Notes.Select(n => new Dictionary<string, object?>
            {
                ["text"] = n.Text,
                ["xMm"] = Math.Round(n.At.X / IuPerMm, 2),
                ["yMm"] = Math.Round(n.At.Y / IuPerMm, 2),
                ["enclosing"] = n.Enclosing,
            }).ToList(),
            ["parts"] = context.Parts.Take(MaxParts).Select(p => new Dictionary<string, object?>
            {
                ["ref"] = p.Reference,
                ["value"] = p.Value,
                ["libId"] = p.LibId,
                ["supplyPins"] = p.SupplyPins.Select(s => new Dictionary<string, object?>
                {
                    ["pin"] = s.Pin,
                    ["name"] = s.PinName,
                    ["net"] = s.Net,
                }).ToList(),
                ["distanceMm"] = Math.Round(p.DistanceIu / IuPerMm, 1),
            }).ToList(),
        };
        return JsonSerializer.Serialize(document, s_json);
    }

    /// <summary>
    /// The reader's answer read out of its reply, and the reasons the reply is not one.
    /// </summary>
    internal static IntentAnswer Parse(string content, out List<string> problems)
    {
        problems = [];
        var text = (content ?? string.Empty).Trim();
        if (text.StartsWith("```", StringComparison.Ordinal))
        {
            // **Why:** a model without a JSON response format may fence its reply, and the
            // fence alone is no reason to refuse it.
            var first = text.IndexOf('\n');
            var close = text.LastIndexOf("```", StringComparison.Ordinal);
            // If there is no newline, or no closing fence after the first line, the text is left
            // as it was and the JSON parse reports the failure.
            text = first >= 0 && close > first ? text[(first + 1)..close].Trim() : text;
        }

        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                problems.Add("the answer is not a JSON object");
                // A rejected reply carries all-null fields. The caller reads the problems list,
                // not the answer.
                return new IntentAnswer(null, null, null, null, null);
            }

            if (root.TryGetProperty("abstain", out var abstain)
                && abstain.ValueKind is not (JsonValueKind.Null or JsonValueKind.False))
            {
                // **Why:** an abstention is a first-class answer whether or not the other fields
                // arrive with it.
                return new IntentAnswer(null, null, null, null,
                    abstain.ValueKind == JsonValueKind.String ? abstain.GetString() : abstain.ToString());
            }

            foreach (var key in new[] { "owner", "intent", "quote", "reason" })
            {
                // A key that is present with a null value still passes this check. Validate
                // decides whether null is acceptable for that field.
                if (!root.TryGetProperty(key, out _))
                    problems.Add($"\"{key}\" is missing");
            }

            return new IntentAnswer(
                Element("owner"), Element("intent"), Element("quote"), Element("reason"), null);

            string? Element(string name)
            {
                if (!root.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
                    return null;
                // Numbers, booleans and objects are kept as raw JSON text rather than rejected, so
                // Validate reports them as wrong values.
                return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
            }
        }
        catch (JsonException error)
        {
            problems.Add($"the answer is not valid JSON ({error.Message})");
            return new IntentAnswer(null, null, null, null, null);
        }
    }

    /// <summary>The checks the model's answer earns before the engine acts on it.</summary>
    internal static List<string> Validate(IntentAnswer answer, NoteGroup group, IntentContext context)
    {
        var problems = new List<string>();
        // A null intent also fails this check. The message then shows an empty value.
        if (answer.Intent is not ("remote_bank" or "local_bank" or "unrelated"))
            problems.Add($"\"intent\" must be remote_bank, local_bank or unrelated, not \"{answer.Intent}\"");

        // **Why** the quote is checked against the listed notes, not the prompt: the engine makes
        // no decision on unverified note text, and "verbatim" must mean the engine can point at
        // the model's evidence.
        if (string.IsNullOrEmpty(answer.Quote)
            || !group.Notes.Any(n => n.Text.Contains(answer.Quote, StringComparison.Ordinal)))
        {
            problems.Add($"\"quote\" \"{answer.Quote}\" is not a verbatim substring of any listed note");
        }

        if (string.IsNullOrWhiteSpace(answer.Reason))
            problems.Add("\"reason\" is empty");

        if (answer.Intent == "unrelated" && answer.Owner is not null)
            problems.Add("\"owner\" must be null when \"intent\" is unrelated");

        if (answer.Intent is "remote_bank" or "local_bank")
        {
            if (answer.Owner is null)
            {
                problems.Add($"\"owner\" is required for {answer.Intent}");
            }
            else
            {
                // Owners are looked up in all of the context's parts, not only the first MaxParts
                // shown in the document. A reference the model could not have seen still passes.
                var part = context.Parts.FirstOrDefault(p => string.Equals(
                    p.Reference, answer.Owner, StringComparison.Ordinal));
                if (part is null)
                {
                    // The named owner must be an active part of the sheet, or the engine would
                    // trust a note that names a connector.
                    problems.Add($"\"owner\" {answer.Owner} is not an IC or active part of the sheet");
                }
                else
                {
                    // Rail names match without regard to case. This matches the classifier's net
                    // names rather than the exact spelling in the group.
                    var onTheRail = part.SupplyPins.Any(s => group.RailNames.Contains(
                        s.Net, StringComparer.OrdinalIgnoreCase));
                    var onAPositiveRail = part.SupplyPins.Any(s => PowerNetClassifier.IsPositiveRail(s.Net));
                    if (answer.Intent == "local_bank" && !onTheRail)
                    {
                        // **Why**: a "local bank" is the owner's own, and its own means a supply
                        // pin on this rail.
                        problems.Add($"\"owner\" {part.Reference} has no supply pin on {group.Rail}, "
                              + "so the group cannot be its local bank");
                    }
                    else if (answer.Intent == "remote_bank" && !onTheRail && !onAPositiveRail)
                    {
                        problems.Add($"\"owner\" {part.Reference} has no supply pin on a positive rail");
                    }
                }
            }
        }

        return problems;
    }

    public (NoteDecision Decision, AiAttempt? Attempt) Interpret(Schematic sheet, NoteGroup group)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(group);
        var context = IntentContext.Build(sheet, group);
        var document = Document(context, group);

        var usage = new UsageTally();
        var notesGiven = new List<string>();
        var lastFailure = "no answer";
        // Four rungs: two on the primary route, then two on the escalation route. When LunaDone is
        // set, any primary rung still left is skipped. An escalated rung is always tried unless an
        // earlier rung has already returned.
        foreach (var escalated in new[] { false, false, true, true })
        {
            // A primary rung skipped here costs no tokens and adds no note, so the next rung asks
            // the same question as before.
            if (escalated || !usage.LunaDone)
            {
                var route = escalated ? _escalationRoute : _primaryRoute;
                var ledger = escalated ? _escalationLedger : _primaryLedger;
                // **Why** the question is repeated as it had to be answered — the rejections
                // appended after the document, so the second attempt differs in its own message.
                var user = document + string.Concat(notesGiven.Select(line => "\n\n" + line));
                // The estimate assumes about four characters per token for the prompt, plus the
                // full completion ceiling. For example, a 6,000-character system prompt and a
                // 2,000-character user message give 2,000 + 4,096 = 6,096 tokens.
                var estimated = (_system.Length + user.Length) / 4 + MaxCompletionTokens;
                if (!ledger.CanSpend(Stage, estimated))
                {
                    // **Why**: the ceiling is checked before the call; a primary rung that cannot
                    // afford the question hands it to the escalation, and an escalation that
                    // cannot ends the ladder with an abstention.
                    lastFailure = escalated ? "budget: escalation" : "budget: primary";
                    if (escalated)
                        return (NoteDecision.Unestablished(lastFailure), usage.Attempt);
                    // The primary route cannot afford the question, so its remaining rung is
                    // marked done and the question falls through to the escalation route.
                    usage.LunaDone = true;
                    continue;
                }

                LlmCompletion completion;
                try
                {
                    completion = _gateway.CompleteAsync(
                        new LlmRequest(route, user, _system, MaxCompletionTokens),
                        new LlmCallAccounting(ledger, Stage)).GetAwaiter().GetResult();
                }
                catch (LlmRecordingMissingException)
                {
                    // **Why**: a live answer is still unusable without its replayable recording,
                    // and the job states its own reason for abstaining.
                    return (NoteDecision.Unestablished("ai: no recording"), usage.Attempt);
                }
                catch (Exception error) when (error is not OperationCanceledException
                                              || error.InnerException is TimeoutException)
                {
                    // The failed call is counted as an attempt; the abstention routes the
                    // question to human review like every other failed attempt here.
                    usage.Count(route, new LlmUsage(0, 0, false), escalated);
                    return (NoteDecision.Unestablished($"ai: error — {error.GetType().Name}: {error.Message}"),
                        usage.Attempt);
                }

                usage.Count(route, completion.Usage, escalated);
                var answer = Parse(completion.Content, out var problems);
                // An abstention stops neither the ladder nor the escalation. It ends the primary
                // route, and the escalation is asked again with the abstention reason appended.
                if (problems.Count == 0 && answer.Abstain is { } question)
                {
                    lastFailure = $"model abstained — {question}";
                    Diagnostics?.Invoke($"intent {group.Key} on {route}: abstained — {question}");
                    usage.LunaDone = true;
                    notesGiven.Add($"A previous reader abstained: {question}. " +
                        "Read the notes again and decide, or abstain if they truly do not say.");
                    continue;
                }

                // Parse problems (bad JSON, missing keys) take precedence. The semantic checks run
                // only on a reply that parsed cleanly.
                if (problems.Count == 0)
                    problems = Validate(answer, group, context);
                if (problems.Count == 0)
                {
                    var intent = answer.Intent switch
                    {
                        "remote_bank" => NoteIntent.RemoteBank,
                        "local_bank" => NoteIntent.LocalBank,
                        _ => NoteIntent.Unrelated,
                    };
                    // **Why**: the quote is verified above to be a substring of a listed note, so
                    // the receipt names text the report itself carries.
                    return (new NoteDecision(intent, answer.Owner, answer.Quote!, answer.Reason!), usage.Attempt);
                }

                // Only the first problem becomes the abstention reason if the ladder runs out. The
                // retry note carries all of them, numbered.
                lastFailure = problems[0];
                Diagnostics?.Invoke($"intent {group.Key} on {route}: rejected — {string.Join("; ", problems)}");
                notesGiven.Add($"Your previous answer was rejected for {problems.Count} problem(s); "
                      + $"fix them all: {string.Join("; ", problems.Select((p, i) => $"({i + 1}) {p}"))}");
            }
        }

        // **Why** the abstention rather than a guess: the engine reports the motif and gives no
        // repair for it.
        return (NoteDecision.Unestablished(lastFailure), usage.Attempt);
    }

    internal sealed record IntentAnswer(
        string? Owner,
        string? Intent,
        string? Quote,
        string? Reason,
        string? Abstain);

    /// <summary>
    /// One part of the sheet, the way the document renders it: the reference, value and library
    /// id, its supply pins as the report's own classifier sees them, and how far the part is
    /// from the group.
    /// </summary>
    internal sealed record IntentPart(
        string Reference,
        string? Value,
        string? LibId,
        List<(string Pin, string PinName, string Net)> SupplyPins,
        long DistanceIu);

    /// <summary>
    /// What the reader may be shown of the sheet at the group and what its answer is checked
    /// against: the supply nets of the group's capacitors (the bank's identity), the active
    /// parts (candidate owners), and their proximity ranking.
    /// </summary>
    internal sealed class IntentContext
    {
        /// <summary>
        /// The sheet's active parts — references such as Q1, U3 or IC2 on symbols that are not
        /// power symbols. The distance is measured from the group's extent to each symbol's
        /// body, not to its origin (a real symbol's pins and body extend to both sides of its
        /// origin). Ordered nearest first, then by reference, so the model and the run report
        /// see the same sheet every time.
        /// </summary>
        public static IntentContext Build(Schematic sheet, NoteGroup group)
        {
            var geometry = SchematicGeometry.Build(sheet);
            var graph = SchematicNetGraph.Build(sheet);
            var netOf = new Dictionary<(Guid Symbol, string Pin), string>();
            // TryAdd keeps the first net seen for a pin. A pin listed under two nets is reported
            // on whichever comes first in the graph.
            foreach (var net in graph.Nets.Values)
            {
                foreach (var node in net.Pins)
                    netOf.TryAdd((node.Symbol.Id, node.PinNumber), net.Name);
            }

            // Min and Max below throw on an empty sequence, so a group must have at least one
            // capacitor.
            var cap = group.Caps.Select(geometry.SymbolGraphicalBodyBox).ToList();

            // **Why** the group's extent is the box around all of its capacitors' bodies.
            var reach = new Box2L(
                new Vector2L(
                    cap.Min(b => b.Position.X),
                    cap.Min(b => b.Position.Y)),
                new Vector2L(
                    cap.Max(b => b.Right) - cap.Min(b => b.Position.X),
                    cap.Max(b => b.Bottom) - cap.Min(b => b.Position.Y)));

            var parts = new List<IntentPart>();
            foreach (var reference in sheet.Symbols
                         .Where(s => IsActive(s.Reference) && !geometry.IsPowerSymbol(s))
                         .GroupBy(s => s.Reference, StringComparer.Ordinal))
            {
                var supplies = new List<(string Pin, string PinName, string Net)>();
                // The part's near end — the closest any of its symbols sits to the group.
                var minimumGap = long.MaxValue;
                foreach (var symbol in reference)
                {
                    // The part's distance is that of its nearest unit, so a far unit of a
                    // multi-unit IC does not push the part down the ranking.
                    var gap = Gap(reach, geometry.SymbolGraphicalBodyBox(symbol));
                    minimumGap = Math.Min(minimumGap, gap);
                    foreach (var pin in geometry.Pins(symbol))
                    {
                        if (netOf.TryGetValue((symbol.Id, pin.PinNumber), out var net)
                            && PowerNetClassifier.IsSupplyRail(net))
                        {
                            supplies.Add((pin.PinNumber, pin.PinName, net));
                        }
                    }
                }

                // Value and LibId come from the first unit only, on the assumption that units of
                // one reference agree.
                var first = reference.First();
                // Distinct removes the same pin-net pair reported by more than one unit.
                parts.Add(new IntentPart(reference.Key, first.Value, first.LibId, supplies.Distinct().ToList(), minimumGap));
            }

            return new IntentContext(netOf, geometry, parts
                .OrderBy(p => p.DistanceIu)
                .ThenBy(p => p.Reference, StringComparer.Ordinal)
                .ToList());
        }

        private IntentContext(
            Dictionary<(Guid, string), string> netOf, SchematicGeometry geometry, List<IntentPart> parts)
        {
            _netOf = netOf;
            _geometry = geometry;
            Parts = parts;
        }

        private readonly Dictionary<(Guid Symbol, string Pin), string> _netOf;
        private readonly SchematicGeometry _geometry;

        public List<IntentPart> Parts { get; }

        /// <summary>The nets a capacitor has its pins on, in pin order.</summary>
        public List<string> NetsOf(SchSymbol cap) => _geometry.Pins(cap)
            .OrderBy(p => p.PinNumber, StringComparer.Ordinal)
            .Select(p => _netOf.GetValueOrDefault((cap.Id, p.PinNumber)) ?? "?")
            .ToList();

        private static bool IsActive(string reference) =>
            // Q, U and the letters a schematic uses for an instance ("IC1") — never a connector
            // (J/P) or a passive (R/C/L/D/FB/...).
            (reference.Length > 1 && reference[0] is 'Q' or 'U' && char.IsAsciiDigit(reference[1]))
            || (reference.Length > 2 && reference.StartsWith("IC", StringComparison.Ordinal)
                && char.IsAsciiDigit(reference[2]));

        /// <summary>Whole internal units between two boxes' edges; zero where they touch or overlap.</summary>
        private static long Gap(Box2L a, Box2L b)
        {
            var dx = Math.Max(0, Math.Max(a.Position.X - b.Right, b.Position.X - a.Right));
            var dy = Math.Max(0, Math.Max(a.Position.Y - b.Bottom, b.Position.Y - a.Bottom));
            // This is the Euclidean distance between the closest edges. For example, dx=30000 and
            // dy=40000 give 50000 units, which is 5 mm. Truncation to long drops the fraction.
            return (long)Math.Sqrt((double)dx * dx + (double)dy * dy);
        }
    }

    /// <summary>
    /// Tokens spent across the attempts of one question and the attempts themselves.
    /// </summary>
    private sealed class UsageTally
    {
        private int _attempts;
        private int _input;
        private int _output;

        /// <summary>
        /// Set once the primary route is not to be asked again — it abstained or could not
        /// afford the question — so its remaining rung is skipped.
        /// </summary>
        public bool LunaDone { get; set; }

        private bool _escalated;
        private string _route = string.Empty;

        /// <summary>
        /// With no call made (both budgets refused), there is no attempt to report, and the
        /// decision carries null.
        /// </summary>
        public AiAttempt? Attempt => _attempts == 0
            ? null
            : new AiAttempt(_route, _attempts, _input, _output, _escalated);

        public void Count(string route, LlmUsage usage, bool escalated)
        {
            // Only the last route called is kept. Once escalated, the attempt reports the
            // escalation route even though tokens from both routes are summed.
            _route = route;
            _attempts++;
            _input += usage.InputTokens;
            _output += usage.OutputTokens;
            // The OR keeps Escalated true once any escalated call was counted.
            _escalated |= escalated;
        }
    }
}
