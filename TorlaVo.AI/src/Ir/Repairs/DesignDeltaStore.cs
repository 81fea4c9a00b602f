/*
 * Keeps each design workflow's list of deltas as one indented JSON file that is wrapped with a
 * schema version. LoadAsync reads the list back through loose raw records, so an entry with an
 * unrecognized kind is dropped instead of failing the whole load. AppendAsync reads the current
 * list, replaces the entry with the same kind and target or adds a new one, and then SaveAllAsync
 * rewrites the entire file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace TorlaVo.AI.Ir.Repairs;

public static class DesignDeltaStore
{
    private const string FileName = "design-deltas.json";
    /// <summary>
    /// Written into every saved file alongside the deltas.
    /// </summary>
    private const string CurrentSchemaVersion = "v1";

    private static readonly ILogger s_log = Log.ForContext(typeof(DesignDeltaStore));

    /// <summary>
    /// Used only when writing. Null fields such as an unset VinV are left out, and enums are
    /// written as their names, so Kind appears as text that RawDesignDelta reads back as a plain
    /// string.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// An empty or null project path falls back to a TorlaVo folder under the user's application
    /// data, so deltas still persist without a project.
    /// </summary>
    public static string PathFor(string projectPath, string workflowId) =>
        Path.Combine(
            Path.Combine(
                string.IsNullOrEmpty(projectPath)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorlaVo")
                    : projectPath,
                ".torlavo",
                "design-workflows",
                workflowId),
            FileName);

    public static async Task<IReadOnlyList<DesignDelta>> LoadAsync(string projectPath, string workflowId, CancellationToken ct = default)
    {
        string path = PathFor(projectPath, workflowId);
        // A workflow that has never saved a delta has no file, so it gets an empty list instead of
        // an error.
        if (!File.Exists(path))
        {
            return Array.Empty<DesignDelta>();
        }

        string json = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
        return ParseTolerant(json, path);
    }

    public static async Task AppendAsync(string projectPath, string workflowId, DesignDelta delta, CancellationToken ct = default)
    {
        List<DesignDelta> existing = (await LoadAsync(projectPath, workflowId, ct).ConfigureAwait(false)).ToList();

        // Dedupe by (Kind, Target): a re-emitted delta replaces the prior one rather than stacking.
        int index = existing.FindIndex(d => d.Kind == delta.Kind && d.Target == delta.Target);
        if (index >= 0)
        {
            existing[index] = delta;
        }
        else
        {
            existing.Add(delta);
        }

        // The whole merged list is written back, not just the new entry.
        await SaveAllAsync(projectPath, workflowId, existing, ct).ConfigureAwait(false);
    }

    internal static async Task SaveAllAsync(string projectPath, string workflowId, IReadOnlyList<DesignDelta> deltas, CancellationToken ct = default)
    {
        string path = PathFor(projectPath, workflowId);
        string? dir = Path.GetDirectoryName(path);
        // CreateDirectory does nothing if the folder already exists, so repeated saves are fine.
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var file = new DesignDeltaFile(CurrentSchemaVersion, deltas);
        string json = JsonSerializer.Serialize(file, JsonOptions);
        // Overwrites any existing file completely.
        await File.WriteAllTextAsync(path, json, ct).ConfigureAwait(false);
    }

    // Tolerant parse: unknown Kind strings are skipped with a warning, never thrown on, so a
    // stale or hand-edited file can't break a workflow resume.
    private static List<DesignDelta> ParseTolerant(string json, string path)
    {
        // Kind is a string in the raw record, so an unknown name can't fail deserialization here.
        // A document that is literally null gives a null raw value, which the next check turns
        // into an empty list.
        RawDesignDeltaFile? raw = JsonSerializer.Deserialize<RawDesignDeltaFile>(json);
        if (raw?.Deltas == null)
        {
            return new List<DesignDelta>();
        }

        var kept = new List<DesignDelta>(raw.Deltas.Count);
        foreach (RawDesignDelta r in raw.Deltas)
        {
            // IsDefined is needed because TryParse also accepts a numeric string such as "42" even
            // when no member has that value.
            if (Enum.TryParse<DesignDeltaKind>(r.Kind, out DesignDeltaKind kind) && Enum.IsDefined(kind))
            {
                // Missing text fields become empty strings, and the numeric fields pass through
                // unchanged, null included.
                kept.Add(new DesignDelta(kind, r.Target ?? "", r.Value ?? "", r.Rationale ?? "", r.VinV, r.VoutV, r.IoutA));
            }
            else
            {
                s_log.Warning("Skipping design delta with unrecognized kind {Kind} (Target={Target}) in {Path}", r.Kind, r.Target, path);
            }
        }

        return kept;
    }

    private sealed record RawDesignDeltaFile(string SchemaVersion, IReadOnlyList<RawDesignDelta> Deltas);

    private sealed record RawDesignDelta(string Kind, string Target, string Value, string Rationale, double? VinV = null, double? VoutV = null, double? IoutA = null);
}
