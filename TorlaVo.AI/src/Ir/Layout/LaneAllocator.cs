namespace TorlaVo.AI.Ir.Layout;

/// <summary>Assign vertical lanes top-down in declaration order with a minimum gap between lanes.</summary>
public sealed class LaneAllocator
{
    private readonly long _topY;
    private readonly long _laneGapIu;
    private readonly long _maxColumnHeightIu;

    public LaneAllocator(long topY, long laneGapIu, long maxColumnHeightIu = long.MaxValue)
    {
        _topY = topY;
        _laneGapIu = laneGapIu;
        _maxColumnHeightIu = maxColumnHeightIu;
    }

    public IReadOnlyList<Lane> Allocate(IReadOnlyList<LaneRequest> requests)
    {
        List<Lane> lanes = new List<Lane>(requests.Count);
        int column = 0;
        int indexInColumn = 0;
        long nextTopY = _topY;
        for (int i = 0;
 i < requests.Count;
 i++)
        {
            long above = requests[i].AboveIu;
            long below = requests[i].BelowIu;
            // The first lane in a column sits directly at the top; later lanes add the gap below
            // the previous lane.
            long headerY = indexInColumn == 0 ? nextTopY + above : nextTopY + _laneGapIu + above;
            // An explicit column only moves forward, so a request for an earlier column stays in
            // the current one.
            if (requests[i].Column is { } explicitColumn && explicitColumn > column)
            {
                column = explicitColumn;
                indexInColumn = 0;
                nextTopY = _topY;
                headerY = nextTopY + above;
            }
            // Overflow to a new column when this block's bounding box would exceed the height cap
            // (first lane in a fresh column is never overflowed — a lone huge block stays put).
            if (requests[i].Column is null && indexInColumn > 0 && headerY + below - _topY > _maxColumnHeightIu)
            {
                column++;
                indexInColumn = 0;
                nextTopY = _topY;
                headerY = nextTopY + above;
            }
            long preferredTopY = headerY;
            headerY = LayoutGrid.SnapCoord(headerY);
            // Headers land on odd grid multiples: a snap to 25400 (two steps) becomes 38100.
            if ((headerY / LayoutGrid.Step) % 2 == 0)
            {
                headerY += LayoutGrid.Step;
            }
            // AlignY is used unsnapped and only when it is not above the preferred position, so
            // lanes never move up into the lane above.
            if (requests[i].AlignY is { } alignY && alignY >= preferredTopY)
            {
                headerY = alignY;
            }
            lanes.Add(new Lane(requests[i].HeaderRefDes, requests[i].PinKey, headerY, column));
            // The next lane is measured from the final header, including any alignment shift.
            nextTopY = headerY + below;
            indexInColumn++;
        }
        return lanes;
    }
}
