using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.AI.Training;

/// <summary>One chat turn of a training record: role (<c>system</c>, <c>user</c>, <c>assistant</c>) and content.</summary>
public sealed record PcbaLlmMessage(
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("content")] string Content);

/// <summary>
/// Where a training record comes from and how it is governed: scenario, run, round and specialist,
/// the measured provenance and rejection reasons, the cited knowledge and source ids with the
/// knowledge bundle, the content hash, and the approval status with its reviewer.
/// </summary>
public sealed record PcbaLlmMetadata
{
    public string ScenarioType { get; init; } = string.Empty;
    public string RunId { get; init; } = string.Empty;
    public int Round { get; init; }
    public string? SpecialistId { get; init; }
    public string Provenance { get; init; } = string.Empty;
    public IReadOnlyList<string>? RejectionReason { get; init; }
    public string ScenarioId { get; init; } = string.Empty;
    public string ScenarioIntent { get; init; } = string.Empty;
    public IReadOnlyList<string> KnowledgeIds { get; init; } = [];
    public IReadOnlyList<string> SourceIds { get; init; } = [];
    public string BundleVersion { get; init; } = string.Empty;
    public string BundleSha256 { get; init; } = string.Empty;
    public string ContentHash { get; init; } = string.Empty;
    public string ApprovalStatus { get; init; } = string.Empty;
    public string? Reviewer { get; init; }
}

/// <summary>One supervised fine-tuning record: the conversation and its metadata, written as one JSON line.</summary>
public sealed record PcbaLlmRecord(
    [property: JsonPropertyName("messages")] IReadOnlyList<PcbaLlmMessage> Messages,
    [property: JsonPropertyName("metadata")] PcbaLlmMetadata Metadata)
{
    /// <summary>Compact camelCase JSON without null members: the form of every training line.</summary>
    public static JsonSerializerOptions SerializerOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private static readonly string[] s_roles = ["system", "user", "assistant"];

    /// <summary>Lower-case hex SHA-256 over the messages' JSON: equal conversations hash equal.</summary>
    public static string ComputeContentHash(IReadOnlyList<PcbaLlmMessage> messages)
    {
        ArgumentNullException.ThrowIfNull(messages);
        return Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(messages, SerializerOptions))));
    }

    public string ToJsonLine() => JsonSerializer.Serialize(this, SerializerOptions);

    /// <summary>
    /// The problems of written training lines, "line N: problem" each: a line must be one record
    /// whose messages are non-empty system/user/assistant turns ending with the assistant, whose
    /// metadata carries a scenario id and approval status, and whose content hash matches its messages.
    /// </summary>
    public static IReadOnlyList<string> ValidateLines(IReadOnlyList<string> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        List<string> problems = [];
        for (int i = 0; i < lines.Count; i++)
        {
            string at = $"line {i + 1}";
            PcbaLlmRecord? record;
            try
            {
                record = JsonSerializer.Deserialize<PcbaLlmRecord>(lines[i], SerializerOptions);
            }
            catch (JsonException ex)
            {
                problems.Add($"{at}: not a training record ({ex.Message})");
                continue;
            }

            if (record?.Messages is not { Count: > 0 } messages || record.Metadata is null)
            {
                problems.Add($"{at}: messages or metadata missing");
                continue;
            }

            if (messages.Any(m => m is null || !s_roles.Contains(m.Role, StringComparer.Ordinal) || string.IsNullOrWhiteSpace(m.Content)))
            {
                problems.Add($"{at}: every message needs a system, user or assistant role and content");
            }

            if (!string.Equals(messages[^1]?.Role, "assistant", StringComparison.Ordinal))
            {
                problems.Add($"{at}: the last message is not the assistant's");
            }

            if (string.IsNullOrWhiteSpace(record.Metadata.ScenarioId) || string.IsNullOrWhiteSpace(record.Metadata.ApprovalStatus))
            {
                problems.Add($"{at}: scenario id or approval status missing");
            }

            if (messages.All(m => m is not null) &&
                !string.Equals(record.Metadata.ContentHash, ComputeContentHash(messages), StringComparison.Ordinal))
            {
                problems.Add($"{at}: content hash does not match the messages");
            }
        }

        return problems;
    }
}

/// <summary>A preference pair: the prompt turns, the chosen reply and the rejected one.</summary>
public sealed record PreferencePair(
    [property: JsonPropertyName("prompt")] IReadOnlyList<PcbaLlmMessage> Prompt,
    [property: JsonPropertyName("chosen")] string Chosen,
    [property: JsonPropertyName("rejected")] string Rejected)
{
    public string ToJsonLine() => JsonSerializer.Serialize(this, PcbaLlmRecord.SerializerOptions);
}

/// <summary>The records a dataset build produced: specialist and planner SFT records and the preference pairs.</summary>
public sealed record DatasetBuild(
    IReadOnlyList<PcbaLlmRecord> Specialist,
    IReadOnlyList<PcbaLlmRecord> Planner,
    IReadOnlyList<PreferencePair> PreferencePairs);

/// <summary>What a dataset build run did: its manifest, where it is (published only when every line validated), the files written and the problems.</summary>
public sealed record DatasetBuildOutcome(
    DatasetManifest Manifest,
    string ManifestPath,
    bool ManifestPublished,
    IReadOnlyList<string> WrittenFiles,
    IReadOnlyList<string> ValidationErrors);
