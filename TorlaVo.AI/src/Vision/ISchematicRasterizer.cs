/*
 * Renders a schematic, optionally scoped by an instance path, to PNG bytes.
 */
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Vision;

public interface ISchematicRasterizer
{
    byte[] RenderPng(Schematic schematic, string? instancePath = null);
}
