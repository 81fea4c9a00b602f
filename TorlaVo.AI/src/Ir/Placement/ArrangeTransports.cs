using TorlaVo.AI.Configuration;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// Process-wide resolution of the <see cref="IArrangeTransport"/> a machine-arrange
/// call dispatches through.
/// <list type="number">
/// <item>A call-scoped transport installed via <see cref="Use"/> (tests,
/// ephemeral/Sandbox flows).</item>
/// <item><see cref="Default"/>, the application-configured fallback, consulted
/// <b>only when no scoped transport is installed</b>.</item>
/// </list>
/// <see cref="Suppress"/> hides both tiers for its flow, so resolution yields
/// <c>null</c> and the local engine runs.
/// <para>
/// The scoped and suppression slots are <see cref="AsyncLocal{T}"/>, not
/// process-global statics: installing or clearing them is confined to the
/// execution flow that did so and never visible to an unrelated concurrent flow.
/// </para>
/// </summary>
public static class ArrangeTransports
{
    // AsyncLocal, not static-mutable: a process-wide slot would be clobbered by
    // any concurrent flow. An AsyncLocal slot copies solely within its own
    // ExecutionContext flow.
    private static readonly AsyncLocal<IArrangeTransport?> s_scoped = new();

    /// <summary>
    /// When set on the current flow, both the scoped transport and the ambient
    /// default are ignored and resolution yields <c>null</c>.
    /// </summary>
    private static readonly AsyncLocal<bool> s_suppressed = new();

    /// <summary>
    /// Process-wide application-configured transport fallback, consulted when no
    /// scoped transport is in force. An application that never assigns it
    /// resolves to <c>null</c>: the in-process local-engine dispatcher.
    /// </summary>
    public static Func<IArrangeTransport?>? Default { get; set; }

    /// <summary>
    /// Resolve the transport for an arrange invocation: <c>null</c> while
    /// suppressed; otherwise a scoped transport installed via <see cref="Use"/>
    /// wins; otherwise the application-configured <see cref="Default"/>, read
    /// fresh on every resolution, or <c>null</c> when none is wired.
    /// </summary>
    public static IArrangeTransport? Resolve() =>
        s_suppressed.Value ? null : (s_scoped.Value ?? Default?.Invoke());

    /// <summary>
    /// Generation-only view of <see cref="Resolve"/>. It never consults
    /// <see cref="Default"/>: only a scoped transport is returned, and while
    /// suppressed generation receives null and must fall back fully locally.
    /// </summary>
    public static IArrangeTransport? ResolveForGeneration() =>
        s_suppressed.Value ? null : s_scoped.Value;

    /// <summary>
    /// Suppress both the scoped transport and the ambient default for the
    /// scope's flow. Nested suppression restores the enclosing flow's prior
    /// state on disposal.
    /// </summary>
    public static IDisposable Suppress()
    {
        // The prior value is captured so that disposal restores it instead of clearing it. An
        // inner scope then leaves an outer suppression in force.
        bool previous = s_suppressed.Value;
        s_suppressed.Value = true;
        return new SuppressScope(previous);
    }

    /// <summary>
    /// Install <paramref name="transport"/> for the duration of the returned
    /// scope on this execution flow. Nested scopes restore the previous value
    /// (normally null) on disposal.
    /// </summary>
    public static IDisposable Use(IArrangeTransport transport)
    {
        // A null transport is refused because it would be indistinguishable from "nothing
        // installed" and would let Default leak through.
        ArgumentNullException.ThrowIfNull(transport);
        // The previous value is kept per flow, which makes nested Use calls unwind in LIFO order.
        // Disposing out of order restores whatever the disposed scope had captured.
        IArrangeTransport? previous = s_scoped.Value;
        s_scoped.Value = transport;
        return new Scope(previous);
    }

    // SuppressScope mirrors Scope exactly: restore THIS flow's prior value on
    // disposal, never blanket-clear (a nested suppression inside an outer one).
    private sealed class SuppressScope : IDisposable
    {
        private readonly bool _previous;
        public SuppressScope(bool previous) { _previous = previous; }
        /// <summary>
        /// The write goes to the disposing flow's AsyncLocal copy, so disposing on a different flow
        /// than the one that created the scope does not restore the creator's state.
        /// </summary>
        public void Dispose() { s_suppressed.Value = _previous; }
    }

    private sealed class Scope : IDisposable
    {
        private readonly IArrangeTransport? _previous;
        public Scope(IArrangeTransport? previous) { _previous = previous; }
        // Restore THIS flow's prior value, never a blanket clear.
        public void Dispose() { s_scoped.Value = _previous; }
    }

    /// <summary>
    /// Map the user's resolved AI settings to an arrange transport. Only the
    /// TorlaVo-web provider with a non-empty key yields an HTTP transport (an
    /// empty endpoint uses the default one); any other provider, or
    /// TorlaVo-web with no key, yields null so dispatch runs the local engine.
    /// </summary>
    public static IArrangeTransport? FromSettings(TorlaVo.AI.Configuration.AiProviderSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // The key is resolved before the provider check, so ResolveApiKey runs for every provider.
        string key = settings.ResolveApiKey();
        // Any provider other than TorlaVo-web, or a null or empty key, yields null and so selects
        // the local engine. A whitespace-only key is not rejected here.
        if (settings.Provider != AiProviderType.TorlaVoWeb || string.IsNullOrEmpty(key))
        {
            return null;
        }

        // A null or empty endpoint falls back to the built-in URL. Any other string is passed
        // through unvalidated.
        return new HttpArrangeTransport(
            string.IsNullOrEmpty(settings.Endpoint)
                ? "https://api.layout-service.example/v1"
                : settings.Endpoint,
            key,
            routeHealth: null);
    }

}
