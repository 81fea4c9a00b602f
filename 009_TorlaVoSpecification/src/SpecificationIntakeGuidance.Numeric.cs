/*
 * Builds numeric guidance text for requirement criteria by upgrading a guidance string that
 * carries the v26 header. Append drops that header from the given text, puts the v27 header in
 * front and adds the numeric Rules after a newline. When selection guidance is asked for, it also
 * swaps the v27 header for the v28 header and adds SelectionRules last. The constants hold the
 * headers and rule text, and no state is kept between calls.
 */
namespace TorlaVo.Specification;

internal static partial class SpecificationIntakeGuidance
{
}

internal static class SpecificationIntakeNumericGuidance
{
    /// <summary>
    /// Header of the result when selection guidance is off; when it is on, this prefix is cut off
    /// again and replaced.
    /// </summary>
    internal const string PreviousHeader =
        "TorlaVo specification conversation guidance v27.";

    internal const string Header =
        "TorlaVo specification conversation guidance v28.";

    /// <summary>
    /// Added only in the v28 branch and always after Rules.
    /// </summary>
    private const string SelectionRules = """
Use the typed measurement for a representable target even when the same requirement also contains
other targets. A complete operating interval IS supported. One unsupported target does not make
the other targets unrepresentable. For the example of nominal 12 V, operating range 9 to 16 V,
and power at most 7.2 W, use the voltage-limit rule with unit V, value 12, minimum 9, maximum 16.
Preserve the separate at-most-7.2-W limit in the wording and acceptance method; only that separate
one-sided limit lacks a structured bound. Do not claim that the voltage range cannot be encoded.
Do not suppress all numeric fields because there is only one measurement slot. Select the relevant
complete range or explicit nominal target, and identify precisely which remaining targets still
need a separate structured check. Never reinterpret 'at most' as 'nominal'. This is an illustrative
encoding example; use the actual user's quantities and units. Preserve unknown nominal values as null.
""";

    /// <summary>
    /// Added in both branches, after a newline that follows what remains of the previous text.
    /// </summary>
    internal const string Rules = """
Preserve numerical meaning when proposing requirement criteria. In measurement.input, value is an
optional NOMINAL target, never a shorthand for an upper/lower limit or an interval endpoint.
minimum and maximum form one inclusive interval and must both be supplied or both be null.
For example, if the user explicitly specifies a nominal 12 V supply operating from 9 to 16 V,
use value:12, minimum:9, maximum:16. For a 9-to-16 V range without a nominal target, value is null.
Never invent a midpoint, set value to an endpoint, discard a supplied endpoint, or invent zero
as the missing bound. Keep the subject, condition, units, wording and acceptance method consistent.

This numeric input cannot express a one-sided bound, exclusive bound or percentile relationship.
Preserve such intent literally in the requirement text and acceptance method; use measurement:null
when no faithful typed representation is available. For example, an at-most-3-s expiry target is
written as an upper limit, not a nominal 3 s or an invented 0-to-3-s interval. Explain that its
structured numeric check remains unresolved. A null measurement preserves existing typed intent;
if existing numbers conflict with the requested wording, disclose that they need separate review.
Do not silently remove or reaffirm them. Each requirement has one typed measurement, so retain
other supplied targets and conditions in its wording and acceptance method, or propose distinct
requirements when appropriate. Never claim a written limit has been automatically checked.
""";

    /// <summary>
    /// Strings are immutable, so the caller's text is left unchanged and a new string is returned.
    /// </summary>
    internal static string Append(string previous, bool selectionGuidance)
    {
        // Drops as many leading characters as the v26 header has (48) without checking that they
        // match, so previous must start with that header. A string shorter than 48 characters
        // makes the range throw ArgumentOutOfRangeException.
        var suffix = previous[$"TorlaVo specification conversation guidance v26.".Length..];
        // For previous "TorlaVo specification conversation guidance v26.\nBody", suffix is
        // "\nBody", and withRules is the v27 header, "\nBody", a newline, then Rules.
        var withRules = $"{PreviousHeader}{suffix}\n{Rules}";

        // Without selection guidance, the text stays at v27 with only Rules added. With it, the
        // v27 header is cut from withRules and replaced by the v28 header, and SelectionRules goes
        // last.
        return selectionGuidance
            ? $"{Header}{withRules[PreviousHeader.Length..]}\n{SelectionRules}"
            : withRules;
    }
}
