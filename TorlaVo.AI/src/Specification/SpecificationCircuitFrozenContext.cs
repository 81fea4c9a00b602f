/*
 * Shrinks a JSON request context by turning each repeat of a string longer than 100 characters
 * into a small object that holds the JSON Pointer of its first occurrence. Create parses the text
 * as an object and starts a depth-first walk in which Linearize and Replace call each other. The
 * two share a dictionary from string to first path, plus a flag that makes Create add an
 * explanatory field to the root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace TorlaVo.AI.Specification;

/// <summary>
/// Stores repeated retained source text once for one model call without altering its authority.
/// </summary>
internal static class SpecificationCircuitFrozenContext
{
    internal static JsonNode Create(string context)
    {
        var root = JsonNode.Parse(context)!.AsObject();
        var originals = new Dictionary<string, string>(StringComparer.Ordinal);
        var referenced = false;
        // Every recorded path starts with /frozenSpecification, followed by the keys and indices
        // beneath the parsed root.
        Linearize(root, "/frozenSpecification", originals, ref referenced);
        if (referenced)
        {
            root["textReferenceMeaning"] = "An object containing only frozenTextPath references the identical earlier literal string at that JSON Pointer in this request. Resolve it as data, preserving its original meaning and authority.";
        }
        return root;
    }

    private static void Linearize(
        JsonNode node,
        string path,
        IDictionary<string, string> originals,
        ref bool referenced)
    {
        if (node is JsonObject values)
        {
            // Keys are copied first because Replace may assign values[field] during the loop.
            foreach (var field in values.Select(field => field.Key).ToArray())
            {
                // JSON Pointer escaping: ~ is replaced before / so the ~1 from a slash is not
                // turned into ~01.
                var escapedField = field.Replace("~", "~0", StringComparison.Ordinal)
                    .Replace("/", "~1", StringComparison.Ordinal);
                var fieldPath = string.Create(CultureInfo.InvariantCulture,
                    $"{path}/{escapedField}");
                Replace(
                    values[field]!,
                    fieldPath,
                    replacement => values[field] = replacement,
                    originals,
                    ref referenced);
            }
        }
        else if (node is JsonArray array)
        {
            for (var itemIndex = 0; itemIndex < array.Count; itemIndex++)
            {
                // Gives the closure its own copy of the index.
                var index = itemIndex;
                var itemPath = string.Create(CultureInfo.InvariantCulture, $"{path}/{index}");
                Replace(
                    array[index]!,
                    itemPath,
                    replacement => array[index] = replacement,
                    originals,
                    ref referenced);
            }
        }
    }

    private static void Replace(
        JsonNode node,
        string path,
        Action<JsonNode> replace,
        IDictionary<string, string> originals,
        ref bool referenced)
    {
        // Only strings over 100 characters are recorded or replaced; anything else goes to
        // Linearize, which descends into objects and arrays and ignores other values.
        if (node is JsonValue value && value.TryGetValue(out string? text) && text.Length > 100)
        {
            if (originals.TryGetValue(text, out var firstPath))
            {
                var reference = new JsonObject { ["frozenTextPath"] = firstPath };
                // A 101-character string serializes to at least 103 characters, but a long enough
                // path could make the reference bigger, and then the literal is kept.
                if (reference.ToJsonString().Length < node.ToJsonString().Length)
                {
                    replace(reference);
                    referenced = true;
                }
            }
            else
            {
                // The walk runs in document order, so the stored path is the earliest occurrence
                // and references always point backward.
                originals.Add(text, path);
            }
            return;
        }
        Linearize(node, path, originals, ref referenced);
    }
}
