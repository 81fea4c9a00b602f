using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.Routing.Pns;

/// <summary>The kind of item a hit represents.</summary>
public enum PnsObstacleKind { Pad, Via, LockedTrack }
