using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorlaVo.AI.Training;

/// <summary>One output file of a dataset: name, SHA-256 of its bytes, record count and records per provenance.</summary>
public sealed record ManifestOutput(string FileName, string Sha256, int RecordCount, IReadOnlyDictionary<string, int> CountsByProvenance);

/// <summary>One archived run a dataset was built from, with the hashes of its report and call transcript.</summary>
public sealed record ManifestSourceRun(string RunId, string IterationReportSha256, string LlmCallsSha256);

/// <summary>The governance line of one training record in the manifest.</summary>
public sealed record ManifestTrainingRecord(
    string ScenarioId,
    string ScenarioIntent,
    string ContentHash,
    string ApprovalStatus,
    string? Reviewer,
    IReadOnlyList<string> KnowledgeIds,
    IReadOnlyList<string> SourceIds);

/// <summary>
/// The manifest of one dataset build: its id (<c>DS-yyyyMMdd-NNN</c>), when, by which generator
/// and reviewer, under which knowledge bundle, every record, the source runs and the output files.
/// </summary>
public sealed record DatasetManifest(
    string DatasetId,
    DateTimeOffset CreatedUtc,
    string GeneratorVersion,
    string Reviewer,
    string KnowledgeVersion,
    string KnowledgeBundleSha256,
    IReadOnlyList<ManifestTrainingRecord> Records,
    IReadOnlyList<ManifestSourceRun> SourceRuns,
    IReadOnlyList<ManifestOutput> Outputs)
{
    private static readonly JsonSerializerOptions s_json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static string ComputeSha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>The next free id of the day: one past the highest <c>DS-yyyyMMdd-NNN.json</c> already in <paramref name="manifestsDir"/>.</summary>
    public static string AllocateDatasetId(DateOnly date, string manifestsDir)
    {
        string prefix = "DS-" + date.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "-";
        int highest = 0;
        if (Directory.Exists(manifestsDir))
        {
            foreach (string file in Directory.EnumerateFiles(manifestsDir, prefix + "*.json"))
            {
                string tail = Path.GetFileNameWithoutExtension(file)[prefix.Length..];
                if (int.TryParse(tail, NumberStyles.None, CultureInfo.InvariantCulture, out int n))
                {
                    highest = Math.Max(highest, n);
                }
            }
        }

        return prefix + (highest + 1).ToString("D3", CultureInfo.InvariantCulture);
    }

    /// <summary>The informational version of this library, else its assembly version.</summary>
    public static string ResolveGeneratorVersion()
    {
        Assembly assembly = typeof(DatasetManifest).Assembly;
        return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "unknown";
    }

    public string ToJson() => JsonSerializer.Serialize(this, s_json);
}
