using System.Text;

namespace TorlaVo.AI.Corpus;

/// <summary>
/// Shared sanitizer for every dynamic field a reference-block corpus tool
/// interpolates into a model-visible string. Corpus text is folded to a
/// bounded, control-character-free, single-line form before it reaches the
/// model.
/// </summary>
internal static class RefBlockTextSanitizer
{
    internal const int MaxFieldLength = 200;

    /// <summary>
    /// Folds every control and whitespace character to a single space, trims the
    /// result, and truncates to <paramref name="maxLength"/> characters with an
    /// ellipsis sentinel.
    /// </summary>
    internal static string Sanitize(string? value, int maxLength = MaxFieldLength)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var folded = new StringBuilder(value.Length);
        bool previousWasWhitespace = false;
        foreach (char c in value)
        {
            // Control characters fold the same as whitespace, so newlines and tabs cannot split a
            // field across lines in the model-visible output.
            if (char.IsControl(c) || char.IsWhiteSpace(c))
            {
                // Runs collapse to one space, e.g. "a\r\n\tb" becomes "a b".
                if (!previousWasWhitespace)
                {
                    folded.Append(' ');
                    previousWasWhitespace = true;
                }

                continue;
            }

            folded.Append(c);
            previousWasWhitespace = false;
        }

        // Trimming happens before truncation, so leading or trailing runs don't use up the length
        // budget; the result can be maxLength plus one for the ellipsis.
        string trimmed = folded.ToString().Trim();
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength] + "…";
    }
}
