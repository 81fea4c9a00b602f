namespace TorlaVo.AI.Ir.Intent.Board;

/// <summary>
/// Grid-and-content geometry shared by the keep-in generator and the
/// auto-placer. Both layers compute the same physical box from these helpers.
/// </summary>
internal static class BoardRegionGridGeometry
{
    /// <summary>
    /// Sum of <c>(refDescriptorWidth + margin) × (refDescriptorHeight + margin)</c>
    /// over the block's parts present in <paramref name="extentByRef"/>. The unit is
    /// nm²; the result is also in nm². Lifted as a static helper so the keep-in
    /// gen and the auto-placer compute the SAME content area for the same input.
    /// </summary>
    internal static double BlockAreaNm2(
        IReadOnlyList<DesignPart> blockParts,
        IReadOnlyDictionary<string, (long Width, long Height)> extentByRef,
        long partMarginNm)
    {
        // Only argument nulls are rejected here; a null entry in blockParts is not checked.
        ArgumentNullException.ThrowIfNull(blockParts);
        ArgumentNullException.ThrowIfNull(extentByRef);

        var total = 0.0;
        foreach (var part in blockParts)
        {
            // Parts without a known extent add nothing, so a block with no extents sums to 0.
            if (!extentByRef.TryGetValue(part.RefDes, out var ext))
            {
                continue;
            }

            var w = ext.Width + partMarginNm;
            var h = ext.Height + partMarginNm;
            // The cast happens before multiplying so a large width times height cannot overflow
            // long. For example, (2000+500)×(1000+500) gives 3,750,000.
            total += (double)w * h;
        }

        return total;
    }

    /// <summary>
    /// Content-box geometry shared by both layers.
    /// <para>
    /// Each grid cell's side is <c>sqrt</c> of the summed area of the blocks
    /// assigned to it; each column's width is the max over its populated rows
    /// and each row's height is the max over its populated columns. Multi-block
    /// cells share one box.
    /// </para>
    /// <para>
    /// Auto-shrink rule: if the natural content box exceeds the summed block
    /// area, or does not fit inside the given rectangle, scale BOTH dimensions
    /// down proportionally. The box is centred in the given rectangle.
    /// </para>
    /// <para>
    /// Returns the content box plus a per-cell centre map keyed by
    /// <c>(gridRow, gridCol)</c>.
    /// </para>
    /// </summary>
    internal static (
        GridBox Content,
        IReadOnlyDictionary<(int Row, int Col), (long X, long Y)> CellCentres)
        ComputeContentBox(
            IReadOnlyList<BoardRegionAssignment> regions,
            Func<string, double> blockAreaNm2,
            double allBlocksContentAreaNm2,
            long left, long top, long width, long height)
    {
        ArgumentNullException.ThrowIfNull(regions);
        ArgumentNullException.ThrowIfNull(blockAreaNm2);

        // No blocks → produce a square content box centred on the reservation.
        if (regions.Count == 0)
        {
            // A non-zero natural side clamped to the reservation keeps the box
            // non-degenerate.
            var naturalSide = (long)Math.Sqrt(allBlocksContentAreaNm2);
            // The side is at least 1 but never larger than the smaller reservation side. The Min
            // is applied last, so the reservation bound wins over the lower bound of 1.
            naturalSide = Math.Min(
                Math.Max(naturalSide, 1L),
                Math.Min(width, height));
            var contentLeft = left + (width - naturalSide) / 2;
            var contentTop = top + (height - naturalSide) / 2;
            return (
                new GridBox(contentLeft, contentTop, naturalSide, naturalSide),
                new Dictionary<(int, int), (long, long)>());
        }

        // Authored grid indices may be sparse or negative. Sorting them and mapping each to a
        // dense 0-based index keeps the arrays compact and keeps cells in grid order.
        var distinctRows =
            regions.Select(r => r.GridRow).Distinct().Order().ToList();
        var distinctCols =
            regions.Select(r => r.GridCol).Distinct().Order().ToList();
        var rowIndex = distinctRows
            .Select((value, index) => (value, index))
            .ToDictionary(t => t.value, t => t.index);
        var colIndex = distinctCols
            .Select((value, index) => (value, index))
            .ToDictionary(t => t.value, t => t.index);

        var cellSides = new long[distinctRows.Count, distinctCols.Count];
        foreach (var cell in regions.GroupBy(r => (r.GridRow, r.GridCol)))
        {
            // Sum the per-block areas into one cell, then take the square root
            // as the cell side.
            var cellArea = cell.Sum(r => blockAreaNm2(r.BlockId));
            // Several blocks in one cell are summed first, so two 100-unit blocks give a side of
            // sqrt(200) ≈ 14, not 10+10.
            cellSides[rowIndex[cell.Key.GridRow], colIndex[cell.Key.GridCol]] =
                (long)Math.Sqrt(cellArea);
        }

        // Per-column extent = max over populated rows; per-row extent = max
        // over populated columns. Cells with no authored region attribute
        // nothing, so they don't pad the aggregate.
        var rowHeight = new long[distinctCols.Count];
        var colWidth = new long[distinctRows.Count];
        for (var r = 0; r < distinctRows.Count; r++)
        {
            for (var c = 0; c < distinctCols.Count; c++)
            {
                // rowHeight is indexed by column and holds that column's width. colWidth is
                // indexed by row and holds that row's height. Cells with no region stay 0 and
                // leave the max unchanged.
                rowHeight[c] = Math.Max(rowHeight[c], cellSides[r, c]);
                colWidth[r] = Math.Max(colWidth[r], cellSides[r, c]);
            }
        }

        var contentWidth = rowHeight.Sum();
        var contentHeight = colWidth.Sum();

        // Distinct stops a block listed in more than one region from being counted twice in the
        // target area.
        var contentArea = regions.Select(r => r.BlockId).Distinct().Sum(blockAreaNm2);

        // When the natural area EXCEEDS the summed block area, or the box does
        // not fit the given rectangle, scale BOTH dimensions down
        // proportionally.
        var naturalArea = (double)contentWidth * contentHeight;
        // The box only shrinks toward the block area and never grows. For example, a natural area
        // of 400 against a block area of 100 gives sqrt(0.25) = 0.5 per side.
        var sideScale = naturalArea > 0 && naturalArea > contentArea
            ? Math.Sqrt(contentArea / naturalArea)
            : 1.0;
        // The fit ratios use a divisor of at least 1, so an all-zero content size cannot divide by
        // zero. The smallest of the three factors wins.
        var sclientw = System.Math.Min(sideScale,
            System.Math.Min((double)width / Math.Max(contentWidth, 1L),
                            (double)height / Math.Max(contentHeight, 1L)));
        // The same factor is applied to every track so their proportions are kept. Truncation can
        // leave the sums slightly below the scaled size.
        if (sclientw < 1.0)
        {
            for (var c = 0; c < rowHeight.Length; c++)
            {
                rowHeight[c] = (long)(rowHeight[c] * sclientw);
            }
            for (var rIdx = 0; rIdx < colWidth.Length; rIdx++)
            {
                colWidth[rIdx] = (long)(colWidth[rIdx] * sclientw);
            }
            // The totals are recomputed from the truncated tracks so the box edges match the
            // centres computed below.
            contentWidth = rowHeight.Sum();
            contentHeight = colWidth.Sum();
        }

        // If the content is still wider than the rectangle, for example when the width is 0, the
        // offset goes negative and the box overhangs evenly on both sides.
        var contentLeftFinal = left + (width - contentWidth) / 2;
        var contentTopFinal = top + (height - contentHeight) / 2;

        // Cumulative pitches → cell centres.
        var colCentre = new long[distinctCols.Count];
        // Columns are laid out left to right starting at the content's left edge. Each centre sits
        // half a track past the running edge.
        var animationY = contentLeftFinal;
        for (var c = 0; c < rowHeight.Length; c++)
        {
            colCentre[c] = animationY + rowHeight[c] / 2;
            animationY += rowHeight[c];
        }

        var rowCentre = new long[distinctRows.Count];
        var anchorY = contentTopFinal;
        for (var r = 0; r < colWidth.Length; r++)
        {
            rowCentre[r] = anchorY + colWidth[r] / 2;
            anchorY += colWidth[r];
        }

        var cellCentres = new Dictionary<(int, int), (long, long)>();
        // Centres are produced only for authored cells, so empty grid positions have no entry.
        foreach (var key in regions.Select(r => (r.GridRow, r.GridCol)).Distinct())
        {
            cellCentres[key] = (colCentre[colIndex[key.GridCol]], rowCentre[rowIndex[key.GridRow]]);
        }

        return (
            new GridBox(contentLeftFinal, contentTopFinal, contentWidth, contentHeight),
            cellCentres);
    }

