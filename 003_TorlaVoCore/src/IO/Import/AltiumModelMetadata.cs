/*
 * Two immutable records hold 3D model metadata and component body placement for Altium import, and
 * both compare by value.
 */
using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.IO.Import;

internal sealed record AltiumModelRecord(
    string Name,
    string Id,
    bool IsEmbedded,
    double RotationX,
    double RotationY,
    double RotationZ,
    double ZOffset,
    int Checksum);

/// <summary>
/// Position is split into a Vector2L plane point and a separate long Z, while every rotation is a
/// double.
/// </summary>
internal sealed record AltiumComponentBodyRecord(
    int Component,
    string ModelName,
    string ModelId,
    bool IsEmbedded,
    Vector2L ModelPosition,
    long ModelPositionZ,
    double ModelRotationX,
    double ModelRotationY,
    double ModelRotationZ,
    double BodyRotation,
    double BodyOpacity,
    int BodyProjection);
