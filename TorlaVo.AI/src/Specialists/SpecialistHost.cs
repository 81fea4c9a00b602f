using Microsoft.Extensions.DependencyInjection;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using TorlaVo.AI.Configuration;
using TorlaVo.AI.Gateway;
using TorlaVo.AI.Orchestration;
using TorlaVo.AI.Plugins;
using TorlaVo.AI.Telemetry;

namespace TorlaVo.AI.Specialists;

/// <summary>
/// Owns the Semantic Kernel lifecycle for a specialist, constructing an isolated kernel scoped to the
/// specialist's tool set and model route.
/// </summary>
public sealed class SpecialistHost
{
    private readonly SpecialistDefinition _definition;
    private readonly Func<IReadOnlyList<object>> _pluginFactory;
    private readonly AiProviderSettings _settings;

    // null in production (gateway picks the provider); set only by the test-loopback rig.
    private readonly IChatCompletionService? _chatServiceOverride;
    private readonly ILlmGateway? _gatewayOverride;

    /// <summary>
    /// Session output root for the append-only LLM transcript; null disables transcript recording.
    /// Passed in by the orchestrator that knows the session directory.
    /// </summary>
    private readonly string? _sessionOutputRoot;

    public SpecialistHost(
        SpecialistDefinition definition,
        Func<IReadOnlyList<object>> pluginFactory,
        AiProviderSettings settings,
        string? sessionOutputRoot = null)
        : this(definition, pluginFactory, settings, (IChatCompletionService?)null, sessionOutputRoot)
    {
    }

