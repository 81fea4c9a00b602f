namespace TorlaVo.AI.Ir.Layout.CostShaped;

/// <summary>
/// The wiring mode in force for the planner running on this flow of control: Doctrine unless a
/// caller entered another; leaving restores the mode that was in force before.
/// </summary>
public static class SchematicWiringModeContext
{
    private static readonly AsyncLocal<SchematicWiringMode?> s_mode = new();

    public static SchematicWiringMode Current => s_mode.Value ?? SchematicWiringMode.Doctrine;

    public static IDisposable Enter(SchematicWiringMode mode)
    {
        var previous = s_mode.Value;
        s_mode.Value = mode;
        return new Scope(previous);
    }

    private sealed class Scope(SchematicWiringMode? previous) : IDisposable
    {
        private bool _left;

        public void Dispose()
        {
            if (_left) return;
            _left = true;
            s_mode.Value = previous;
        }
    }
}
