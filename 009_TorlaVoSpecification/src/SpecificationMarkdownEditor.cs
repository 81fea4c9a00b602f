using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>
/// Reads an edited specification document. Each object starts with a heading "## kind id" (kind is
/// requirement, question or decision; id is the object's stable id), and each field with a heading
/// "### Label" whose value is every line up to the next heading, trimmed. Fields left out are
/// unchanged; a "# " title and blank lines may stand before the first object.
/// </summary>
public static class SpecificationMarkdownEditor
{
    /// <summary>
    /// Returns one change per field whose text differs from the snapshot's current value; throws a
    /// <see cref="FormatException"/> naming the line for an unknown object, an unknown label for the
    /// object's kind, a field given twice or text outside a field.
    /// </summary>
    public static IReadOnlyList<SpecificationMarkdownChange> Parse(SpecificationSnapshot snapshot, string text)
    {
        ArgumentNullException.ThrowIfNull(snapshot); ArgumentNullException.ThrowIfNull(text);
        // Objects are keyed by "kind id" as the heading writes them, so a question's id under a
        // requirement heading is as unknown as an id the snapshot lacks.
        var contract = snapshot.Root.DesignContract;
        var objects = new Dictionary<string, Entry>(StringComparer.Ordinal);
        foreach (var item in contract.Requirements) objects[$"requirement {item.Id.Value}"] = new(item.Id.Value, "requirement", new() { ["Statement"] = item.Statement, ["Acceptance method"] = item.AcceptanceMethod });
        foreach (var item in contract.Assumptions) objects[$"question {item.Id.Value}"] = new(item.Id.Value, "question", new() { ["Answer"] = item.Resolution, ["Status (open or resolved)"] = item.Status });
        foreach (var item in contract.Decisions) objects[$"decision {item.Id.Value}"] = new(item.Id.Value, "decision", new() { ["Rationale"] = item.Rationale });
        var changes = new List<SpecificationMarkdownChange>(); var given = new HashSet<string>(StringComparer.Ordinal);
        Entry? current = null; string? label = null; var value = new List<string>();
        var lines = text.ReplaceLineEndings("\n").Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index]; var number = index + 1;
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                Close();
                var heading = string.Join(' ', line[3..].Split(' ', StringSplitOptions.RemoveEmptyEntries));
                current = objects.GetValueOrDefault(heading) ?? throw new FormatException($"Line {number}: '{heading}' does not name a requirement, question or decision of this specification.");
            }
            else if (line.StartsWith("### ", StringComparison.Ordinal))
            {
                Close();
                label = line[4..].Trim();
                if (current is null || !current.Fields.ContainsKey(label)) throw new FormatException($"Line {number}: '{label}' is not a field of {(current is null ? "any object" : $"a {current.Kind}")}.");
                if (!given.Add($"{current.Id} {label}")) throw new FormatException($"Line {number}: {label} of {current.Id} is given twice.");
            }
            else if (label is not null) value.Add(line);
            // Outside a field only blank lines, and a title before the first object, are allowed.
            else if (!string.IsNullOrWhiteSpace(line) && (current is not null || !line.StartsWith("# ", StringComparison.Ordinal))) throw new FormatException($"Line {number}: text outside a field; start a field with '### Label'.");
        }
        Close();
        return changes;

        // Line endings and surrounding whitespace are not semantic, so they never count as a change;
        // an emptied field reads as "" (not null) so that it still replaces the prior value.
        void Close()
        {
            if (label is null) return;
            var after = string.Join('\n', value).Trim();
            if (after != (current!.Fields[label] ?? "").ReplaceLineEndings("\n").Trim()) changes.Add(new(current.Id, current.Kind, label, after));
            label = null; value.Clear();
        }
    }

    private sealed record Entry(StableDesignId Id, string Kind, Dictionary<string, string?> Fields);
}
