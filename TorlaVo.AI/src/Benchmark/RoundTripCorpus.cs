using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.AI.Models.Workflow;
using Serilog;

namespace TorlaVo.AI.Benchmark;

/// <summary>One round-trip fixture: a natural-language prompt and the DesignSpec the headless pipeline generated from it.</summary>
public sealed record CorpusEntry(
    string Id, string Directory, string Prompt, string SchematicReferencePath, string BoardReferencePath, DesignSpec Spec);

/// <summary>Loads the committed round-trip fixtures the proposal evaluation runs over.</summary>
public static class RoundTripCorpus
{
    /// <summary>
    /// The logger is taken from the static logger when the type is initialised, so it uses whatever
    /// logger was configured before first use.
    /// </summary>
    private static readonly ILogger s_log = Log.Logger.ForContext(typeof(RoundTripCorpus));

    // DesignSpec enums (OperatingVoltage, PinType, BusType, ...) are declared without explicit
    // integer values and serialized as strings throughout this repo's golden DesignSpecs, so the
    // default (numeric) token would deserialize a committed spec.json to a wrong value or crash.
    private static readonly JsonSerializerOptions s_json = new()
    {
        Converters = { new JsonStringEnumConverter() },
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// The committed corpus root: the <c>TORLAVO_CORPUS_ROOT</c> environment variable when set,
    /// otherwise the nearest <c>test-boards/roundtrip-corpus</c> directory walking up from the
    /// running assembly's base directory.
    /// </summary>
    public static string DefaultRoot
    {
        get
        {
            // An empty variable is treated as unset, so the directory search below still runs.
            var fromEnv = Environment.GetEnvironmentVariable("TORLAVO_CORPUS_ROOT");
            if (!string.IsNullOrEmpty(fromEnv))
            {
                return fromEnv;
            }

            // Walking up from the base directory finds the corpus from both build output and test
            // output folders; the first match upward wins.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, "test-boards", "roundtrip-corpus");
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }
            }

            // Reaching the filesystem root without a match is an error, not an empty corpus.
            throw new DirectoryNotFoundException(
                "test-boards/roundtrip-corpus not found above " + AppContext.BaseDirectory);
        }
    }

    /// <summary>
    /// Loads every fixture directory under <paramref name="root"/> that has a prompt, a spec, and
    /// both reference files, ordered by directory name. A directory missing any of those (or whose
    /// <c>spec.json</c> is unreadable) is logged and skipped rather than failing the whole load -
    /// a partially-populated corpus drop should still be evaluable on its complete entries.
    /// </summary>
    public static IReadOnlyList<CorpusEntry> Load(string? root = null)
    {
        root ??= DefaultRoot;

        var entries = new List<CorpusEntry>();
        // Ordinal sorting keeps the entry order, and so the report order, the same on every
        // platform and culture.
        foreach (var directory in Directory.EnumerateDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
        {
            var id = Path.GetFileName(directory);
            try
            {
                entries.Add(LoadEntry(root, id));
            }
            catch (Exception ex) when (ex is FileNotFoundException or JsonException)
            {
                s_log.Warning(ex, "Corpus entry '{Id}' skipped: {Reason}", id, ex.Message);
            }
        }

        return entries;
    }

    /// <summary>Loads the single fixture directory <paramref name="root"/>/<paramref name="id"/>.</summary>
    /// <exception cref="FileNotFoundException">The directory is missing a required file.</exception>
    /// <exception cref="JsonException">The fixture's <c>spec.json</c> is malformed.</exception>
    public static CorpusEntry LoadEntry(string root, string id)
    {
        var directory = Path.Combine(root, id);
        var promptPath = Path.Combine(directory, "prompt.md");
        var specPath = Path.Combine(directory, "spec.json");
        var schematicPath = Path.Combine(directory, "reference.kicad_sch");
        var boardPath = Path.Combine(directory, "reference.kicad_pcb");

        // Only the first missing file is reported, in the fixed order prompt, spec, schematic,
        // board.
        var missing = new[] { promptPath, specPath, schematicPath, boardPath }.FirstOrDefault(p => !File.Exists(p));
        if (missing != null)
        {
            throw new FileNotFoundException($"Corpus entry '{id}' is missing {Path.GetFileName(missing)}", missing);
        }

        // A spec.json holding the literal null is treated like malformed JSON, so callers see one
        // exception type for any unusable spec.
        var spec = JsonSerializer.Deserialize<DesignSpec>(File.ReadAllText(specPath), s_json)
            ?? throw new JsonException($"Corpus entry '{id}' spec.json deserialized to null");

        return new CorpusEntry(id, directory, File.ReadAllText(promptPath), schematicPath, boardPath, spec);
    }
}
