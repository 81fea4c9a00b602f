using System.Text.Json;
using TorlaVo.AI.Configuration;
using TorlaVo.AI.Power;
using TorlaVo.AI.Services;
using TorlaVo.AI.Specialists.Tools;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.AI.Ir.Blocks.Declarative;
using TorlaVo.AI.Quality;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;

namespace TorlaVo.AI.Specialists;

/// <summary>
/// Headless implementation of <c>torlavo-cli sch specialist &lt;id&gt;</c>: starts the named
/// specialist's session via <see cref="SpecialistHost"/>, replays a recorded-session script (ordered
/// user turns, optional expected-tool assertions) or an interactive stdin loop, and writes a session
/// report (<c>session-report.json</c>) under
/// <c>&lt;outputRoot&gt;/.torlavo/specialist-sessions/&lt;sessionId&gt;/</c>.
/// </summary>
/// <remarks>
/// <para>
/// Console interaction goes against injected <see cref="TextWriter"/>s and reads stdin via
/// <c>Console.ReadLine()</c> in interactive mode only.
/// </para>
/// <para>
/// <strong>Recorded script</strong>: a small JSON file (version <c>"v1"</c>) — an ordered list of user
/// turns, each optionally carrying <c>"expectedTools"</c> (names the assertion verifies),
/// <c>"cannedToolCalls"</c> (the model's scripted tool-call decisions) and <c>"cannedReply"</c> (the
/// model's scripted final text).
/// </para>
/// <para>
/// <strong>Fully-offline detection</strong>: the run is offline when every turn has a canned reply.
/// A script with an un-canned turn and no AI key is a clean error (exit 1).
/// </para>
/// <para>
/// <strong>Offline scripted transport</strong>: the model is a scripted
/// <see cref="System.Net.Http.HttpMessageHandler"/> injected into a throwaway
/// <see cref="HttpClient"/> for an <see cref="OpenAIChatCompletionService"/> (model
/// <c>"gpt-recorded"</c>, key <c>"sk-recorded-offline"</c>). Per turn the handler hands back the
/// canned tool-call decisions, the kernel invokes the scoped kernel functions, and the handler then
/// hands back the canned final reply. Canned tool names are qualified against the specialist kernel,
/// and expectedTools are asserted against the tools actually invoked.
/// </para>
/// </remarks>
public static class SpecialistCliRunner
{
    /// <summary>
    /// Separator between plugin name and function name in a qualified kernel function name.
    /// </summary>
    private const string FunctionNameSeparator = "-";

    /// <summary>
    /// Marker on the offline (fully-canned) path.
    /// </summary>
    private const string OfflineMode = "offline-canned";

    /// <summary>
    /// Marker on the live (any-turn-without-a-cannedReply) path.
    /// </summary>
    private const string LiveMode = "live";

    /// <summary>
    /// Input tokens the offline handler reports for a tool-call round trip.
    /// </summary>
    private const int ToolRoundInputTokens = 96;

    /// <summary>
    /// Output tokens the offline handler reports for a tool-call round trip.
    /// </summary>
    private const int ToolRoundOutputTokens = 24;

    /// <summary>
    /// Input tokens the offline handler reports for a canned final reply.
    /// </summary>
    private const int FinalRoundInputTokens = 64;

    /// <summary>
    /// Output tokens the offline handler reports for a canned final reply.
    /// </summary>
    private const int FinalRoundOutputTokens = 16;

    /// <summary>
    /// JSON options for <c>session-report.json</c> — indented, camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions s_reportJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Compact JSON options for the scripted per-turn completion bodies (one per <c>HttpResponse</c>).
    /// </summary>
    private static readonly JsonSerializerOptions s_compactJson = new() { WriteIndented = false };

