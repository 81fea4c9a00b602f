using System.Collections.Generic;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.Routing.Rules;

/// <summary>
/// Read/search-only bridge to the host board's existing spatial index.  Rules use only
/// this query and never receive a mutable <c>Board</c> or edit history.
/// </summary>
public interface IBoardSpatialIndex
{
    /// <summary>
    /// Tracks on excludeNetCode are skipped, and paddingNm widens the search around the segment.
    /// </summary>
    IEnumerable<Track> NearbyTracks(LayerId layer, Vector2L segStart, Vector2L segEnd, long paddingNm, int excludeNetCode);
}
