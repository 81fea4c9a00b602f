namespace TorlaVo.Core.Rendering;

/// <summary>The frame a <see cref="SchematicHierarchyTextPose"/>'s text is rendered in.</summary>
public sealed record SchematicHierarchyTextRenderFrame;
