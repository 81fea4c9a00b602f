using System.Text.Json;

namespace TorlaVo.KiCad.Engineering;

/// <summary>One edit of a batch: a catalog operation name and its JSON arguments object.</summary>
public sealed record DesignEditOperation(string Operation, JsonElement Arguments);
