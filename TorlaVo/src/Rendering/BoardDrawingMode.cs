/*
 * Two board drawing modes; Filled, numbered zero, is the default.
 */
namespace TorlaVo.Rendering;

internal enum BoardDrawingMode
{
    Filled,
    Outline
}