    /// <summary>
    /// Runs the command and returns its exit code.
    /// </summary>
    /// <param name="args">CLI arguments after <c>sch specialist</c>.</param>
    /// <param name="stdout">Where assistant replies go.</param>
    /// <param name="stderr">Where usage errors and mismatched tool calls go.</param>
    /// <param name="cancellationToken">Cooperative cancellation. Defaults to <see cref="CancellationToken.None"/>.</param>
    /// <returns><c>0</c> on a clean session whose every <c>expectedTools</c> was called; <c>1</c> on usage error, script load failure, missing API key, assertion mismatch, or a turn that did not complete.</returns>
    public static async Task<int> RunAsync(string[] args, TextWriter stdout, TextWriter stderr, CancellationToken cancellationToken = default)
    {
        // A null writer would fail only at the first write, so the writers are checked up front
        // along with args.
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(stdout);
        ArgumentNullException.ThrowIfNull(stderr);

        string? specialistId = null;
        string? projectDir = null;
        string? assembleInto = null;
        string? scriptPath = null;
        string? outputRoot = null;

        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "-h":
                case "--help":
                    await stdout.WriteLineAsync(UsageText).ConfigureAwait(false);
                    return 0;

                case "--project":
                    if (!TryReadValue(args, ref i, "--project", stderr, out string? proj)) return 1;
                    projectDir = proj;
                    break;

                case "--assemble-into":
                    if (!TryReadValue(args, ref i, "--assemble-into", stderr, out string? asmDir)) return 1;
                    assembleInto = asmDir;
                    break;

                case "--script":
                    if (!TryReadValue(args, ref i, "--script", stderr, out string? scr)) return 1;
                    scriptPath = scr;
                    break;

                case "-o":
                case "--output":
                    // The option text is passed as typed, so the error names whichever of -o or
                    // --output was used.
                    if (!TryReadValue(args, ref i, args[i], stderr, out string? dir)) return 1;
                    outputRoot = dir;
                    break;

                default:
                    // Any argument starting with '-' is treated as an option, so a specialist id
                    // cannot begin with '-'.
                    if (args[i].StartsWith('-'))
                    {
                        await stderr.WriteLineAsync($"Unknown option: {args[i]}").ConfigureAwait(false);
                        return 1;
                    }

                    // Only one positional argument is accepted, and a second one is an error.
                    if (specialistId is not null)
                    {
                        await stderr.WriteLineAsync($"Unexpected argument: {args[i]}").ConfigureAwait(false);
                        return 1;
                    }

                    specialistId = args[i];
                    break;
            }
        }

        if (string.IsNullOrWhiteSpace(specialistId))
        {
            await stderr.WriteLineAsync("Error: a specialist id is required. See 'sch specialist --help'.").ConfigureAwait(false);
            return 1;
        }

        var catalog = new SpecialistCatalog();
        // The reviewer pack and the Power specialist are registered before the lookup.
        TorlaVo.AI.Specialists.Definitions.ReviewerDefinitions.RegisterAll(catalog);
        TorlaVo.AI.Specialists.Definitions.PowerSpecialistDefinition.Register(catalog);
        // TryGet can succeed with a null definition, so both conditions are checked before the
        // definition is used.
        if (!catalog.TryGet(specialistId, out SpecialistDefinition? definition) || definition is null)
        {
            await stderr.WriteLineAsync($"Error: no specialist with id '{specialistId}'. Available: {string.Join(", ", catalog.All.Select(d => d.Id))}.").ConfigureAwait(false);
            return 1;
        }

        var store = new AiSettingsStore();
        AiProviderSettings settings = store.Load();
        string? apiKey = settings.ResolveApiKey();

        // The output directory precedence is -o, then --project, then the current directory.
        string directory = outputRoot ?? projectDir ?? Directory.GetCurrentDirectory();
        // The requirements directory comes from --project or the output directory; the block
        // catalog and the assemble target come from --assemble-into when set.
        string requirementsDir = projectDir ?? directory;
        // catalogDir can be null when neither --assemble-into nor --project is given. In that case
        // BlockCatalog.LoadAsync receives null.
        string? catalogDir = assembleInto ?? projectDir;
        // The lambdas capture the resolved directories and settings. The host calls the factory,
        // and each call builds a fresh plugin list from them.
        Func<IReadOnlyList<object>> pluginFactory = () => PowerSpecialistPlugins.Create(
            () => requirementsDir,
            async ct => await BlockCatalog.LoadAsync(catalogDir, ct).ConfigureAwait(false),
            () => assembleInto,
            // Read-only whole-schematic load for the ERC step (absent or unreadable file → null).
            () => TryLoadDesignSchematic(requirementsDir),
            // The datasheet current tier; null unless the backend provider and a key are configured.
            () => CreateDatasheetCurrentTierAdapter(settings, apiKey));

        // Without --script the run takes the interactive path, which never reads a recorded
        // script.
        if (string.IsNullOrWhiteSpace(scriptPath))
        {
            // Interactive mode — live flow; needs a key.
            return await RunInteractiveAsync(definition, pluginFactory, apiKey, settings, directory, stdout, stderr, cancellationToken).ConfigureAwait(false);
        }

        RecordedSessionScript script;
        try
        {
            // Parse errors arrive as RecordedSessionScriptException and become exit 1. Other
            // exceptions from parsing are not caught here.
            script = RecordedSessionScript.ParseFile(scriptPath);
        }
        catch (RecordedSessionScriptException ex)
        {
            await stderr.WriteLineAsync($"Error: {ex.Message}").ConfigureAwait(false);
            return 1;
        }

        try
        {
            // InvalidOperationException covers both canned-tool validation and failures while
            // starting the session.
            SpecialistCliResult result = await RunSessionAsync(definition, pluginFactory, script, apiKey, settings, directory, stdout, stderr, cancellationToken).ConfigureAwait(false);
            return result.ExitCode;
        }
        catch (InvalidOperationException ex)
        {
            await stderr.WriteLineAsync($"Error: {ex.Message}").ConfigureAwait(false);
            return 1;
        }
    }

    /// <summary>
    /// Loads the design schematic (<c>design.kicad_sch</c>) from <paramref name="requirementsDir"/>
    /// for the ERC step — read-only.
    /// </summary>
    internal static Schematic? TryLoadDesignSchematic(string requirementsDir)
    {
        string path = Path.Combine(requirementsDir, "design.kicad_sch");
        // A missing file yields null, the same as an unreadable one, so the ERC step cannot tell
        // the two apart.
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return SchematicHierarchyLoader.LoadHierarchy(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ParseException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the datasheet current tier for a CLI run, or null when it cannot be built.
    /// </summary>
    /// <remarks>
    /// The tier is the backend fetcher wrapped in a <see cref="DatasheetFactsProvider"/> and the
    /// boundary adapter. The configured provider must be <see cref="AiProviderType.TorlaVoWeb"/> and the
    /// key must be present. The base URL comes from the configured endpoint, falling back to
    /// <c>"https://api.torlavo.example/v1"</c>, with a trailing <c>/v1</c> stripped.
    /// </remarks>
    internal static DatasheetCurrentTierAdapter? CreateDatasheetCurrentTierAdapter(AiProviderSettings settings, string? apiKey)
    {
        // The tier needs both the web provider and a key; otherwise the plugins get null for this
        // tier.
        if (settings.Provider != AiProviderType.TorlaVoWeb || string.IsNullOrEmpty(apiKey))
        {
            return null;
        }

        string endpoint = string.IsNullOrEmpty(settings.Endpoint)
            ? "https://api.torlavo.example/v1"
            : settings.Endpoint;
        string baseUrl = endpoint.TrimEnd('/');
        if (baseUrl.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
        {
            baseUrl = baseUrl[..^3];
        }

        // The datasheet backend call can exceed HttpClient's 100s default, so a longer timeout is used.
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        var webClient = new TorlaVoWebClient(http, baseUrl, apiKey);
        var provider = new DatasheetFactsProvider(DatasheetFactsProvider.CreateBackendFetcher(webClient));
        return new DatasheetCurrentTierAdapter(provider);
    }

    /// <summary>
    /// Replays <paramref name="script"/> against <paramref name="definition"/>: starts its session
    /// (equipped with <paramref name="pluginFactory"/>'s scoped plugins), sends every user turn,
    /// asserts the declared <c>expectedTools</c> against the observed calls, prints each reply, and
    /// writes the session report.
    /// </summary>
    internal static async Task<SpecialistCliResult> RunSessionAsync(
        SpecialistDefinition definition,
        Func<IReadOnlyList<object>> pluginFactory,
        RecordedSessionScript script,
        string? resolvedApiKey,
        AiProviderSettings settings,
        string outputRoot,
        TextWriter stdout,
        TextWriter stderr,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(pluginFactory);
        ArgumentNullException.ThrowIfNull(script);
        ArgumentNullException.ThrowIfNull(settings);

        bool keyPresent = !string.IsNullOrEmpty(resolvedApiKey);

        // A script with any un-canned turn needs the live model, so without a key the run stops
        // here. It returns a null report and writes nothing.
        if (!script.IsFullyCanned && !keyPresent)
        {
            await stderr.WriteLineAsync(
                    "Error: this recorded session cannot run. It has turns without a \"cannedReply\", and no AI " +
                    "provider is configured. Remedies: (1) set TORLAVO_AI_KEY (or configure a provider) to run " +
                    "the live model, or (2) add a \"cannedReply\" to every turn for a fully-offline recorded run.")
                .ConfigureAwait(false);
            return new SpecialistCliResult(1, report: null);
        }

        // Offline is chosen whenever every turn is canned, even if a key is configured. A live
        // model is used only when some turn lacks a cannedReply.
        bool offline = script.IsFullyCanned;
        HttpClient? offlineHttp = null;
        try
        {
            SpecialistHost host;
            ScriptedChatCompletionHandler? handler = null;
            if (offline)
            {
                handler = new ScriptedChatCompletionHandler();
                offlineHttp = new HttpClient(handler);
                var offlineService = new OpenAIChatCompletionService(
                    modelId: "gpt-recorded",
                    apiKey: "sk-recorded-offline",
                    httpClient: offlineHttp);
                host = new SpecialistHost(definition, pluginFactory, settings, offlineService, outputRoot);
            }
            else
            {
                host = new SpecialistHost(definition, pluginFactory, settings, outputRoot);
            }

            SpecialistSession session = host.StartSession();

            // Per-turn tool-call tracker.
            var tracker = new TurnToolCallTracker();
            // The tracker is added after StartSession creates the kernel and before any turn is
            // sent. Function invocations during session start-up are therefore not observed.
            session.Kernel.AutoFunctionInvocationFilters.Add(tracker);

            Dictionary<string, string> qualifiedNames;
            if (offline)
            {
                // The map is built from the live session kernel, so it reflects exactly the
                // plugins that pluginFactory scoped for this specialist.
                qualifiedNames = BuildQualifiedNameMap(session.Kernel);
                // Validation runs before anything is queued, so a bad tool name fails before any
                // turn is sent. The InvalidOperationException propagates to RunAsync, which prints
                // it and exits 1, and no session report is written.
                ValidateCannedToolCalls(script, qualifiedNames, definition.Id);
                EnqueueScriptedCompletions(handler!, script, qualifiedNames);
            }

            (IReadOnlyList<SpecialistSessionTurnReport> turns, bool endedCleanly, bool allPassed) =
                await ExecuteTurnsAsync(session, script, tracker, stdout, stderr, cancellationToken).ConfigureAwait(false);

            var report = new SpecialistSessionReport(
                definition.Id,
                session.SessionId,
                offline ? OfflineMode : LiveMode,
                turns.Count,
                turns,
                session.Ledger?.SpentTokens ?? 0,
                session.Ledger?.RemainingTokens ?? definition.BudgetTokens,
                session.Ledger?.BudgetTokens ?? definition.BudgetTokens,
                endedCleanly);

            // The report is written even when turns failed, so a partial session still leaves a
            // report on disk.
            await WriteReportAsync(outputRoot, report, stderr).ConfigureAwait(false);

            // Exit 0 requires every turn to have completed and every assertion to have passed. A
            // report write failure does not affect the exit code.
            int exitCode = allPassed && endedCleanly ? 0 : 1;
            return new SpecialistCliResult(exitCode, report);
        }
        finally
        {
            // The scripted HttpClient lives only for this run. It is disposed here after the
            // report is written, including when validation throws.
            offlineHttp?.Dispose();
        }
    }

    /// <summary>
    /// Sends <paramref name="script"/>'s user turns in order, asserting each turn's declared
    /// <c>expectedTools</c> against the observed calls. A send failure ends the run: the turn is
    /// reported against whatever tools were observed before the failure and no further turns are sent.
    /// </summary>
    private static async Task<(IReadOnlyList<SpecialistSessionTurnReport> Turns, bool EndedCleanly, bool AllPassed)> ExecuteTurnsAsync(
        SpecialistSession session,
        RecordedSessionScript script,
        TurnToolCallTracker tracker,
        TextWriter stdout,
        TextWriter stderr,
        CancellationToken cancellationToken)
    {
        var turns = new List<SpecialistSessionTurnReport>(script.Turns.Count);
        bool endedCleanly = true;
        bool allPassed = true;

        for (int i = 0; i < script.Turns.Count; i++)
        {
            RecordedSessionTurn turn = script.Turns[i];
            // BeginTurn must come before SendAsync so that tool calls made during this turn are
            // captured.
            tracker.BeginTurn();
            string reply;
            try
            {
                reply = await session.SendAsync(turn.User, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // EndTurn is still called on failure so that the tools observed before the
                // exception are reported, and the tracker is left idle.
                IReadOnlyList<string> partialTools = tracker.EndTurn();
                // Only the first line of the exception message is printed, to keep stderr to one
                // line per turn.
                await stderr.WriteLineAsync($"Turn {i + 1} did not complete: {ex.Message.Split('\n')[0]}").ConfigureAwait(false);
                // A failed turn lists every expected tool as missing and is marked not passed with
                // an empty reply. The loop then stops, so later turns get no report entry.
                turns.Add(new SpecialistSessionTurnReport(i, turn.User, partialTools, turn.ExpectedTools, turn.ExpectedTools, false, string.Empty));
                endedCleanly = false;
                allPassed = false;
                break;
            }

            IReadOnlyList<string> calledTools = tracker.EndTurn();
            // Matching is ordinal and case-sensitive. A tool named twice in expectedTools is
            // reported twice if it is missing, and a tool called several times still counts once.
            List<string> missing = turn.ExpectedTools
                .Where(t => !calledTools.Contains(t, StringComparer.Ordinal))
                .ToList();
            bool passed = missing.Count == 0;
            if (!passed)
            {
                allPassed = false;
                // The list of tools called is shown once per missing tool so each stderr line
                // stands alone.
                string called = calledTools.Count == 0 ? "none" : string.Join(", ", calledTools);
                foreach (string expected in missing)
                {
                    await stderr.WriteLineAsync($"Turn {i + 1}: expected tool '{expected}' was not called (tools called: {called}).").ConfigureAwait(false);
                }
            }

            await stdout.WriteLineAsync($"[turn {i + 1}] {turn.User}").ConfigureAwait(false);
            await stdout.WriteLineAsync($"  -> {reply}").ConfigureAwait(false);

            turns.Add(new SpecialistSessionTurnReport(i, turn.User, calledTools, turn.ExpectedTools, missing, passed, reply));
        }

        return (turns, endedCleanly, allPassed);
    }

    /// <summary>
    /// Interactive mode: loops over stdin lines as user turns, prints each reply, and exits cleanly
    /// on a blank line or cancellation. Requires an API key.
    /// </summary>
    private static async Task<int> RunInteractiveAsync(
        SpecialistDefinition definition,
        Func<IReadOnlyList<object>> pluginFactory,
        string? resolvedApiKey,
        AiProviderSettings settings,
        string outputRoot,
        TextWriter stdout,
        TextWriter stderr,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(resolvedApiKey))
        {
            await stderr.WriteLineAsync(
                "Error: interactive specialist sessions require an AI provider (set TORLAVO_AI_KEY), or pass " +
                "--script <file> with per-turn \"cannedReply\" entries for a fully-offline recorded run.").ConfigureAwait(false);
            return 1;
        }

        SpecialistSession session;
        try
        {
            // Session start-up failures surface as InvalidOperationException and end with exit 1
            // before the prompt is shown.
            var host = new SpecialistHost(definition, pluginFactory, settings, outputRoot);
            session = host.StartSession();
        }
        catch (InvalidOperationException ex)
        {
            await stderr.WriteLineAsync($"Error: {ex.Message}").ConfigureAwait(false);
            return 1;
        }

        await stdout.WriteLineAsync($"Specialist '{definition.Id}' ready (session {session.SessionId}). Blank line or Ctrl+C to exit.").ConfigureAwait(false);

        // Cancellation is checked only before each prompt. ReadLine takes no token.
        while (!cancellationToken.IsCancellationRequested)
        {
            await stdout.WriteAsync("> ").ConfigureAwait(false);
            string? line = Console.ReadLine();
            // Null at end of input and a blank line both end the session normally with exit 0.
            if (string.IsNullOrWhiteSpace(line))
            {
                break;
            }

            try
            {
                string reply = await session.SendAsync(line, cancellationToken).ConfigureAwait(false);
                await stdout.WriteLineAsync(reply).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                await stderr.WriteLineAsync($"Turn failed: {ex.Message.Split('\n')[0]}").ConfigureAwait(false);
            }
        }

        // Interactive mode always returns 0 once the session has started, and it writes no session
        // report.
        return 0;
    }

    /// <summary>
    /// Builds the function-name → qualified function-name (<c>{PluginName}-{Function}</c>) map for
    /// the specialist's scoped kernel; the canned handler answers with the qualified names.
    /// </summary>
    private static Dictionary<string, string> BuildQualifiedNameMap(Kernel kernel)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        var pairs = from plugin in kernel.Plugins
                    from function in plugin
                    select new { plugin, function };
        foreach (var pair in pairs)
        {
            // The map is keyed by bare function name. If two plugins expose the same function
            // name, TryAdd keeps the first plugin enumerated and later duplicates are ignored.
            map.TryAdd(pair.function.Name, $"{pair.plugin.Name}-{pair.function.Name}");
        }

        return map;
    }

    /// <summary>
    /// Rejects a canned script whose <c>cannedToolCalls</c> name a tool the scoped kernel does not
    /// register.
    /// </summary>
    private static void ValidateCannedToolCalls(
        RecordedSessionScript script,
        IReadOnlyDictionary<string, string> qualifiedNames,
        string specialistId)
    {
        var unresolved = new List<string>();
        for (int i = 0; i < script.Turns.Count; i++)
        {
            // Turn numbers in the message are 1-based to match the stderr output of
            // ExecuteTurnsAsync.
            unresolved.AddRange(script.Turns[i].CannedToolCalls
                .Where(call => !qualifiedNames.ContainsKey(call.Tool))
                .Select(call => $"turn {i + 1}: '{call.Tool}'"));
        }

        if (unresolved.Count > 0)
        {
            string available = qualifiedNames.Count == 0
                ? "(none — this specialist scopes no tools)"
                : string.Join(", ", qualifiedNames.Keys.Order(StringComparer.Ordinal));
            // The message lists every unresolved call with its 1-based turn number, plus the
            // sorted available names, so one run reports all problems at once.
            throw new InvalidOperationException(
                $"Recorded script has cannedToolCalls tools that do not resolve against specialist " +
                $"'{specialistId}''s scoped kernel functions ({string.Join(", ", unresolved)}). " +
                $"Available tools: {available}.");
        }
    }

    /// <summary>
    /// Queues, per turn, the scripted tool-call round (when the turn carries <c>cannedToolCalls</c>)
    /// followed by the turn's final reply — the handler answers strictly in request order.
    /// </summary>
    private static void EnqueueScriptedCompletions(
        ScriptedChatCompletionHandler handler,
        RecordedSessionScript script,
        IReadOnlyDictionary<string, string> qualifiedNames)
    {
        for (int i = 0; i < script.Turns.Count; i++)
        {
            RecordedSessionTurn turn = script.Turns[i];
            if (turn.CannedToolCalls.Count > 0)
            {
                // Order matters: the tool-call completion must come before the final completion
                // for the same turn. The kernel answers the `tool_calls` completion by invoking
                // the functions and sending another request, and that request takes the next
                // queued body. A turn without cannedToolCalls queues only its final completion, so
                // it costs exactly one request.
                handler.Enqueue(BuildToolCallCompletion(turn.CannedToolCalls, qualifiedNames, i));
            }

            // Every turn queues exactly one final body, so turn N's reply lines up with turn N
            // only if each turn consumes exactly as many bodies as were queued for it. The null
            // fallback is there because RecordedSessionTurn types CannedReply as nullable. This
            // path only runs when the script is fully canned.
            handler.Enqueue(BuildFinalCompletion(turn.CannedReply ?? string.Empty));
        }
    }

    /// <summary>
    /// A scripted OpenAI chat-completion body carrying the turn's canned tool calls as the model's
    /// decisions (finish reason <c>tool_calls</c>). Each call's name is replaced with the qualified
    /// scoped-kernel identifier; the arguments string is the script's declaration, carried verbatim.
    /// </summary>
    private static string BuildToolCallCompletion(
        IReadOnlyList<RecordedToolCall> toolCalls,
        IReadOnlyDictionary<string, string> qualifiedNames,
        int turnIndex)
    {
        var calls = new object[toolCalls.Count];
        for (int i = 0; i < toolCalls.Count; i++)
        {
            RecordedToolCall call = toolCalls[i];
            // Names not present in the map pass through unchanged. After ValidateCannedToolCalls
            // has run, every canned name is in the map.
            string qualified = qualifiedNames.TryGetValue(call.Tool, out string? mapped) ? mapped : call.Tool;
            // Call ids combine the turn index and the call's position, e.g. `call_2_0` for the
            // first call of the third turn. This keeps them distinct within a completion, so each
            // function result can be tied back to its call.
            calls[i] = new
            {
                id = $"call_{turnIndex}_{i}",
                type = "function",
                function = new { name = qualified, arguments = call.ArgumentsJson },
            };
        }

        // The reported usage is fixed per round: a tool round counts 96 + 24 = 120 tokens and a
        // final round 64 + 16 = 80. A turn with canned tool calls therefore reports 200 tokens,
        // and one without reports 80.
        var body = new
        {
            id = $"chatcmpl-tools-{turnIndex}",
            @object = "chat.completion",
            created = 1700000000,
            model = "gpt-recorded",
            choices = new[]
            {
                new
                {
                    index = 0,
                    finish_reason = "tool_calls",
                    message = new { role = "assistant", content = (string?)null, tool_calls = calls },
                },
            },
            usage = new
            {
                prompt_tokens = ToolRoundInputTokens,
                completion_tokens = ToolRoundOutputTokens,
                total_tokens = ToolRoundInputTokens + ToolRoundOutputTokens,
            },
        };
        return JsonSerializer.Serialize(body, s_compactJson);
    }

    /// <summary>
    /// A scripted OpenAI chat-completion body carrying the turn's canned final text (finish reason <c>stop</c>).
    /// </summary>
    private static string BuildFinalCompletion(string text)
    {
        var body = new
        {
            id = "chatcmpl-final",
            @object = "chat.completion",
            created = 1700000000,
            model = "gpt-recorded",
            choices = new[]
            {
                new
                {
                    index = 0,
                    finish_reason = "stop",
                    message = new { role = "assistant", content = text },
                },
            },
            usage = new
            {
                prompt_tokens = FinalRoundInputTokens,
                completion_tokens = FinalRoundOutputTokens,
                total_tokens = FinalRoundInputTokens + FinalRoundOutputTokens,
            },
        };
        return JsonSerializer.Serialize(body, s_compactJson);
    }

    /// <summary>
    /// Writes <c>session-report.json</c> under
    /// <c>&lt;outputRoot&gt;/.torlavo/specialist-sessions/&lt;sessionId&gt;/</c>. A write failure is
    /// reported to <paramref name="stderr"/> but never aborts the run.
    /// </summary>
    private static async Task WriteReportAsync(string outputRoot, SpecialistSessionReport report, TextWriter stderr)
    {
        string dir = Path.Combine(outputRoot, ".torlavo", "specialist-sessions", report.SessionId);
        string path = Path.Combine(dir, "session-report.json");
        try
        {
            Directory.CreateDirectory(dir);
            // Directory creation and the write share one catch, so any failure becomes a warning
            // and the run continues.
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(report, s_reportJson)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await stderr.WriteLineAsync($"Warning: could not write session report to {path}: {ex.Message}").ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the value for <paramref name="option"/> at <paramref name="i"/> (advancing the
    /// cursor), or reports a missing value.
    /// </summary>
    private static bool TryReadValue(string[] args, ref int i, string option, TextWriter stderr, out string? value)
    {
        // An option given as the last argument has no value to read.
        if (i + 1 >= args.Length)
        {
            stderr.WriteLine($"Error: {option} requires a value.");
            value = null;
            return false;
        }

        // The pre-increment moves the cursor onto the value so the main loop skips it. A value
        // that starts with '-' is accepted as a value, not as an option.
        value = args[++i];
        return true;
    }

    /// <summary>
    /// Usage text printed by <c>-h/--help</c>.
    /// </summary>
    private static string UsageText => """
        Usage: torlavo-cli sch specialist <id> [options]

        Runs an AI specialist session headless. With --script, replays a recorded session
        (ordered user turns with optional expected-tool assertions); when the script is fully
        canned (every turn has a "cannedReply") and no AI key is configured, the run is FULLY
        OFFLINE — no live model. Without --script, runs a minimal interactive stdin loop
        (requires an AI provider).

        The transcript (llm-calls.jsonl) and session-report.json are written under
        <outputRoot>/.torlavo/specialist-sessions/<sessionId>/.

        Options:
          --project <dir>         Project directory (default output root when -o is omitted)
          --assemble-into <dir>   Make the synthesis tool LIVE against this generated project: insert_rail_block
                                  persists an InsertRailBlock delta, recompiles design.kicad_sch, and runs ERC.
                                  Absent, the synthesis tool reports "no project open" (degrade gracefully).
          --script <file>         Recorded-session script (JSON, version "v1") to replay
          -o, --output <dir>      Output root for the session directory (default: --project or cwd)

        Recorded script format (version "v1"):
          {
            "version": "v1",
            "turns": [
              {
                "user": "analyze the 3V3 rail",
                "expectedTools": ["calc_power_budget"],
                "cannedToolCalls": [ { "tool": "calc_power_budget", "arguments": {} } ],
                "cannedReply": "the rail draws ~200 mA; an LDO fits"
              }
            ]
          }

        Exit codes: 0 = session ran and every expected-tool assertion passed; 1 = usage error,
        a failed assertion, or a turn that did not complete.
        """;
}

/// <summary>
/// Per-turn record of which tools the kernel actually invoked. One instance lives for the whole
/// session and is added to the specialist's kernel once, before the user-turn loop. Each
/// <see cref="IAutoFunctionInvocationFilter.OnAutoFunctionInvocationAsync"/> call records one
/// invocation under the function's name.
/// </summary>
internal sealed class TurnToolCallTracker : IAutoFunctionInvocationFilter
{
    private List<string>? _current;

    /// <summary>
    /// Start recording one user turn. Must be paired with <see cref="EndTurn"/>.
    /// </summary>
    public void BeginTurn() => _current = [];

    /// <summary>
    /// Stop recording the current turn and return what was observed. Returns an empty list when
    /// nothing is being recorded.
    /// </summary>
    public IReadOnlyList<string> EndTurn()
    {
        // Returning the list and nulling the field hands ownership to the caller. A later
        // BeginTurn allocates a fresh list, so an earlier turn's result is never mutated.
        List<string> observed = _current ?? [];
        _current = null;
        return observed;
    }

    /// <inheritdoc />
    public async Task OnAutoFunctionInvocationAsync(AutoFunctionInvocationContext context, Func<AutoFunctionInvocationContext, Task> next)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(next);

        // _current is null outside a BeginTurn/EndTurn pair, so any invocation between turns is
        // silently dropped rather than attributed to a turn. Names are recorded as the bare
        // function name, which is the form expectedTools is compared against.
        _current?.Add(context.Function.Name);
        await next(context).ConfigureAwait(false);
    }
}
