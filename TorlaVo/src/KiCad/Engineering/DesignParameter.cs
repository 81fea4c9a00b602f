namespace TorlaVo.KiCad.Engineering;

/// <summary>One row of a component's properties table: its group (such as "Basic Properties" or "Fields"), name and value text.</summary>
public sealed record DesignParameter(string Group, string Name, string Value);
