/*
 * Narrows the quote field of an answer-claims JSON schema to an enum of text fragments cut from
 * the answer's message and questions. Choices keeps each whole source of up to 2000 characters. It
 * also cuts each source into clauses at control characters, semicolons, pipes and sentence ends,
 * and into runs between control characters. Pieces longer than 2000 characters are split further,
 * preferring a space or tab as the break. Fragments are trimmed and de-duplicated by ordinal
 * comparison, and any fragment still containing a control character is dropped.
 */
using System.Text.Json.Nodes;

namespace TorlaVo.AI.Specification;

internal static class SpecificationCircuitAnswerQuotes
{
    /// <summary>
    /// With no choices the schema text is returned untouched. Otherwise the quote property of every
    /// anyOf claim variant is replaced by a reference to the shared enum.
    /// </summary>
    internal static string Include(string schemaText, SpecificationCircuitResponse answer)
    {
        var schema = JsonNode.Parse(schemaText)!;
        var choices = new JsonArray([.. Choices(answer).Select(text => (JsonNode?)JsonValue.Create(text))]);
        if (choices.Count == 0)
        {
            return schemaText;
        }
        schema["$defs"]!["answerQuote"] = new JsonObject { ["type"] = "string", ["enum"] = choices };
        foreach (var variant in schema["properties"]!["claims"]!["items"]!["anyOf"]!.AsArray())
        {
            variant!["properties"]!["quote"] = new JsonObject { ["$ref"] = "#/$defs/answerQuote" };
        }
        return schema.ToJsonString();
    }

    internal static IReadOnlyList<string> Choices(SpecificationCircuitResponse answer)
    {
        var choices = new List<string>();
        var known = new HashSet<string>(StringComparer.Ordinal);
        foreach (var source in new[] { answer.Message }.Concat(answer.Questions))
        {
            if (source.Length <= 2000)
            {
                Add(source);
            }
            // Two cursors are used: start ends clauses at any separator, while controlStart only
            // moves at control characters, so it yields longer runs that span sentences.
            var start = 0;
            var controlStart = 0;
            for (var index = 0; index < source.Length; index++)
            {
                var control = char.IsControl(source[index]);
                if (control)
                {
                    AddBounded(source, controlStart, index);
                    controlStart = index + 1;
                }
                if (control || source[index] is ';' or '|' || SentenceEnd(source, index))
                {
                    // Closing punctuation stays with its sentence, while semicolons, pipes and
                    // control characters are left out. For example, "Use 5V. Check it" gives "Use
                    // 5V." and later "Check it".
                    AddBounded(source, start, source[index] is '.' or '!' or '?' ? index + 1 : index);
                    start = index + 1;
                }
            }
            AddBounded(source, start, source.Length);
            AddBounded(source, controlStart, source.Length);
        }
        return choices;

        // Cuts [start, limit) into pieces of at most 2000 characters. A 2500-character run with no
        // spaces becomes 2000 and 500. With spaces, each piece ends just after the last space or
        // tab in its window, and boundary > start keeps pieces non-empty.
        void AddBounded(string text, int start, int limit)
        {
            while (start < limit)
            {
                var stop = Math.Min(start + 2000, limit);
                if (stop < limit)
                {
                    var boundary = text.LastIndexOfAny([' ', '\t'], stop - 1, stop - start);
                    if (boundary > start)
                    {
                        stop = boundary + 1;
                    }
                    // Backing off one character keeps a surrogate pair from being split across
                    // pieces.
                    if (char.IsHighSurrogate(text[stop - 1]))
                    {
                        stop--;
                    }
                }
                Add(text[start..stop]);
                start = stop;
            }
        }

        void Add(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }
            var candidate = text.Trim();
            if (candidate.Any(char.IsControl))
            {
                return;
            }
            if (known.Add(candidate))
            {
                choices.Add(candidate);
            }
        }
    }

    /// <summary>
    /// A period counts as a sentence end only before end of text or before whitespace followed by
    /// an uppercase letter. So "approx. 5 V" stays whole, while "!" or "?" followed by whitespace
    /// always splits.
    /// </summary>
    private static bool SentenceEnd(string text, int index)
    {
        if (text[index] is not ('.' or '!' or '?'))
        {
            return false;
        }
        if (index + 1 == text.Length)
        {
            return true;
        }
        if (!char.IsWhiteSpace(text[index + 1]))
        {
            return false;
        }
        var next = index + 1;
        while (next < text.Length && char.IsWhiteSpace(text[next]))
        {
            next++;
        }
        return next == text.Length || text[index] != '.' || char.IsUpper(text[next]);
    }
}
