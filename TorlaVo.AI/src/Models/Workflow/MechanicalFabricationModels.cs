/*
 * Declares the mechanical fabrication enums. Each is serialized to JSON by member name through
 * JsonStringEnumConverter, so renaming a member changes the text written and read.
 */
using System.Text.Json.Serialization;

namespace TorlaVo.AI.Models.Workflow;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MechanicalProductMode
{
    SingleBoard,
    Panel
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MechanicalUnits
{
    /// <summary>
    /// Millimetres is the only member, so it is also the default value.
    /// </summary>
    Millimetres
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MechanicalAxisConvention
{
    XRightYDown
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MechanicalContourRole
{
    Outer,
    Cutout
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MechanicalPrimitiveKind
{
    Line,
    Arc,
    Circle
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MechanicalHoleShape
{
    Circle,
    Slot
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MechanicalHolePlating
{
    NonPlated,
    Plated
}
