using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;

namespace TorlaVo.Core.Rendering;

/// <summary>The package body of one footprint on a board side, as the box its body outline fills.</summary>
public sealed record PcbFootprintBodyEnvelope(Footprint Footprint, Box2L Bounds);
