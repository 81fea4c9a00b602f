using System.Threading;

namespace TorlaVo.Core.Routing
{
    /// <summary>
    /// Process-wide probe counters for the inner-layer single-via fallback
    /// engagement. Emits no logs; consumers read the static counters after
    /// an engine run to learn whether the fallback path executed (regardless
    /// of outcomes). Intended for telemetry harnesses and regression tests
    /// that must detect "never engaged" versus "engaged but produced 0".
    ///
    /// The four counters cover the full lifecycle of a queue item that has
    /// already exited PhaseB:
    ///   StageEntered    — the fallback branch was entered (the queue item
    ///                     still fails after merge/bend, and allowVia is set)
    ///   GuardPassed     — all layer/blockage/distance guards permit the
    ///                     fallback through to route attempts
    ///   ViaRouteAttempts — RouteWithDynamicShield was invoked at least once
    ///   Successes       — a legal route was committed and IssuedVias was incremented
    ///
    /// All counters are monotonic across the process until `Reset()` is
    /// called. Thread-safety is via Interlocked. Callers that measure
    /// deltas should record the baseline immediately before RunInternal and
    /// read after it returns.
    /// </summary>
    public static class InnerLayerFallbackProbe
    {
        /// <summary>
        /// Fields are long so counts never wrap in practice, and all start at zero when the process
        /// loads.
        /// </summary>
        private static long s_stageEntered;
        private static long s_guardPassed;
        private static long s_viaRouteAttempts;
        private static long s_successes;

        /// <summary>
        /// Interlocked.Read keeps a 64-bit read whole even on 32-bit platforms. Each property is
        /// read on its own, so reading several during a run gives no consistent snapshot;
        /// StageEntered may already be ahead of GuardPassed.
        /// </summary>
        public static long StageEntered => Interlocked.Read(ref s_stageEntered);
        public static long GuardPassed => Interlocked.Read(ref s_guardPassed);
        public static long ViaRouteAttempts => Interlocked.Read(ref s_viaRouteAttempts);
        public static long Successes => Interlocked.Read(ref s_successes);

        /// <summary>
        /// Recording is internal, so only this assembly's routing code can move the counters;
        /// outside tools can only read and reset them.
        /// </summary>
        internal static void RecordStageEntered() => Interlocked.Increment(ref s_stageEntered);
        internal static void RecordGuardPassed() => Interlocked.Increment(ref s_guardPassed);
        internal static void RecordViaRouteAttempt() => Interlocked.Increment(ref s_viaRouteAttempts);
        internal static void RecordSuccess() => Interlocked.Increment(ref s_successes);

        // --- Diagnostic counters for the main-loop inner-layer start path ---
        // s_directAttempts: incremented each time the pure-DynamicShield
        // attempt runs in the `else` branch of Route's start decision (no
        // rect-cost centerline, no corridor, layer >= 2, 3D empty but
        // allowInnerLayerStart == true).
        // s_directSuccesses: incremented when that attempt produces a legal
        // trace that survives trial validation (non-rolled-back).
        // s_layer3dAttempts: incremented when the 3D A* branch is entered at
        // layer >= 2 via the corridor path (same code path as the
        // director's 3D A* trace, just invoked on the same row as the
        // fallback).
        // s_layer3dSuccesses: incremented when that 3D A* returns a trace.
        // s_layer3dRolledBack: incremented when the 3D A* trace is rejected
        // by the trial validator (DRC violation), incremented so telemetry
        // can emit an explicit rolled-back count.
        private static long s_directAttempts;
        private static long s_directSuccesses;
        private static long s_layer3dAttempts;
        private static long s_layer3dSuccesses;
        private static long s_layer3dRolledBack;

        /// <summary>
        /// For a per-run figure, subtract a baseline: if DirectAttempts reads 4 before a run and 9
        /// after, that run made 5 direct attempts.
        /// </summary>
        public static long DirectAttempts => Interlocked.Read(ref s_directAttempts);
        public static long DirectSuccesses => Interlocked.Read(ref s_directSuccesses);
        internal static void RecordDirectAttempt() => Interlocked.Increment(ref s_directAttempts);
        internal static void RecordDirectSuccess() => Interlocked.Increment(ref s_directSuccesses);

        public static long Layer3dAttempts => Interlocked.Read(ref s_layer3dAttempts);
        public static long Layer3dSuccesses => Interlocked.Read(ref s_layer3dSuccesses);
        public static long Layer3dRolledBack => Interlocked.Read(ref s_layer3dRolledBack);
        internal static void RecordLayer3dAttempt() => Interlocked.Increment(ref s_layer3dAttempts);
        internal static void RecordLayer3dSuccess() => Interlocked.Increment(ref s_layer3dSuccesses);
        internal static void RecordLayer3dRolledBack() => Interlocked.Increment(ref s_layer3dRolledBack);

        /// <summary>
        /// Clears both counter groups. Call it only when no routing run is in progress.
        /// </summary>
        public static void Reset()
        {
            // Each counter is zeroed by its own exchange, not in one step, so an increment landing
            // between two exchanges survives in one counter while its partner reads zero.
            Interlocked.Exchange(ref s_stageEntered, 0);
            Interlocked.Exchange(ref s_guardPassed, 0);
            Interlocked.Exchange(ref s_viaRouteAttempts, 0);
            Interlocked.Exchange(ref s_successes, 0);
            Interlocked.Exchange(ref s_directAttempts, 0);
            Interlocked.Exchange(ref s_directSuccesses, 0);
            Interlocked.Exchange(ref s_layer3dAttempts, 0);
            Interlocked.Exchange(ref s_layer3dSuccesses, 0);
            Interlocked.Exchange(ref s_layer3dRolledBack, 0);
        }
    }
}