    /// <summary>
    /// Constructor that accepts an optional pre-supplied chat-completion service. In production this
    /// is null and the gateway picks providers; the test-loopback rig injects a loopback service.
    /// </summary>
    internal SpecialistHost(SpecialistDefinition definition,
        Func<IReadOnlyList<object>> pluginFactory, AiProviderSettings settings,
        IChatCompletionService? chatServiceOverride, string? sessionOutputRoot = null,
        ILlmGateway? gatewayOverride = null)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(pluginFactory);
        ArgumentNullException.ThrowIfNull(settings);
        _definition = definition;
        _pluginFactory = pluginFactory;
        _settings = settings;
        _chatServiceOverride = chatServiceOverride;
        _sessionOutputRoot = sessionOutputRoot;
        _gatewayOverride = gatewayOverride;
    }

    public SpecialistDefinition Definition => _definition;

    /// <summary>
    /// Starts a specialist session with an isolated kernel scoped to this specialist's tool set and
    /// model route. The session owns its own chat history and token budget.
    /// </summary>
    public SpecialistSession StartSession()
    {
        // Validation runs before any kernel is built, so a bad ToolSet fails with no gateway call
        // and no transcript directory created.
        IReadOnlyList<object> plugins = _pluginFactory() ?? throw new InvalidOperationException("The plugin factory returned null.");
        ValidateToolSet(plugins);
        string route = ResolveEffectiveRoute();
        Kernel kernel = BuildScopedKernel(plugins, route);
        // This must follow BuildScopedKernel, because the auto-invoke list is a snapshot of
        // kernel.Plugins taken at this point. A plugin added to the kernel afterwards would not be
        // offered to the model.
        PromptExecutionSettings settings = BuildExecutionSettings(kernel);
        // The "N" format gives 32 hex digits with no dashes. That string is also used as a
        // directory name under the transcript root.
        string sessionId = Guid.NewGuid().ToString("N");
        TokenLedger budget = new(_definition.BudgetTokens);
        LlmTranscriptRecorder? recorder = CreateRecorder(sessionId);

        return new SpecialistSession(kernel, settings, _definition.ComposeSystemPrompt(), budget,
            recorder, _definition.Id, route, sessionId, ComputeEditCapable(plugins));
    }

    private LlmTranscriptRecorder? CreateRecorder(string sessionId)
    {
        // Transcripts are written under
        // <root>/.torlavo/specialist-sessions/<sessionId>/llm-calls.jsonl, one directory per
        // session.
        if (string.IsNullOrEmpty(_sessionOutputRoot))
        {
            return null;
        }

        string path = Path.Combine(_sessionOutputRoot,
            ".torlavo", "specialist-sessions", sessionId, "llm-calls.jsonl");
        return new LlmTranscriptRecorder(path, sessionId);
    }

    /// <summary>
    /// The effective model route: a per-specialist override beats the Designer/Reviewer split,
    /// which falls back to the specialist's own model route.
    /// </summary>
    private string ResolveEffectiveRoute()
    {
        // A route set in the per-specialist map that is empty or whitespace does not count, and
        // resolution falls through to the kind route.
        if (_settings.SpecialistRoutes != null
            && _settings.SpecialistRoutes.TryGetValue(_definition.Id, out string? route)
            && !string.IsNullOrWhiteSpace(route))
        {
            return route;
        }

        // Designers take PlannerRoute, not a route of their own. Any other kind skips straight to
        // the definition's ModelRoute.
        string? kindRoute = _definition.Kind switch
        {
            SpecialistKind.Reviewer => _settings.ReviewerRoute,
            SpecialistKind.Designer => _settings.PlannerRoute,
            _ => null,
        };

        return !string.IsNullOrWhiteSpace(kindRoute)
            ? kindRoute
            : _definition.ModelRoute;
    }

    /// <summary>
    /// Runs one turn of the specialist's tool loop in <paramref name="session"/> with the universal
    /// safety wrapping (timeout / cancellation / budget / error → success=false). Detailed
    /// behavior lives in <see cref="SpecialistTurnSafety"/>; this is the in-line entry point.
    /// </summary>
    public Task<AiTaskResult> RunTurnWithSafetyAsync(
        ISpecialistSession session,
        AiTaskManager taskManager,
        string userMessage,
        CancellationToken cancellationToken = default)
        => SpecialistTurnSafety.RunTurnWithSafetyAsync(session, taskManager, _definition.Title, userMessage, cancellationToken);

    /// <summary>
    /// True iff at least one supplied plugin implements <see cref="IMutatingTool"/> AND the effective
    /// ToolSet exposes that plugin's functions (a whole-plugin entry or any scoped function). Drives
    /// <see cref="SpecialistSession.EditCapable"/>; a whole-plugin scope is treated as granting every
    /// function and a scoped grant as granting exactly its named functions. An unresolved grant is
    /// already rejected upstream by ValidateToolSet.
    /// </summary>
    private bool ComputeEditCapable(IReadOnlyList<object> plugins)
    {
        (HashSet<string> wholePlugins, Dictionary<string, HashSet<string>> functionScopes) = ParseToolSet(_definition.ToolSet);
        // Only the plugin's name is checked against the ToolSet, not which functions a scoped
        // grant names. So a scope that lists only non-mutating functions of an IMutatingTool
        // plugin still makes the session edit-capable.
        return plugins.Any(p => p is IMutatingTool
            && (wholePlugins.Contains(p.GetType().Name) || functionScopes.ContainsKey(p.GetType().Name)));
    }

    private Kernel BuildScopedKernel(IReadOnlyList<object> plugins, string route)
    {
        // null service override → production gateway path; otherwise the test-loopback override.
        Kernel kernel;
        if (_chatServiceOverride is null)
        {
            // The injected gateway is used only when no chat service override is given. If both
            // are supplied, the chat service wins and the gateway is never consulted.
            kernel = (_gatewayOverride ?? TorlaVoWebGateway.FromSettings(_settings)).CreateKernel(route);
        }
        else
        {
            IKernelBuilder builder = Kernel.CreateBuilder();
            // A kernel built this way has no gateway and ignores the route entirely. The route is
            // still reported on the session.
            builder.Services.AddSingleton(_chatServiceOverride);
            kernel = builder.Build();
        }

        ImportScopedPlugins(kernel, plugins);
        return kernel;
    }

    private void ImportScopedPlugins(Kernel kernel, IReadOnlyList<object> plugins)
    {
        (HashSet<string> wholePlugins, Dictionary<string, HashSet<string>> functionScopes) = ParseToolSet(_definition.ToolSet);

        UserChoicePlugin? suppliedUserChoice = null;

        foreach (object plugin in plugins)
        {
            if (plugin is null)
            {
                continue;
            }

            // The supplied user-choice plugin is held out here and imported for the Designer below.
            if (plugin is UserChoicePlugin supplied)
            {
                // If several UserChoicePlugin instances are supplied, only the first is kept.
                // Non-Designer specialists never import any of them, even when the ToolSet names
                // the plugin.
                suppliedUserChoice ??= supplied;
                continue;
            }

            string pluginName = plugin.GetType().Name;

            // Whole-plugin entry (class-name shorthand): every function, unfiltered.
            if (wholePlugins.Contains(pluginName))
            {
                // The class name doubles as the kernel plugin name, so two supplied plugins
                // sharing a simple class name would clash here.
                kernel.ImportPluginFromObject(plugin, pluginName);
                continue;
            }

            // No entry for this plugin in the ToolSet at all → import nothing.
            if (!functionScopes.TryGetValue(pluginName, out HashSet<string>? wantedNames))
            {
                continue;
            }

            // Scoped entry: rebuild a plugin from exactly the ToolSet-named functions, skipping the
            // empty case so a fully-unresolved scope never lands a zero-function plugin into the kernel.
            List<KernelFunction> scopedFunctions = KernelPluginFactory.CreateFromObject(plugin, pluginName)
                .Where(f => wantedNames.Contains(f.Name))
                .ToList();

            if (scopedFunctions.Count > 0)
            {
                // A plugin is added whenever at least one function matches. Partially matching
                // scopes are not errors at this stage, because ValidateToolSet has already
                // rejected unknown names.
                kernel.Plugins.Add(KernelPluginFactory.CreateFromFunctions(pluginName, functions: scopedFunctions));
            }
        }

        // The Designer always gets the user-choice surface, preferring the supplied instance.
        if (_definition.Kind == SpecialistKind.Designer)
        {
            // The plugin is imported unconditionally for Designers, whether or not the ToolSet
            // lists it.
            kernel.ImportPluginFromObject(suppliedUserChoice ?? new UserChoicePlugin(), nameof(UserChoicePlugin));
        }
    }

    private void ValidateToolSet(IReadOnlyList<object> plugins)
    {
        IReadOnlyList<string> toolSet = _definition.ToolSet;
        // With a null or empty ToolSet there is nothing to check. ParseToolSet then yields no
        // grants, so only the Designer's user-choice plugin ends up in the kernel.
        if (toolSet is null || toolSet.Count == 0)
        {
            return;
        }

        Dictionary<string, object> pluginsByName = new(StringComparer.Ordinal);
        foreach (object plugin in plugins.Where(p => p is not null))
        {
            // TryAdd keeps the first plugin of each type name. A later plugin whose class has the
            // same simple name, even from another namespace, is ignored during validation.
            pluginsByName.TryAdd(plugin.GetType().Name, plugin);
        }

        // UserChoicePlugin is always importable by the host, so a ToolSet entry may be legal even
        // when the caller did not pass that plugin instance.
        pluginsByName.TryAdd(nameof(UserChoicePlugin), new UserChoicePlugin());

        // Cache discovered function names per plugin so scoped-function entries resolve against the
        // actual plugin surface instead of depending on Kernel.Plugins timing.
        Dictionary<string, HashSet<string>> functionNamesByPlugin = new(StringComparer.Ordinal);

        // Each entry is checked in full and every failure is collected, so a single exception
        // lists every bad entry rather than only the first.
        List<string> unresolvedEntries = toolSet
            .Where(entry => !EntryResolves(entry, pluginsByName, functionNamesByPlugin))
            .Select(entry => $"'{entry}'")
            .ToList();

        if (unresolvedEntries.Count > 0)
        {
            throw new InvalidOperationException(
                $"Specialist '{_definition.Id}' has ToolSet entries that do not resolve against the supplied " +
                $"plugins: {string.Join(", ", unresolvedEntries)}.");
        }
    }

    /// <summary>
    /// A name-only entry must match a supplied plugin class; a scoped entry must match a supplied
    /// plugin class whose actual function set contains the named function. Empty plugin/function
    /// names on either side fail validation instead of silently succeeding.
    /// </summary>
    private static bool EntryResolves(
        string entry,
        Dictionary<string, object> pluginsByName,
        Dictionary<string, HashSet<string>> functionNamesByPlugin)
    {
        if (string.IsNullOrWhiteSpace(entry))
        {
            return false;
        }

        // Only the first dot splits the entry. "A.b.c" means plugin "A" with a function named
        // "b.c", the same split that ParseToolSet uses.
        int dotIndex = entry.IndexOf('.');
        if (dotIndex < 0)
        {
            return pluginsByName.ContainsKey(entry);
        }

        string pluginName = entry[..dotIndex];
        string functionName = entry[(dotIndex + 1)..];

        // Entries like ".Fn" or "Plugin." are rejected here. ParseToolSet skips them silently,
        // which is why validation must run before import.
        if (pluginName.Length == 0 || functionName.Length == 0)
        {
            return false;
        }

        if (!pluginsByName.TryGetValue(pluginName, out object? plugin))
        {
            return false;
        }

        if (!functionNamesByPlugin.TryGetValue(pluginName, out HashSet<string>? functionNames))
        {
            // The function surface is built at most once for each plugin name. Entries such as
            // "A.x" and "A.y" share one reflection pass over plugin A.
            functionNames = KernelPluginFactory.CreateFromObject(plugin, pluginName)
                .Select(function => function.Name)
                .ToHashSet(StringComparer.Ordinal);
            functionNamesByPlugin[pluginName] = functionNames;
        }

        return functionNames.Contains(functionName);
    }

    private static OpenAIPromptExecutionSettings BuildExecutionSettings(Kernel kernel)
    {
        IReadOnlyList<KernelFunction> functions = kernel.Plugins.SelectMany(p => p).ToList();

        return new OpenAIPromptExecutionSettings
        {
            FunctionChoiceBehavior = FunctionChoiceBehavior.Auto(functions, autoInvoke: true, options: null),
            MaxTokens = 4096
        };
    }

    /// <summary>
    /// Parses the ToolSet grammar into function-level grants: a bare entry marks a whole plugin
    /// (every function of <c>KernelPluginFactory.CreateFromObject</c>), a dotted
    /// <c>Plugin.Function</c> entry marks exactly that one function. A plugin named both
    /// whole and scoped collapses to whole.
    /// </summary>
    private static (HashSet<string> WholePlugins, Dictionary<string, HashSet<string>> FunctionScopes) ParseToolSet(
        IReadOnlyList<string> toolSet)
    {
        HashSet<string> wholePlugins = new(StringComparer.Ordinal);
        Dictionary<string, HashSet<string>> functionScopes = new(StringComparer.Ordinal);

        if (toolSet == null)
        {
            return (wholePlugins, functionScopes);
        }

        foreach (string entry in toolSet)
        {
            if (string.IsNullOrWhiteSpace(entry))
            {
                continue;
            }

            int dotIndex = entry.IndexOf('.');
            if (dotIndex < 0)
            {
                // A bare entry is not checked against the supplied plugins here. Unknown names
                // simply match nothing during import.
                wholePlugins.Add(entry);
                continue;
            }

            string pluginName = entry[..dotIndex];
            string functionName = entry[(dotIndex + 1)..];

            if (pluginName.Length == 0 || functionName.Length == 0)
            {
                continue;
            }

            if (!functionScopes.TryGetValue(pluginName, out HashSet<string>? names))
            {
                names = new HashSet<string>(StringComparer.Ordinal);
                functionScopes[pluginName] = names;
            }

            names.Add(functionName);
        }

        // Whole-plugin grants subsume any scope for the same plugin.
        foreach (string whole in wholePlugins)
        {
            // This runs after the whole list is read, so order does not matter. ["P.f", "P"] and
            // ["P", "P.f"] both grant all of P.
            functionScopes.Remove(whole);
        }

        return (wholePlugins, functionScopes);
    }
}
