/*
 * Serializes the enum type argument as lowercase snake_case strings and also accepts integer
 * values when reading.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.AI.Models;

internal sealed class SnakeCaseEnumConverter<T>() : JsonStringEnumConverter<T>(JsonNamingPolicy.SnakeCaseLower, true) where T : struct, Enum;
