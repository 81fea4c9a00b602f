namespace TorlaVo.AI.Quality.Orchestration
{
    /// <summary>
    /// Suppresses the combined-score guidance in the synthesis prompt within the current
    /// asynchronous flow. AsyncLocal scoping keeps concurrent callers from observing one
    /// another's state.
    /// </summary>
    internal static class PromptRefinementSwitch
    {
        private static readonly AsyncLocal<bool> s_suppressed = new AsyncLocal<bool>();

        internal static bool Suppressed => s_suppressed.Value;

        internal static SuppressionScope SuppressForComparison() => new SuppressionScope(true);

        internal readonly struct SuppressionScope : IDisposable
        {
            private readonly bool _previous;

            internal SuppressionScope(bool suppressed)
            {
                // Keeps the outer value so nested scopes unwind in order. Disposing out of order
                // would restore the wrong state.
                _previous = s_suppressed.Value;
                s_suppressed.Value = suppressed;
            }

            public void Dispose()
            {
                // Writing the AsyncLocal here only affects the current flow. Child flows started
                // inside the scope keep the value they captured.
                s_suppressed.Value = _previous;
            }
        }
    }
}
