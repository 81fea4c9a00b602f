/*
 * Builds a combined guidance text by upgrading an earlier guidance string. Append stamps the
 * earlier text with the v25 header, rewrites one sentence about source-energy proposals, and adds
 * the rail and analog-chain rules. When revision guidance is requested, a second pass puts on the
 * v26 header, rewords the undecided-topology sentence, and appends the revision rules. The second
 * pass must run after the first, because it cuts off the header the first pass wrote.
 */
using System;

namespace TorlaVo.Specification;

internal static class SpecificationIntakeEngineeringGuidance
{
    /// <summary>
    /// Header that the first pass writes over the start of previous; that many leading characters
    /// of previous are dropped by length, whatever they contain.
    /// </summary>
    internal const string PreviousHeader =
        "TorlaVo specification conversation guidance v25.";
    /// <summary>
    /// Header on the result only when revision guidance is requested; otherwise the result keeps
    /// PreviousHeader.
    /// </summary>
    internal const string Header =
        "TorlaVo specification conversation guidance v26.";
    /// <summary>
    /// Added last and only on the revision path, after a newline, so it follows the reworded Rules.
    /// </summary>
    internal const string RevisionRules =
        """
        Engineering revisions are complete replacements, not sparse patches. Null explicitly clears a saved
        numeric value; it never means preserve. Copy every unchanged value from the exact saved designViews
        rail or analog chain, including source minimum and maximum, stage transfer/noise and ADC fields.
        Only clear a known input when the user explicitly asks to withdraw it, and explain that change.
        Compare the entire proposed payload with the saved object before responding. Your explanation must
        match the actual changed fields; a claim to preserve a value cannot accompany null in its place.
        """;

    /// <summary>
    /// Added on every call after a newline. The sentence ending "topology, unknown ratings, timings
    /// and noise null." sits on one line of this raw string, so the revision pass's exact-text
    /// Replace can find it.
    /// </summary>
    private const string Rules =
        """
        Propose an editable power/startup allocation with add-power-rail or revise-power-rail, or a linear
        sensor-to-ADC allocation with add-analog-chain or revise-analog-chain. Each engineering payload contains
        only its rail or analog object; the other is null. Text matches that object's title. A new targetId is
        null; a revision retains the exact saved target and object ID. Keep unrelated budgets and component
        intent unchanged. These are exploratory allocations, not component selection or permission to draw CAD.
        Agree principal topology and source choices before treating them as product decisions. Keep undecided
        topology, unknown ratings, timings and noise null. Use explicit user assumptions or supplied source
        evidence; do not invent a typical rating, battery arrangement, threshold, stock or qualification.
        An incomplete qualitative budget can be proposed now with unknown numeric fields and stated questions.
        Link it to exact existing specification object IDs; do not bind it to an object proposed in this reply.

        A rail is one independent DC allocation. It cannot combine batteries, connect cascaded supplies or
        establish source switching. For the smoke alarm preserve the unresolved 9 V and three-AA interpretation.
        For the EVSE discuss auxiliary DC rails separately from the 32 A three-phase charging path.
        Rail units are V, mA, microfarads and milliseconds. Startup current excludes capacitor charging;
        charging current = capacitanceUf * outputVoltageV / riseTimeMs for a full 0-to-output ramp.
        Switching efficiency includes all converter losses at the chosen operating point. Linear ground
        current is added to the load; a numeric headroom check is not dropout or thermal qualification.
        Active, sleep and startup values are concurrent load envelopes in each mode, not a battery-life claim.

        Analog source ranges/noise use mV for Voltage (mV) or microamps for Current (µA). Voltage gain uses V/V;
        transimpedance uses kilohms so microamps produce mV. Offset, output range and added output noise use mV.
        Noise values are integrated RMS over the same stated bandwidth and are assumed uncorrelated. Do not
        confuse them with spectral density, peak-to-peak noise or measured performance. Signed gains invert
        ranges. ADC resolution and sampling constraints are allocation checks, not ENOB or anti-alias proof.
        Retain surviving analog stage IDs and explicitly list every removedStageId in removedStageIds; use []
        for a new chain or rail. Stage order is the signal path. Do not silently omit an existing amplifier.
        The user can explore modes, change ramp time/gain, inspect headroom and revise every input before review.
        Explain missing inputs and exceeded allocations plainly. Acceptance stores intended budgets with their
        assumptions; it creates no approval and does not establish physical protection, sensor accuracy or safety.
        """;

    /// <summary>
    /// Returns the combined guidance; previous must be at least PreviousHeader.Length characters
    /// long, or the range slice throws ArgumentOutOfRangeException.
    /// </summary>
    internal static string Append(string previous, bool revisionGuidance)
    {
        // Keeps everything in previous after the header, replaces every exact Ordinal match of the
        // sentence, and leaves the text as is if the sentence is absent, before the rules are
        // added.
        string result = PreviousHeader + previous[
            PreviousHeader.Length..].Replace(
                "Rails, analog chains and retained scenarios stay unchanged.",
                "A source-energy proposal leaves rails, analog chains and retained scenarios unchanged; use their separate proposal kinds to edit rails or analog chains.",
                StringComparison.Ordinal) + $"\n{Rules}";

        // Without revision guidance the result ends with Rules and starts with the v25 header.
        if (!revisionGuidance)
        {
            return result;
        }

        // Cuts the v25 header just written and prefixes Header in its place. The replacement runs
        // over the whole body, so it rewords the appended Rules and would also change a matching
        // phrase carried over from previous.
        return Header + result[PreviousHeader.Length..].Replace(
            "topology, unknown ratings, timings and noise null.",
            "topology as Undecided; leave unknown numeric ratings, timings and noise null.",
            StringComparison.Ordinal) + $"\n{RevisionRules}";
    }
}
