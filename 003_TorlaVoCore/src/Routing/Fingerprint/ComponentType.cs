/*
 * Broad component categories with implicit values from Resistor at 0 to Other at 10.
 */
namespace TorlaVo.Core.Routing.Fingerprint;

/// <summary>Broad category of a component.</summary>
public enum ComponentType
{
    Resistor,
    Capacitor,
    Inductor,
    Diode,
    Transistor,
    Crystal,
    IntegratedCircuit,
    Connector,
    Antenna,
    TestPoint,
    Other
}
