using System.Text.RegularExpressions;
using TorlaVo.Core.DesignQuality.Motifs.Survey;

namespace TorlaVo.Core.DesignQuality.Motifs.Calibration;

/// <summary>A layout theme the owner names on an example, by its code (the report names T4 "Decoupling cap island").</summary>
public enum OwnerTheme
{
    T1,
    T2,
    T3,
    T4,
    T5,
    T6
}

/// <summary>
/// The owner's label on one example: <c>reject</c>, <c>blemish</c> (accepted, but carrying a theme),
/// <c>accept</c> (a clean accept) or <c>unjudged</c>, with the verdict's note and the themes it carries.
/// </summary>
public sealed record OwnerLabel(string ExampleId, string Status, string Note, IReadOnlyList<OwnerTheme> Themes);

/// <summary>The calibration corpus's view of the owner's verdicts: one label per library example.</summary>
public static partial class CorpusCalibration
{
    /// <summary>
    /// One label per example, in library order. A verdict counts only when it judges the example's
    /// current drawing (same fingerprint) and is accept or reject; anything else is unjudged.
    /// </summary>
    public static IReadOnlyList<OwnerLabel> Labels(ExamplesDocument examples, VerdictsDocument verdicts,
        IReadOnlyDictionary<string, IReadOnlyList<OwnerTheme>> themeOverrides)
    {
        var labels = new List<OwnerLabel>(examples.Examples.Count);
        foreach (ExampleRecord example in examples.Examples)
        {
            StoredVerdict? stored = verdicts.Verdicts.TryGetValue(example.Id, out StoredVerdict? found)
                && found.Fingerprint == example.Fingerprint
                && found.Verdict is "accept" or "reject" ? found : null;
            string note = stored?.Note ?? string.Empty;
            // Chosen rule: the themes are the codes T1..T6 the note names as words; an override for the example id replaces them.
            IReadOnlyList<OwnerTheme> themes = themeOverrides.TryGetValue(example.Id, out IReadOnlyList<OwnerTheme>? overridden)
                ? overridden
                : ThemeCode().Matches(note).Select(m => Enum.Parse<OwnerTheme>(m.Value)).Distinct().Order().ToList();
            string status = stored?.Verdict switch
            {
                "reject" => "reject",
                "accept" => themes.Count > 0 ? "blemish" : "accept",
                _ => "unjudged"
            };
            labels.Add(new OwnerLabel(example.Id, status, note, themes));
        }
        return labels;
    }

    [GeneratedRegex(@"\bT[1-6]\b")]
    private static partial Regex ThemeCode();
}
