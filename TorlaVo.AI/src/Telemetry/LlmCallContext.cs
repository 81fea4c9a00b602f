namespace TorlaVo.AI.Telemetry;

/// <summary>
/// The ambient labels of the model calls made in the current async flow: the loop round, the run
/// stage (<c>specialist</c>, <c>planner-synthesize</c>, <c>json-repair</c>...) and the specialist.
/// A transcript recorder stamps each call with them. <see cref="Begin"/> overrides the labels it
/// is given until the returned scope is disposed; the others are inherited.
/// </summary>
public static class LlmCallContext
{
    private static readonly AsyncLocal<Labels?> s_current = new();

    /// <summary>The labels of one call.</summary>
    public sealed record Labels(int Round, string Stage, string? SpecialistId);

    public static Labels Current => s_current.Value ?? new Labels(0, "call", null);

    public static IDisposable Begin(string? stage = null, int? round = null, string? specialistId = null)
    {
        Labels? previous = s_current.Value;
        Labels now = Current;
        s_current.Value = new Labels(round ?? now.Round, stage ?? now.Stage, specialistId ?? now.SpecialistId);
        return new Scope(previous);
    }

    private sealed class Scope(Labels? previous) : IDisposable
    {
        public void Dispose() => s_current.Value = previous;
    }
}
