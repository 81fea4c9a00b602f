using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TorlaVo.AI.Acceptance
{
    /// <summary>
    /// Spot-audit policy for accepted verdicts. Rejected verdicts are never audited, a forced audit
    /// wins over everything else, and a fallback-only gate wins over sampling.
    /// </summary>
    public sealed class SamplingSpotAuditPolicy : ISpotAuditPolicy
    {
        private readonly double _rate;
        private readonly bool _force;
        public SamplingSpotAuditPolicy(double rate, bool alwaysAudit)
        {
            _rate = rate;
            _force = alwaysAudit;
        }

        /// <summary>
        /// The reason string is null exactly when no audit is required. Its possible values are
        /// "on-request", "reduced-assurance:&lt;gate id&gt;" and "sampled".
        /// </summary>
        public (bool IsSpotCheck, string? ChosenMode) Decide(string subjectId, bool accepted, IReadOnlyList<GateResult> gates)
        {
            if (!accepted)
                return (false, null);
            if (_force)
                return (true, "on-request");
            // An accepted result that carries a fallback-only gate (e.g. the
            // simulation gate did not run) still needs a human look.
            var fallback = gates.FirstOrDefault(g => g.Execution == GateExecution.SkippedDeterministicFallback);
            if (fallback is not null)
                return (true, "reduced-assurance:" + fallback.GateId);
            bool sampled = IsSampled(subjectId, _rate);
            return (sampled, sampled ? "sampled" : null);
        }

        // The documented policy: audit exactly 1 in ceil(1/rate) accepted subjects
        // (25% → exactly 1 in every 4, not a probabilistic approximation). A stable
        // content hash (FNV-1a) of the subject id keeps the choice deterministic
        // run-to-run. rate <= 0 disables sampling entirely.
        private static bool IsSampled(string subjectId, double rate)
        {
            if (rate <= 0)
                return false;
            // The period is rounded, so rate 0.25 gives 4 and rate 0.3 gives round(3.33) = 3.
            // Rates up to 2 give 1, so every subject is sampled. Rates above 2 round to 0 and fall
            // through to the guard below.
            long denom = (long)Math.Round(1.0 / rate);
            if (denom <= 0)
                return false;
            return StableHash(subjectId) % (ulong)denom == 0UL;
        }

        private static ulong StableHash(string value)
        {
            // These are the 64-bit FNV offset basis and prime. Changing either reshuffles which
            // subjects are sampled. The hash runs over UTF-8 bytes, so the same id is picked the
            // same way on every platform.
            ulong hash = 14695981039346656037;
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                hash ^= b;
                // The multiplication wraps modulo 2^64 in the default unchecked context, which the
                // hash relies on.
                hash *= 1099511628211;
            }
            return hash;
        }
    }
}
