/*
 * Keeps the confirmed power requirements as indented JSON at a fixed file name inside one workflow
 * directory. Load deserializes the file and then checks the priority ordering, and Save creates
 * the directory before writing. I/O, access and JSON failures come back as
 * PowerRequirementsException wrapping the original error.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.Core.Power.Requirements;

/// <summary>Reads and writes a workflow's <c>power-requirements.json</c> (camelCase, enums by name).</summary>
public sealed class PowerRequirementsStore
{
    public const string FileName = "power-requirements.json";

    /// <summary>
    /// Reading ignores key casing, so hand-edited keys such as "Rails" still bind.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public PowerRequirementsStore(string workflowDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workflowDirectory);
        FilePath = Path.Combine(workflowDirectory, FileName);
    }

    public string FilePath { get; }

    public bool Exists => File.Exists(FilePath);

    public PowerRequirements Load()
    {
        try
        {
            // A file whose whole content is the JSON literal null deserializes to null and is
            // refused here. A missing "priorities" key keeps the default ordering from the
            // property initializer.
            var requirements = JsonSerializer.Deserialize<PowerRequirements>(File.ReadAllText(FilePath), s_json)
                ?? throw new PowerRequirementsException("the file holds no requirements.");
            // Validate throws PowerRequirementsException itself, and the catch filter below does
            // not match that type, so its message reaches the caller unwrapped.
            requirements.Priorities.Validate();
            return requirements;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new PowerRequirementsException(ex.Message, ex);
        }
    }

    public void Save(PowerRequirements requirements)
    {
        ArgumentNullException.ThrowIfNull(requirements);
        try
        {
            // Creating the directory first lets Save work in a workflow folder that does not exist
            // yet.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(requirements, s_json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new PowerRequirementsException(ex.Message, ex);
        }
    }
}
