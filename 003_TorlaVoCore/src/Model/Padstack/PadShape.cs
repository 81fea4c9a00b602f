/*
 * Lists pad outline shapes with fixed numeric values 0 to 6.
 */
namespace TorlaVo.Core.Model.Padstack;

public enum PadShape
{
    Circle = 0,
    Rectangle = 1,
    Oval = 2,
    Trapezoid = 3,
    RoundRect = 4,
    ChamferedRect = 5,
    Custom = 6
}
