namespace TorlaVo.KiCad;

internal static partial class CompanionActivityHistory
{
    private sealed partial class ActivityGroup
    {
        /// <summary>True once the group has a final state, set by its turn event, a failure receipt or Finish.</summary>
        public bool IsTerminal => IsFinal(_state);
    }
}
