namespace TorlaVo.KiCad;

public sealed partial class LibraryLocalWhereUsedPanel
{
    /// <summary>
    /// Source and revision scope can change only for a bound component while no read runs; a read
    /// needs a chosen source; cancel only while reading; paging only within a loaded snapshot.
    /// </summary>
    private void RefreshControls()
    {
        bool bound = BoundContext();
        _source.IsEnabled = bound && !IsBusy;
        _allRevisions.IsEnabled = bound && !IsBusy && _revisionId is not null;
        _refresh.IsEnabled = bound && !IsBusy && Source() is not null;
        _cancel.IsEnabled = IsBusy;
        int total = CurrentSnapshot?.Occurrences.Count ?? 0;
        _previous.IsEnabled = !IsBusy && CurrentSnapshot is not null && _rowPage > 0;
        _next.IsEnabled = !IsBusy && CurrentSnapshot is not null && (_rowPage + 1) * OccurrencesPerPage < total;
    }
}
