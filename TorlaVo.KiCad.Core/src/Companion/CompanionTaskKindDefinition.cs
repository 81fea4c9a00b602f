namespace TorlaVo.KiCad.Core.Companion;

/// <summary>
/// One selectable task kind: its stable id, display name and a one-line description.
/// </summary>
public sealed record CompanionTaskKindDefinition(string Id, string DisplayName, string Description);
