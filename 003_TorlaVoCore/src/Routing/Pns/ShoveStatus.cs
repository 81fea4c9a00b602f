using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;

namespace TorlaVo.Core.Routing.Pns;

/// <summary>Outcome of a shove attempt.</summary>
public enum ShoveStatus { Success, ShoveFailed, FallbackWalkaround }
