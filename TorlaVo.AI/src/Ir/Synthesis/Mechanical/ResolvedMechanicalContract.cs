/*
 * Holds the outcome of resolving a mechanical contract in one immutable object: a content hash, a
 * datum id and origin, two flags for where the datum applies, a geometry tolerance, and lists of
 * contours, anchors, holes and keepouts. All of it is set once in the constructor.
 */
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Layout;

namespace TorlaVo.AI.Ir.Synthesis.Mechanical;

public sealed class ResolvedMechanicalContract
{
	/// <summary>
	/// Stores each argument as given, with no checks, so callers inside the assembly must supply
	/// exactly one outer contour for OuterContour to work.
	/// </summary>
	internal ResolvedMechanicalContract(
		string contentHash,
		string datumId,
		Vector2L datumOrigin,
		bool useDatumForFabricationOutputs,
		bool useDatumForGrid,
		long geometryTolerance,
		IReadOnlyList<ResolvedMechanicalContour> contours,
		IReadOnlyList<FixedPlacement> anchors,
		IReadOnlyList<ResolvedMechanicalHole> holes,
		IReadOnlyList<ResolvedMechanicalKeepout> keepouts)
	{
		ContentHash = contentHash;
		DatumId = datumId;
		DatumOrigin = datumOrigin;
		UseDatumForFabricationOutputs = useDatumForFabricationOutputs;
		UseDatumForGrid = useDatumForGrid;
		GeometryTolerance = geometryTolerance;
		Contours = contours;
		Anchors = anchors;
		Holes = holes;
		Keepouts = keepouts;
	}

	public string ContentHash { get; }
	public string DatumId { get; }
	public Vector2L DatumOrigin { get; }
	public bool UseDatumForFabricationOutputs { get; }
	public bool UseDatumForGrid { get; }
	public long GeometryTolerance { get; }
	public IReadOnlyList<ResolvedMechanicalContour> Contours { get; }
	public IReadOnlyList<FixedPlacement> Anchors { get; }
	public IReadOnlyList<ResolvedMechanicalHole> Holes { get; }
	public IReadOnlyList<ResolvedMechanicalKeepout> Keepouts { get; }

	/// <summary>
	/// Single throws InvalidOperationException when no contour or more than one contour has the
	/// Outer role. The list is searched again on every access.
	/// </summary>
	public ResolvedMechanicalContour OuterContour => Contours.Single(contour => contour.Role == MechanicalContourRole.Outer);
}
