/*
 * Validates a parsed checklist definition and returns every rule violation as a message, instead
 * of stopping at the first one; ThrowIfInvalid turns a non-empty result into an exception.
 * Top-level fields are checked first, and then each check according to its kind. A static check
 * may only name a runner from the fixed RunnerParameters registry and may only pass that runner's
 * parameters, each tested by its own JSON value predicate. An AI check must carry instructions and
 * evidence_required true, and no runner fields. The public Is* predicates share the same regexes,
 * so other code checks ids, versions and hashes the same way.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorlaVo.KiCad.Core.Checklists;

public static partial class ChecklistValidator
{
    public const int MaxChecks = 512;
    private static readonly HashSet<string> Scopes = new(StringComparer.Ordinal) { "global", "organization", "user", "project" };
    private static readonly HashSet<string> Categories = new(StringComparer.Ordinal) { "Schematic", "Power", "Interfaces", "Layout", "Manufacturing", "Release" };
    private static readonly HashSet<string> Severities = new(StringComparer.Ordinal) { "error", "warning", "review" };
    /// <summary>
    /// Maps each registered runner id to the only parameter names it accepts, and maps each name to
    /// a predicate on the raw JSON value. Only parameters that are present get checked, so a listed
    /// parameter may be left out, but any name not listed here is an error.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, Func<JsonElement, bool>>> RunnerParameters =
        new Dictionary<string, IReadOnlyDictionary<string, Func<JsonElement, bool>>>(StringComparer.Ordinal)
        {
            ["kicad.native_erc"] = new Dictionary<string, Func<JsonElement, bool>>
            {
                ["minimum_kicad_version"] = VersionValue,
                ["include_excluded_findings"] = BooleanValue,
            },
            ["kicad.native_drc"] = new Dictionary<string, Func<JsonElement, bool>>
            {
                ["minimum_kicad_version"] = VersionValue,
                ["include_excluded_findings"] = BooleanValue,
                ["require_current_zone_fill"] = BooleanValue,
            },
            ["torlavo.schematic_pcb_consistency"] = new Dictionary<string, Func<JsonElement, bool>>
            {
                ["compare_component_links"] = BooleanValue,
                ["compare_footprint_assignments"] = BooleanValue,
                ["compare_net_assignments"] = BooleanValue,
                ["incomplete_hierarchy_outcome"] = value => value.ValueKind == JsonValueKind.String && value.GetString() == "needs_information",
            },
            ["torlavo.fabrication_constraints"] = new Dictionary<string, Func<JsonElement, bool>>
            {
                ["require_confirmed_constraints"] = BooleanValue,
                ["minimum_track_width_mm"] = NullablePositiveNumber,
                ["minimum_clearance_mm"] = NullablePositiveNumber,
                ["minimum_drill_diameter_mm"] = NullablePositiveNumber,
                ["minimum_annular_ring_mm"] = NullablePositiveNumber,
                ["minimum_copper_to_edge_mm"] = NullablePositiveNumber,
            },
            ["torlavo.assembly_metadata"] = new Dictionary<string, Func<JsonElement, bool>>
            {
                ["required_fields"] = StringArrayValue,
                ["check_fitted_purchased_components"] = BooleanValue,
                ["exclude_virtual_components"] = BooleanValue,
                ["check_variant_consistency"] = BooleanValue,
            },
            ["torlavo.release_evidence"] = new Dictionary<string, Func<JsonElement, bool>>
            {
                ["required_reports"] = StringArrayValue,
                ["required_artifacts"] = StringArrayValue,
                ["require_matching_source_hashes"] = BooleanValue,
                ["require_recorded_tool_versions"] = BooleanValue,
                ["require_current_results"] = BooleanValue,
            },
        };

    /// <summary>
    /// The length cap is tested before the regex runs; for example "torlavo.general" passes, while
    /// "general" fails because the pattern needs at least one '.' or '-' segment.
    /// </summary>
    public static bool IsStableId(string? value) => value is { Length: <= 160 } && StableIdPattern().IsMatch(value);
    public static bool IsVersion(string? value) => value is { Length: <= 64 } && VersionPattern().IsMatch(value);
    /// <summary>
    /// Only 64 lowercase hex characters pass, so an uppercase digest is rejected.
    /// </summary>
    public static bool IsSha256(string? value) => value is not null && Sha256Pattern().IsMatch(value);
    public static bool IsKnownRunner(string? runnerId) => runnerId is not null && RunnerParameters.ContainsKey(runnerId);

    public static IReadOnlyList<string> Validate(ChecklistDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        List<string> errors = [];
        // Each failed rule adds its own message and validation carries on, so a caller sees all
        // problems at once.
        if (definition.SchemaVersion != 1) errors.Add("schema_version must be 1.");
        if (!IsStableId(definition.Id)) errors.Add("id must be a stable lowercase namespaced identifier.");
        if (string.IsNullOrWhiteSpace(definition.Title) || definition.Title.Length > 200) errors.Add("title must contain 1–200 characters.");
        if (!IsVersion(definition.Version)) errors.Add("version must have major.minor.patch form.");
        if (!Scopes.Contains(definition.Scope ?? "")) errors.Add("scope must be global, organization, user, or project.");
        var source = definition.Source;
        if (source is not null)
        {
            // A source must come from a library scope, so "project" is rejected even though it is
            // a valid definition scope.
            if (!Scopes.Contains(source.Scope ?? "") || source.Scope == "project") errors.Add("source.scope must identify a library scope.");
            if (!IsStableId(source.Id)) errors.Add("source.id is invalid.");
            if (!IsVersion(source.Version)) errors.Add("source.version is invalid.");
            if (!IsSha256(source.Sha256)) errors.Add("source.sha256 must contain 64 lowercase hexadecimal characters.");
        }
        // Without a usable checks list there is nothing to iterate, so validation returns here
        // with the errors gathered so far.
        if (definition.Checks is null || definition.Checks.Count is < 1 or > MaxChecks) { errors.Add($"checks must contain 1–{MaxChecks} definitions."); return errors; }
        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (var check in definition.Checks)
        {
            if (check is null) { errors.Add("checks cannot contain null entries."); continue; }
            // Messages for a check are prefixed with its id, or with a placeholder when the id is
            // blank, so messages can still be told apart.
            var label = string.IsNullOrWhiteSpace(check.Id) ? "Unnamed check" : check.Id;
            if (!IsStableId(check.Id)) errors.Add(label + ": id is invalid.");
            // A null id is counted as "", so a second check without an id is also reported as a
            // duplicate, besides its invalid-id message.
            if (!ids.Add(check.Id ?? "")) errors.Add(label + ": duplicate check id.");
            if (string.IsNullOrWhiteSpace(check.Title) || check.Title.Length > 200) errors.Add(label + ": title must contain 1–200 characters.");
            if (!Categories.Contains(check.Category ?? "")) errors.Add(label + ": unsupported category.");
            if (!Severities.Contains(check.Severity ?? "")) errors.Add(label + ": unsupported severity.");
            // An empty list passes. A null list, more than 128 entries, a null or non-snake_case
            // entry, or an ordinal duplicate such as ["netlist","netlist"] fails with one combined
            // message.
            if (check.RequiredInputs is null || check.RequiredInputs.Count > 128 || check.RequiredInputs.Any(input => input is null || !InputPattern().IsMatch(input)) || check.RequiredInputs.Distinct(StringComparer.Ordinal).Count() != check.RequiredInputs.Count)
                errors.Add(label + ": required_inputs must contain unique snake_case identifiers.");
            if (check.Execution is null) errors.Add(label + ": execution is required.");
            else if (check.Kind == "static")
            {
                // Static checks must not carry AI-only fields; a null EvidenceRequired means the
                // field was absent.
                if (check.Execution.Instructions is not null || check.Execution.EvidenceRequired.HasValue) errors.Add(label + ": static execution cannot contain AI fields.");
                if (!IsKnownRunner(check.Execution.RunnerId)) errors.Add(label + ": runner_id is not registered; arbitrary scripts are not supported.");
                else if (check.Execution.Parameters is null) errors.Add(label + ": static execution requires parameters.");
                else
                {
                    // The null-forgiving operator holds because IsKnownRunner has already
                    // confirmed that the id is present in the registry.
                    var allowed = RunnerParameters[check.Execution.RunnerId!];
                    foreach (var parameter in check.Execution.Parameters)
                    {
                        // Unknown names and bad values are reported per parameter, so one check
                        // can produce several messages here.
                        if (!allowed.TryGetValue(parameter.Key, out var validator)) errors.Add(label + ": unknown runner parameter " + parameter.Key + ".");
                        else if (!validator(parameter.Value)) errors.Add(label + ": invalid runner parameter " + parameter.Key + ".");
                    }
                }
            }
            else if (check.Kind == "ai")
            {
                // AI checks must not carry runner fields, so a definition cannot mix the two
                // execution kinds.
                if (check.Execution.RunnerId is not null || check.Execution.Parameters is not null) errors.Add(label + ": AI execution cannot contain runner fields.");
                if (string.IsNullOrWhiteSpace(check.Execution.Instructions) || check.Execution.Instructions.Length > 32000) errors.Add(label + ": AI instructions must contain 1–32000 characters.");
                // Both null and false fail, so evidence must be required explicitly.
                if (check.Execution.EvidenceRequired != true) errors.Add(label + ": AI evidence_required must be true.");
            }
            else errors.Add(label + ": kind must be static or ai.");
        }
        return errors;
    }

    public static void ThrowIfInvalid(ChecklistDefinition definition)
    {
        // Reuses Validate, so the exception carries the same full list of messages.
        var errors = Validate(definition);
        if (errors.Count > 0) throw new ChecklistValidationException(errors);
    }

    private static bool BooleanValue(JsonElement value) => value.ValueKind is JsonValueKind.True or JsonValueKind.False;
    private static bool VersionValue(JsonElement value) => value.ValueKind == JsonValueKind.String && IsVersion(value.GetString());
    /// <summary>
    /// Null is allowed, and so is a finite number above zero: 0.1 passes, while 0, -1 or a string
    /// fail. &amp;&amp; binds tighter than ||, so the number tests only apply to non-null values.
    /// </summary>
    private static bool NullablePositiveNumber(JsonElement value) => value.ValueKind == JsonValueKind.Null || value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) && double.IsFinite(number) && number > 0;
    private static bool StringArrayValue(JsonElement value)
    {
        // Accepts 1 to 128 items; an empty array or a non-array fails at once.
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() == 0 || value.GetArrayLength() > 128) return false;
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (var item in value.EnumerateArray())
        {
            // Returns false on the first non-string, blank or repeated item, so
            // ["gerber","gerber"] fails on its second entry.
            if (item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString()) || !seen.Add(item.GetString()!)) return false;
        }
        return true;
    }
    /// <summary>
    /// One lowercase letter, then lowercase letters or digits, then one or more '.'- or
    /// '-'-separated segments, e.g. "kicad.native_erc" fails because of the underscore, while
    /// "kicad.native-erc" passes.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9]*(?:[.-][a-z0-9]+)+$", RegexOptions.CultureInvariant)] private static partial Regex StableIdPattern();
    /// <summary>
    /// Three dot-separated numbers without leading zeros: "1.0.0" passes, "01.0.0" and "1.0" fail.
    /// </summary>
    [GeneratedRegex("^(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)$", RegexOptions.CultureInvariant)] private static partial Regex VersionPattern();
    [GeneratedRegex("^[a-f0-9]{64}$", RegexOptions.CultureInvariant)] private static partial Regex Sha256Pattern();
    /// <summary>
    /// Matches the snake_case identifiers used for required_inputs.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9_]*$", RegexOptions.CultureInvariant)] private static partial Regex InputPattern();
}