    /// <summary>
    /// Project a connector's declared edge into an anchor coordinate that lies
    /// just outside the given box, preserving the connector's rank along that
    /// edge and respecting the part's own extent + margin, then clamp it to the
    /// given bounds.
    /// </summary>
    internal static (long X, long Y) ConnectorEdgeAnchor(
        BoardEdge edge,
        int rankAlongEdge,
        int countOnEdge,
        GridBox box,
        long extentWidthNm,
        long extentHeightNm,
        long partMarginNm,
        long clampLeft,
        long clampTop,
        long clampRight,
        long clampBottom)
    {
        // Slot the connector's centre along the edge proportional to its rank.
        var fraction = (rankAlongEdge + 1d) / (countOnEdge + 1d);
        // The full extent plus margin is used as the offset from the box edge, not half of it.
        var clearanceX = extentWidthNm + partMarginNm;
        var clearanceY = extentHeightNm + partMarginNm;

        var ideal = edge switch
        {
            BoardEdge.North => (
                X: box.Left + (long)(box.Width * fraction),
                Y: box.Top - clearanceY),
            BoardEdge.South => (
                X: box.Left + (long)(box.Width * fraction),
                Y: box.Top + box.Height + clearanceY),
            BoardEdge.West => (
                X: box.Left - clearanceX,
                Y: box.Top + (long)(box.Height * fraction)),
            // Remaining case (east edge): slot the connector along the
            // north-south axis at the rank fraction.
            _ => (
                X: box.Left + box.Width + clearanceX,
                Y: box.Top + (long)(box.Height * fraction)),
        };

        // The "ideal" coordinate can fall outside the placeable area when the
        // box sits on or near a board edge. Clamp to the given bounds.
        return (
            System.Math.Clamp(ideal.X, clampLeft, clampRight),
            System.Math.Clamp(ideal.Y, clampTop, clampBottom));
    }

    /// <summary>
    /// Lightweight x/y/w/h carrier that is allocation-less (record struct) and
    /// structurally equal.
    /// </summary>
    internal readonly record struct GridBox(long Left, long Top, long Width, long Height);
}
