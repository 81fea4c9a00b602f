using System.Reflection;
using TorlaVo.AI.Specialists.Testing;

namespace TorlaVo.AI.Specialists;

/// <summary>
/// Loader for specialist-eval scenario scripts.
/// A scenario is a <see cref="RecordedSessionScript"/> plus a stable id, so a
/// recorded transcript can be dropped in as data without a code change.
/// </summary>
/// <remarks>
/// <para><b>Two sources.</b> The built-in corpus is embedded as assembly resources. Any other
/// directory is a directory of hand-authored <c>*.json</c> scripts: each file becomes one
/// <see cref="EvalScenario"/> keyed by its file-name stem.</para>
/// </remarks>
public static class SpecialistEvalCorpus
{
    /// <summary>Marker embedded in each scenario resource's name; everything after it is the scenario id.</summary>
    private const string ResourceMarker = ".EvalCorpus.";

    /// <summary>File extension of an on-disk scenario script.</summary>
    private const string ScriptExtension = ".json";

    /// <summary>
    /// Loads the built-in keystone corpus (embedded <c>*.json</c> resources), ordered by id.
    /// Deterministic — the sweep output must be byte-stable.
    /// </summary>
    /// <returns>The built-in scenarios; id-ordered.</returns>
    public static IReadOnlyList<EvalScenario> LoadKeystones()
    {
        Assembly assembly = typeof(SpecialistEvalCorpus).Assembly;
        List<EvalScenario> scenarios = new();

        foreach (string resourceName in assembly.GetManifestResourceNames())
        {
            // Ordinal matching ties the id to the exact resource-name spelling, whatever the
            // current culture.
            int markerIndex = resourceName.IndexOf(ResourceMarker, StringComparison.Ordinal);

            // Resources without the marker, or that don't end in .json, are skipped, so other
            // embedded files can coexist.
            if (markerIndex < 0 || !resourceName.EndsWith(ScriptExtension, StringComparison.Ordinal))
            {
                continue;
            }

            // The id is the text between the first marker and the .json suffix. For example,
            // "X.EvalCorpus.buck_5v.json" gives "buck_5v", while "X.EvalCorpus..json" gives an
            // empty id.
            string id = resourceName[(markerIndex + ResourceMarker.Length)..^ScriptExtension.Length];

            using System.IO.Stream stream = assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException(
                    $"Could not open embedded eval resource '{resourceName}'.");
            using System.IO.StreamReader reader = new(stream);

            // A malformed embedded script throws and aborts the whole load rather than being
            // skipped.
            scenarios.Add(ParseScenario(id, reader.ReadToEnd(), resourceName));
        }

        // Ordinal sorting fixes the sweep order independently of manifest order and culture,
        // keeping the report byte-stable.
        return scenarios.OrderBy(s => s.Id, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Loads every <c>*.json</c> scenario script under a directory. Non-recursive.
    /// </summary>
    /// <param name="directory">Directory to scan.</param>
    /// <returns>One scenario per file; id-ordered.</returns>
    /// <exception cref="DirectoryNotFoundException"><paramref name="directory"/> does not exist.</exception>
    /// <exception cref="InvalidOperationException">A file is not a valid scenario script.</exception>
    public static IReadOnlyList<EvalScenario> LoadFromDirectory(string directory)
    {
        ArgumentNullException.ThrowIfNull(directory);

        if (!Directory.Exists(directory))
        {
            throw new DirectoryNotFoundException($"Eval scenario directory not found: {directory}");
        }

        List<EvalScenario> scenarios = new();

        // The pattern is matched by the platform's file enumeration rules, not by an exact
        // extension check. Subdirectories are not scanned.
        foreach (string file in Directory.EnumerateFiles(directory, $"*{ScriptExtension}"))
        {
            // The file-name stem becomes the id. Only files in this single directory are read, so
            // ids are unique per directory on case-sensitive file systems.
            string id = Path.GetFileNameWithoutExtension(file);

            scenarios.Add(ParseScenario(id, File.ReadAllText(file), file));
        }

        // Sorting here too makes the result independent of file-system enumeration order.
        return scenarios.OrderBy(s => s.Id, StringComparer.Ordinal).ToList();
    }

    /// <summary>Parses one scenario script, wrapping a malformed script with its source for a clear error.</summary>
    private static EvalScenario ParseScenario(string id, string json, string source)
    {
        try
        {
            return new EvalScenario(id, RecordedSessionScript.Parse(json));
        }
        catch (RecordedSessionScriptException ex)
        {
            // The script exception is rewrapped as InvalidOperationException, which is the type
            // the CLI maps to exit code 1. The source path is included in the message, and the
            // inner exception is kept.
            throw new InvalidOperationException($"Eval scenario '{source}' is malformed: {ex.Message}", ex);
        }
    }
}
