/*
 * Turns the placed components under one chosen CAD root into BOM part records, each carrying its
 * own list of review problems. Read inspects the document, builds the hierarchy and checks the
 * root. It then walks every available instance, re-reads each component's captured byte span,
 * verifies its hash and parses it as an S-expression. From that it pulls the reference, footprint,
 * value, part number, population and BOM flags. Hierarchy-level problems are returned next to the
 * parts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TorlaVo.Core.IO;

namespace TorlaVo.Specification;

internal static class SpecificationBomCadInventory
{
    internal static (IReadOnlyList<SpecificationBomCadPart> Parts, IReadOnlyList<string> Problems) Read(
        SpecificationCadDocument document,
        IReadOnlyDictionary<string, byte[]> files,
        string root)
    {
        var observations = document.Inspect(files);
        var hierarchy = new SpecificationCadHierarchy(document, files, observations);
        // The root must match one of the hierarchy's root sources exactly, using an ordinal
        // comparison; any other value throws before any parts are read.
        if (!hierarchy.RootSources.Contains(root, StringComparer.Ordinal))
            throw new InvalidDataException("Choose a captured schematic root or board.");

        // The root is assigned after the membership check and before Instances is enumerated
        // below.
        hierarchy.RootSource = root;
        var parts = new List<SpecificationBomCadPart>();
        foreach (var instance in hierarchy.Instances.Where(value => value.IsAvailable))
        {
            // Single throws if no source, or more than one, carries the instance's source name.
            var source = document.Sources.Single(value => value.Name == instance.SourceName);
            foreach (var observation in instance.Components.Select(component => component.Observation))
            {
                // The check runs before each add, so the list stops at 1,000 parts and the 1,001st
                // component throws.
                if (parts.Count >= 1000)
                    throw new InvalidDataException("Compare at most 1,000 placed component records at a time. Choose a smaller CAD root.");

                var span = files[source.Artifact.RelativePath].AsSpan(
                    observation.ByteOffset, observation.ByteLength).ToArray();
                // The recomputed hash must equal the captured one, so file bytes edited since
                // inspection are rejected rather than parsed.
                if (TorlaVo.Core.Design.Artifacts.ArtifactHash.Compute(span) != observation.SpanHash)
                    throw new InvalidDataException("The captured component span changed.");

                // The strict decoder throws on invalid UTF-8 instead of substituting characters.
                var node = SExprParser.Parse(new UTF8Encoding(false, true).GetString(span));
                var footprintUnit = node.Keyword == "footprint";
                var problems = new List<string>();
                // Collects matching property and fp_text entries, comparing names
                // case-insensitively, and returns the first one or an empty string. Two Value
                // properties, for example, yield the first value plus a review problem.
                string Field(string name)
                {
                    var values = node.FindChildren("property")
                        .Where(property => string.Equals(property.GetChildValue(1), name, StringComparison.OrdinalIgnoreCase))
                        .Select(property => property.GetChildValue(2) ?? "")
                        .Concat(node.FindChildren("fp_text")
                            .Where(text => string.Equals(text.GetChildValue(1), name, StringComparison.OrdinalIgnoreCase))
                            .Select(text => text.GetChildValue(2) ?? ""))
                        .ToArray();
                    if (values.Length > 1) problems.Add("Multiple written " + name + " fields need review.");
                    return values.FirstOrDefault() ?? "";
                }

                var reference = Field("Reference");
                // For schematic symbols, the written reference is replaced by the sheet-instance
                // annotation whose path, with trailing slashes trimmed, equals this instance's
                // path. Exactly one distinct non-empty reference is required; an empty instance
                // path matches nothing.
                if (!footprintUnit)
                {
                    var paths = node.FindChild("instances")?.FindChildren("project")
                        .SelectMany(project => project.FindChildren("path"))
                        .Where(path => instance.InstancePath.Length > 0 &&
                            string.Equals(path.GetChildValue(1)?.TrimEnd('/'), instance.InstancePath, StringComparison.OrdinalIgnoreCase))
                        .Select(path => path.FindChild("reference")?.GetChildValue(1) ?? "")
                        .Distinct(StringComparer.Ordinal)
                        .ToArray() ?? Array.Empty<string>();
                    if (paths.Length == 1 && paths[0].Length > 0) reference = paths[0];
                    else problems.Add("Exact sheet-instance annotation is missing or conflicting; the written template reference needs review.");
                }

                // "R?" or "U" are flagged, while "R1" passes.
                if (reference.Length < 2 || reference.Contains('?') ||
                    !reference.Any(char.IsAsciiDigit))
                    problems.Add("The component reference is missing or unannotated.");
                // A footprint unit takes its name from its own second child; a symbol reads the
                // Footprint field.
                var footprint = footprintUnit
                    ? node.GetChildValue(1) ?? ""
                    : Field("Footprint");
                var value = Field("Value");
                var mpn = Field("ManufacturerPartNumber");
                // No flag gives "unknown"; a single yes or no is returned as written; anything
                // else adds a problem and gives "unknown".
                string Flag(string name)
                {
                    var values = node.FindChildren(name).Select(flag => flag.GetChildValue(1) ?? "").ToArray();
                    if (values.Length == 0) return "unknown";
                    if (values.Length == 1 && values[0] is "yes" or "no") return values[0];
                    problems.Add("Unrecognized or repeated " + name + " fields need review.");
                    return "unknown";
                }

                // dnp is inverted, so dnp "yes" becomes populated "no".
                var populated = Flag("dnp") switch { "yes" => "no", "no" => "yes", _ => "unknown" };
                var bom = Flag("in_bom");
                // Footprint attr tokens can only force populated or in-BOM to "no"; they never set
                // "yes".
                if (footprintUnit)
                {
                    var attributes = node.FindChildren("attr").ToArray();
                    if (attributes.Length > 1) problems.Add("Repeated footprint attribute records need review.");
                    var attribute = attributes.FirstOrDefault();
                    if (attribute?.Children.Any(child => child.Value == "dnp") == true) populated = "no";
                    if (attribute?.Children.Any(child => child.Value == "exclude_from_bom") == true) bom = "no";
                }

                parts.Add(new SpecificationBomCadPart(
                    reference,
                    value,
                    footprint,
                    mpn,
                    node.FindChild("lib_id")?.GetChildValue(1) ?? "",
                    populated,
                    bom,
                    node.FindChild("unit")?.GetChildValue(1) ?? "",
                    source.Name,
                    observation.Key,
                    instance.InstancePath,
                    observation.Line,
                    observation.SpanHash,
                    problems.ToArray()));
            }
        }

        return (parts.AsReadOnly(), hierarchy.Problems.ToArray());
    }
}
