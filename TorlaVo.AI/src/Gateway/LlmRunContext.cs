using System;
using System.Threading;

namespace TorlaVo.AI.Gateway
{
    /// <summary>
    /// Ambient run tag for gateway telemetry: the gateway log groups every request of one
    /// operation by this tag. Set it around a unit of work. Unset in a process means
    /// "this one desktop session" — every call in a session shares one tag
    /// (<c>desktop-&lt;guid&gt;</c>).
    /// </summary>
    /// <remarks>
    /// <para>
    /// Backed by <see cref="AsyncLocal{T}"/>, so the tag is ambient for a logical flow —
    /// everything the caller <c>await</c>s or synchronously calls — but never leaks across
    /// concurrent flows on the same thread. A value set inside an awaited async method does
    /// not flow back out to its caller.
    /// </para>
    /// </remarks>
    public static class LlmRunContext
    {
        /// <summary>
        /// AsyncLocal gives each logical flow its own copy, so parallel operations keep separate
        /// tags.
        /// </summary>
        private static readonly AsyncLocal<string?> s_current = new();

        /// <summary>The tag set for the current logical flow, or null when none is set.</summary>
        public static string? Current { get => s_current.Value; set => s_current.Value = value; }

        /// <summary>
        /// Falls back to the process tag, so untagged calls in one session still group together.
        /// </summary>
        internal static string EffectiveTag => Current ?? ProcessDefault;
        /// <summary>
        /// Taking the first 24 characters of "desktop-" plus 32 hex digits keeps 16 hex digits of
        /// the guid.
        /// </summary>
        internal static readonly string ProcessDefault = $"desktop-{Guid.NewGuid():N}".Substring(0, 24);
    }
}
