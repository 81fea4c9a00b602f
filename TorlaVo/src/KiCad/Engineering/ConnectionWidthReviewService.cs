/*
 * Turns a KiCad DRC connection-width finding into a review of one zone. Create checks the evidence
 * and picks the zone. It reads the reported layer from the description's trailing parentheses and
 * both widths from its text, then searches that zone's saved fill on that layer for chords whose
 * length matches the rounded actual width. Each filled ring goes through ScanPolygon, which
 * buckets vertices in a grid sized by the minimum width, pairs nearby vertices and keeps a pair
 * only when the CandidatePolygon tests agree it spans copper. The candidate list, duplicate set
 * and work counter are shared across rings, so the caps bound the whole search.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.KiCad.Core.Checklists;
using Paths = System.Collections.Generic.List<TorlaVo.Core.Geometry.Vector2L>;
namespace TorlaVo.KiCad.Engineering;
/// <summary>
/// Bounded KiCad-independent neck proof over exact saved copper and the reported width.
/// </summary>
public static class ConnectionWidthReviewService
{
 /// <summary>
 /// Cap on spans reported across all rings of the zone; ScanPolygon stops with a limitation when it
 /// is reached.
 /// </summary>
 public const int MaximumCandidates=32;
 /// <summary>
 /// Polygon and total point counts are checked before scanning; the work budget is shared by pair
 /// checks and boundary walks during it.
 /// </summary>
 const int MaximumPoints=150_000,MaximumPolygons=2048,MaximumWork=5_000_000;
 const long MaximumCoordinate=1_000_000_000_000;
 /// <summary>
 /// Extracts both widths in millimetres; the 50 ms timeout and the 4096-character check below bound
 /// matching cost.
 /// </summary>
 static readonly Regex Widths=new("minimum connection width (?<minimum>[0-9]*\\.?[0-9]+) mm; actual (?<actual>[0-9]*\\.?[0-9]+) mm",RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(50));
 public static ConnectionWidthReview? Create(Board board,CheckEvidence evidence,CrossProbeTarget clicked)
 {
  // Only non-excluded KiCad connection_width findings whose targets include the clicked item with
  // a parseable, non-empty UUID are reviewed; anything else yields null.
  if(evidence.Source!="KiCad DRC" || evidence.RuleId!="connection_width" || evidence.Excluded || !evidence.Targets.Contains(clicked) || !Guid.TryParse(clicked.BoardItemUuid,out Guid clickedId) || clickedId==Guid.Empty) return null;
  // Take(2) is enough to tell a unique id from a repeated one; a repeated or missing id gives
  // null.
  var selected=Items(board).Where(item=>item.Id==clickedId).Take(2).ToArray();
  if(selected.Length!=1) return null;
  Zone? zone=selected[0] as Zone;
  if(zone==null)
  {
   // When the clicked item is not a zone, the zone is sought among all parseable target ids; ids
   // matching more than one board item are dropped, and exactly one surviving zone is required.
   var ids=evidence.Targets.Select(t=>Guid.TryParse(t.BoardItemUuid,out Guid id)?id:Guid.Empty).Where(id=>id!=Guid.Empty).Distinct().ToArray();
   var zones=Items(board).Where(item=>Array.IndexOf(ids,item.Id)>=0).GroupBy(item=>item.Id).Where(group=>group.Count()==1).Select(group=>group.Single()).OfType<Zone>().Take(2).ToArray();
   if(zones.Length!=1) return null;
   zone=zones[0];
  }
  string description=evidence.Description;
  // Prefers the board's net for the zone's code, then the clicked target's net name, then an empty
  // string.
  string net=board.Nets.GetByCode(zone.NetCode)?.Name ?? clicked.NetName ?? "";
  LayerId? layer=ResolveLayer(board,zone,description,out string layerName);
  double? minimum=null,actual=null;
  double scale=0;
  if(description.Length<=4096)
  {
   Match match=Widths.Match(description);
   // Widths are kept only if finite, the minimum is in (0, 100] mm and the actual width is
   // strictly below the minimum; otherwise both stay null.
   if(match.Success && double.TryParse(match.Groups["minimum"].Value,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out double parsedMinimum) && double.TryParse(match.Groups["actual"].Value,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out double parsedActual) && double.IsFinite(parsedMinimum) && double.IsFinite(parsedActual) && parsedMinimum>0 && parsedMinimum<=100 && parsedActual>0 && parsedActual<parsedMinimum)
   {
    minimum=parsedMinimum; actual=parsedActual;
    // Tolerance is half a unit in the last printed decimal of the actual width, in the units of
    // the million-per-millimetre conversion below: "0.12" has 2 places, giving 500000×0.01 = 5000;
    // an integer gives 500000; Math.Max keeps it at least 1.
    string actualText=match.Groups["actual"].Value; int places=actualText.Contains('.') ? actualText.Length-actualText.IndexOf('.')-1 : 0;
    scale=Math.Max(1,500000*Math.Pow(10,-places));
   }
  }
  // Refusals are checked in this order; each returns the zone, whatever layer and widths were
  // read, no candidates and a reason, so the first failing check decides the message.
  if(evidence.OmittedItemCount>0) return new ConnectionWidthReview(zone.Id,layer,layerName,net,description,minimum,actual,[],"Native contributing items were omitted; reliable neck association is unavailable.");
  if(layer==null) return new ConnectionWidthReview(zone.Id,null,layerName,net,description,minimum,actual,[],"The reported copper layer is unavailable or ambiguous; the native neck location was not exported.");
  if(minimum==null || actual==null) return new ConnectionWidthReview(zone.Id,layer,layerName,net,description,null,null,[],"Reported widths could not be read safely; the native neck location was not exported.");
  if(board.SourceRecoveries.Count>0) return new ConnectionWidthReview(zone.Id,layer,layerName,net,description,minimum,actual,[],"The saved board required parser recovery; neck reconstruction is unavailable.");
  if(!zone.FilledPolygons.TryGetValue(layer.Value,out var savedPolygons) || savedPolygons.Count==0) return new ConnectionWidthReview(zone.Id,layer,layerName,net,description,minimum,actual,[],"No saved copper fill exists on the reported layer; the native neck location was not exported.");
  // The sum is taken in long so a huge point count cannot overflow int before the comparison.
  if(savedPolygons.Count>MaximumPolygons || savedPolygons.Sum(polygon=>(long)polygon.Count)>MaximumPoints) return new ConnectionWidthReview(zone.Id,layer,layerName,net,description,minimum,actual,[],"Saved-copper candidate search exceeds the preview limit; the native neck location was not exported.");
  var candidates=new List<ConnectionWidthSpan>();
  var seen=new HashSet<ConnectionWidthSpan>();
  // The minimum width is rounded up to internal units, with a floor of 1. It serves as both the
  // grid cell size and the exclusive upper bound on a span; 0.2 mm gives 200000.
  long limit=Math.Max(1,(long)Math.Ceiling(minimum.Value*1_000_000));
  double measured=actual.Value*1_000_000;
  int work=0;
  foreach(Paths savedPolygon in savedPolygons)
  {
   // A failing ring ends the search, but the candidates already found are still returned with its
   // limitation.
   if(!ScanPolygon(savedPolygon,limit,measured,scale,candidates,seen,ref work,out string? limitation)) return new ConnectionWidthReview(zone.Id,layer,layerName,net,description,minimum,actual,candidates.ToArray(),limitation);
  }
  return new ConnectionWidthReview(zone.Id,layer,layerName,net,description,minimum,actual,candidates.ToArray(),candidates.Count==0 ? "No saved-fill span matched this rounded native width; the native neck location was not exported." : "Saved-copper candidates match the reported width; native marker identity and combined-copper geometry were not exported.");
 }
 /// <summary>
 /// Takes the text between the last '(' and a ')' that ends the description, e.g. "(F.Cu)" gives
 /// "F.Cu". Returns the single copper layer whose standard or board-defined name equals it, only if
 /// the zone uses that layer. layerName keeps the text even when null is returned.
 /// </summary>
 static LayerId? ResolveLayer(Board board,Zone zone,string description,out string layerName)
 {
  layerName="";
  int split=description.LastIndexOf('(');
  if(split<0 || !description.EndsWith(')')) return null;
  layerName=description[(split+1)..^1];
  string reported=layerName;
  var matches=Enum.GetValues<LayerId>().Where(layer=>layer.IsCopperLayer() && (LayerNameMap.GetLayerName(layer)==reported || (board.LayerDescriptors.TryGetValue(layer,out LayerDescriptor? descriptor) && descriptor.Name==reported))).ToArray();
  return matches.Length==1 && zone.Layers.Contains(matches[0]) ? matches[0] : null;
 }
 /// <summary>
 /// Yields every top-level item, footprints included, and then each footprint's pads, zones,
 /// graphics and property texts, so an id is matched at either level.
 /// </summary>
 static IEnumerable<BoardItem> Items(Board board)
 {
  foreach(IEnumerable<BoardItem> collection in new IEnumerable<BoardItem>[]{board.Tracks,board.Arcs,board.Vias,board.Zones,board.Shapes,board.Texts,board.TextBoxes,board.Dimensions,board.Images,board.Barcodes,board.Tables,board.Points,board.Targets,board.Generators,board.Groups,board.Footprints})
   foreach(BoardItem item in collection) yield return item;
  foreach(Footprint footprint in board.Footprints)
  foreach(BoardItem item in footprint.Pads.Concat<BoardItem>(footprint.Zones).Concat(footprint.Graphics).Concat(footprint.PropertyTexts))
   yield return item;
 }
 /// <summary>
 /// Appends matched spans to output and seen; returns false with a limitation when the ring is
 /// unusable or a cap is hit, leaving earlier spans in output.
 /// </summary>
 static bool ScanPolygon(Paths saved,long limit,double measured,double tolerance,List<ConnectionWidthSpan> output,HashSet<ConnectionWidthSpan> seen,ref int work,out string? limitation)
 {
  limitation=null;
  // Drops consecutive repeated points and a closing point equal to the first, so wrapped indexes
  // never form zero-length edges.
  Vector2L[] preserved=saved.Where((point,index)=>index==0 || point!=saved[index-1]).ToArray();
  if(preserved.Length>1 && preserved[0]==preserved[^1]) preserved=preserved[..^1];
  // Fewer than three distinct points, or a coordinate beyond ±10^12, rejects the ring.
  if(preserved.Length<3 || preserved.Any(point=>Math.Abs((double)point.X)>1_000_000_000_000 || Math.Abs((double)point.Y)>1_000_000_000_000))
  {
   limitation="Invalid saved fill prevents complete neck reconstruction.";
   return false;
  }
  // The sum of (x2−x1)(y2+y1) over the edges is minus twice the signed area; zero means the ring
  // encloses nothing.
  double doubledArea=0;
  for(int index=0;index<preserved.Length;index++)
  {
   Vector2L point=preserved[index],next=preserved[(index+1)%preserved.Length];
   doubledArea+=((double)next.X-point.X)*((double)next.Y+point.Y);
  }
  if(doubledArea==0)
  {
   limitation="Degenerate saved fill prevents complete neck reconstruction.";
   return false;
  }
  // Reversing rings with a positive sum gives every ring the same winding before the sign-based
  // corner tests run.
  if(doubledArea>0) Array.Reverse(preserved);
  // Buckets vertex indexes into square cells of side limit, so two vertices closer than limit
  // share a cell or sit in adjacent ones.
  var grid=new Dictionary<(long x,long y),List<int>>();
  var vertices=new Dictionary<Vector2L,List<int>>();
  // Each undirected edge, keyed with endpoints ordered by X then Y, gets +1 when walked in that
  // order and −1 when walked back, so an edge walked out and back nets 0.
  var balances=new Dictionary<(Vector2L first,Vector2L second),int>();
  for(int index=0;index<preserved.Length;index++)
  {
   Vector2L point=preserved[index];
   (long x,long y)=(Cell(point.X,limit),Cell(point.Y,limit));
   if(!grid.TryGetValue((x,y),out var group)) grid[(x,y)]=group=[];
   group.Add(index);
   if(!vertices.TryGetValue(point,out var duplicates)) vertices[point]=duplicates=[];
   duplicates.Add(index);
   Vector2L after=preserved[(index+1)%preserved.Length];
   bool rising=point.X<after.X || (point.X==after.X && point.Y<after.Y);
   (Vector2L first,Vector2L second) edge=rising ? (point,after) : (after,point);
   balances.TryGetValue(edge,out int balance);
   balances[edge]=balance+(rising ? 1 : -1);
  }
  // More than 16 occurrences of one point rejects the ring, which bounds the loops in Next and
  // Previous.
  if(vertices.Values.Any(group=>group.Count>16))
  {
   limitation="Ambiguous saved-fill fracture points prevent bounded neck reconstruction.";
   return false;
  }
  var polygon=new CandidatePolygon(preserved,vertices,balances,limit);
  var seenPoints=new HashSet<int>();
  // Only unconsumed vertices whose previous-to-next chord is not locally inside, as at reflex
  // corners, are tried as span starts.
  for(int index=0;index<preserved.Length;index++)
   if(!seenPoints.Contains(index) && !polygon.LocallyInside((index+preserved.Length-1)%preserved.Length,(index+1)%preserved.Length))
   {
    Vector2L point=preserved[index];
    long cellX=Cell(point.X,limit),cellY=Cell(point.Y,limit);
    // Searches the 3×3 cells around the start and stops once a span consumes it.
    for(long x=cellX-1;x<=cellX+1 && !seenPoints.Contains(index);x++)
     for(long y=cellY-1;y<=cellY+1;y++)
      if(grid.TryGetValue((x,y),out var indexes))
      {
       foreach(int otherIndex in indexes)
       {
        // Each candidate pair costs one unit of the shared budget, as does each step of the
        // geometry tests.
        if(++work>MaximumWork)
        {
         limitation="Saved-copper candidate search reached its work limit; additional locations may be unavailable.";
         return false;
        }
        // Each pair is tried once, from its lower index; adjacent vertices (including last with
        // index 0) and consumed vertices are skipped.
        if(otherIndex<=index+1 || (index==0 && otherIndex==preserved.Length-1) || seenPoints.Contains(otherIndex)) continue;
        double dx=(double)point.X-preserved[otherIndex].X,dy=(double)point.Y-preserved[otherIndex].Y;
        double width=Math.Sqrt(dx*dx+dy*dy);
        // A span must be shorter than the minimum and within tolerance of the reported width. It
        // must also be locally inside at both ends, have substantial boundary on both sides, and
        // lie inside the copper without crossing a real edge.
        if(width<=0 || width>=limit || Math.Abs(width-measured)>tolerance || !polygon.LocallyInside(index,otherIndex) || !polygon.LocallyInside(otherIndex,index) || !polygon.Substantial(index,otherIndex,ref work) || !polygon.Substantial(otherIndex,index,ref work) || !polygon.InteriorSpan(index,otherIndex,ref work)) continue;
        Vector2L next=preserved[otherIndex];
        // Ordering the endpoints makes the same span, found from either end or another ring,
        // compare equal in seen.
        var span=point.X<next.X || (point.X==next.X && point.Y<next.Y) ? new ConnectionWidthSpan(point,next) : new ConnectionWidthSpan(next,point);
        if(!seen.Add(span)) continue;
        output.Add(span);
        // Consuming both endpoints and their ring neighbours keeps one neck from yielding several
        // nearly identical spans.
        foreach(int consumed in new[]{index,otherIndex})
        {
         seenPoints.Add(consumed);
         seenPoints.Add((consumed+1)%preserved.Length);
         seenPoints.Add((consumed+preserved.Length-1)%preserved.Length);
        }
        if(output.Count>=MaximumCandidates)
        {
         limitation="Saved-copper candidate count reached the preview limit; additional locations may be unavailable.";
         return false;
        }
        // At most one span per start vertex; the y loop then breaks below and the x loop's
        // condition ends.
        break;
       }
       if(seenPoints.Contains(index)) break;
      }
   }
  // The geometry tests return false instead of stopping the scan when the budget runs out, so
  // exhaustion is caught here.
  if(work>MaximumWork)
  {
   limitation="Saved-copper candidate search reached its work limit; additional locations may be unavailable.";
   return false;
  }
  return true;
 }
 /// <summary>
 /// Floors for negative values too: Cell(-1,10) is -1 and Cell(-10,10) is -1, where plain division
 /// would give 0 and -1.
 /// </summary>
 static long Cell(long value,long size)=>value/size-(value<0 && value%size!=0 ? 1 : 0);
 /// <summary>
 /// Ring view for the span tests. Next and Previous step across repeated points, and edgeBalance
 /// tells out-and-back edges from real boundary.
 /// </summary>
 sealed class CandidatePolygon
 {
  readonly Vector2L[] points;
  readonly Dictionary<Vector2L,List<int>> duplicates;
  readonly Dictionary<(Vector2L first,Vector2L second),int> edgeBalance;
  readonly long limit;
  public CandidatePolygon(Vector2L[] points,Dictionary<Vector2L,List<int>> duplicates,Dictionary<(Vector2L first,Vector2L second),int> edgeBalance,long limit)
  {this.points=points;this.duplicates=duplicates;this.edgeBalance=edgeBalance;this.limit=limit;}
  /// <summary>
  /// At a repeated point, if this occurrence leads along a horizontal edge into the point preceding
  /// another occurrence, the walk jumps past that other occurrence, skipping the out-and-back pair;
  /// otherwise it takes the plain next index.
  /// </summary>
  int Next(int index)
  {
   foreach(int other in duplicates[points[index]])
   {
    if(other==index) continue;
    if(points[(index+1)%points.Length]==points[(other+points.Length-1)%points.Length] && points[index].Y==points[(index+1)%points.Length].Y)
     return (other+1)%points.Length;
   }
   return (index+1)%points.Length;
  }
  /// <summary>
  /// Mirror of Next for walking backward.
  /// </summary>
  int Previous(int index)
  {
   foreach(int other in duplicates[points[index]])
   {
    if(other==index) continue;
    if(points[(index+points.Length-1)%points.Length]==points[(other+1)%points.Length] && points[index].Y==points[(index+points.Length-1)%points.Length].Y)
     return (other+points.Length-1)%points.Length;
   }
   return (index+points.Length-1)%points.Length;
  }
  /// <summary>
  /// Negated cross product of the turn a→b→c; its sign tells on which side of the line through a
  /// and b the point c lies.
  /// </summary>
  static double Area(Vector2L a,Vector2L b,Vector2L c)=>((double)b.Y-a.Y)*((double)c.X-b.X)-((double)b.X-a.X)*((double)c.Y-b.Y);
  /// <summary>
  /// The sign of the corner at first picks the test: for one turn direction second must be on the
  /// inner side of both neighbouring edges, for the other on the inner side of at least one.
  /// </summary>
  public bool LocallyInside(int first,int second)
  {
   Vector2L point=points[first],other=points[second],next=points[Next(first)],previous=points[Previous(first)];
   return Area(previous,point,next)<0
    ? Area(point,other,next)>=0 && Area(point,previous,other)>=0
    : Area(point,other,previous)<0 || Area(point,next,other)<0;
  }
  /// <summary>
  /// Walks the boundary from first in each direction until it reaches second's point or returns to
  /// first. Before meeting second, the walk must stray more than limit from first in both X and Y,
  /// possibly at different points. With limit 200000, reaching second while staying within 200000
  /// in Y fails.
  /// </summary>
  public bool Substantial(int first,int second,ref int work)
  {
   foreach(int direction in new[]{1,-1})
   {
    int current=direction>0 ? Next(first) : Previous(first);
    bool beyondX=false;
    bool beyondY=false;
    int guard=0;
    while(points[current]!=points[second] && points[current]!=points[first] && guard<points.Length && !(beyondX && beyondY))
    {
     if(++work>MaximumWork) return false;
     beyondX|=Math.Abs((double)points[current].X-points[first].X)>limit;
     beyondY|=Math.Abs((double)points[current].Y-points[first].Y)>limit;
     current=direction>0 ? Next(current) : Previous(current);
     guard++;
    }
    // Fails when the step guard runs out or the walk stops at second before going beyond limit on
    // both axes; returning to first passes.
    if(guard>=points.Length || (points[current]!=points[first] && !(beyondX && beyondY))) return false;
   }
   return true;
  }
  /// <summary>
  /// Requires the chord's midpoint to lie inside the ring by even-odd ray casting, and the chord
  /// not to cross any edge with nonzero balance.
  /// </summary>
  public bool InteriorSpan(int first,int second,ref int work)
  {
   Vector2L a=points[first],b=points[second];
   double px=((double)a.X+b.X)/2,py=((double)a.Y+b.Y)/2;
   bool parity=false;
   for(int index=0;index<points.Length;index++)
   {
    if(++work>MaximumWork) return false;
    Vector2L u=points[index],v=points[(index+1)%points.Length];
    // Toggles parity when a ray from the midpoint toward +X crosses edge u→v; the strict Y
    // comparison counts a vertex on the ray once.
    if(u.Y>py!=v.Y>py && px<((double)v.X-u.X)*(py-u.Y)/((double)v.Y-u.Y)+u.X) parity=!parity;
    // A cheap bounding-box overlap test filters edges before the exact crossing test.
    if(Math.Max(a.X,b.X)>=Math.Min(u.X,v.X) && Math.Max(u.X,v.X)>=Math.Min(a.X,b.X) && Math.Max(a.Y,b.Y)>=Math.Min(u.Y,v.Y) && Math.Max(u.Y,v.Y)>=Math.Min(a.Y,b.Y))
    {
     var edge=u.X<v.X || (u.X==v.X && u.Y<v.Y) ? (u,v) : (v,u);
     // Only a proper crossing rejects: each segment's endpoints must lie strictly on opposite
     // sides of the other, so touching or collinear contact and balanced edges are ignored.
     if(edgeBalance[edge]!=0 && Math.Sign(Area(a,b,u))*Math.Sign(Area(a,b,v))<0 && Math.Sign(Area(u,v,a))*Math.Sign(Area(u,v,b))<0) return false;
    }
   }
   return parity;
  }
 }
}
