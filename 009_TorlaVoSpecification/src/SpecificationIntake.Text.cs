using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.Specification;

public static partial class SpecificationIntake
{
    /// <summary>
    /// JSON conventions of intake requests, replies and reviews: camelCase members and enum values,
    /// with null members left out when writing.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = CreateJsonOptions();

    /// <summary>Rejects text that is missing, blank or longer than the given number of characters.</summary>
    public static void RequireText(string? value, int maximum, string name)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximum)
            throw new ArgumentException($"{name} needs 1 to {maximum} characters of text.", name);
    }

    private static JsonSerializerOptions CreateJsonOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
