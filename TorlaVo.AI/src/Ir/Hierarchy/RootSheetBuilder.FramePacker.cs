namespace TorlaVo.AI.Ir.Hierarchy;

public static partial class RootSheetBuilder
{
    sealed partial class FramePacker
    {
        /// <summary>
        /// The lowest y a box of the column at <paramref name="x"/> may reach: the frame's inset
        /// bottom, or above the title block (by the same inset) when the column's box width runs
        /// over it.
        /// </summary>
        long ColumnBottom(long x)
        {
            var bottom = _frame.Bottom - FrameInset;
            if (_titleBlock.Width > 0 && _titleBlock.Height > 0
                && x < _titleBlock.Right && x + SheetBoxWidth > _titleBlock.Left)
                bottom = Math.Min(bottom, _titleBlock.Top - FrameInset);
            return bottom;
        }
    }
}
