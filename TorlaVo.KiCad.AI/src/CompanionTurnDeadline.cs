/*
 * Limits active work to a time budget by pairing a stopwatch with a linked cancellation source
 * whose timer is cleared while paused and re-armed with the unspent remainder on resume. Pauses
 * nest: only the outermost pause stops the clock, and only disposing the last scope restarts it.
 * One lock guards the count, stopwatch and disposed flag.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace TorlaVo.KiCad.AI;

/// <summary>
/// Budgets active work time; time spent while paused does not count against the budget.
/// </summary>
internal sealed class CompanionTurnDeadline : IDisposable
{
    private readonly object _gate = new();
    private readonly TimeSpan _budget;
    private readonly Stopwatch _activeTime = Stopwatch.StartNew();
    private readonly CancellationTokenSource _timeout;
    private int _pauseCount;
    private bool _disposed;

    public CancellationToken Token { get; }

    public CompanionTurnDeadline(TimeSpan activeBudget, CancellationToken external)
    {
        if (activeBudget <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(activeBudget));
        _budget = activeBudget;
        _timeout = CancellationTokenSource.CreateLinkedTokenSource(external);
        Token = _timeout.Token;
        _timeout.CancelAfter(activeBudget);
    }

    public void Cancel() => _timeout.Cancel();

    public IDisposable Pause()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            Token.ThrowIfCancellationRequested();
            // A first pause is refused once active time has reached the budget, even if the timer
            // has not fired yet.
            if (_pauseCount == 0 && _activeTime.Elapsed >= _budget)
                throw new OperationCanceledException(Token);
            if (_pauseCount++ == 0)
            {
                _activeTime.Stop();
                _timeout.CancelAfter(Timeout.InfiniteTimeSpan);
            }
            return new PauseScope(this);
        }
    }

    private void Resume()
    {
        lock (_gate)
        {
            // Only the last outstanding scope resumes; after cancellation or disposal the clock
            // stays stopped.
            if (_disposed || --_pauseCount != 0 || Token.IsCancellationRequested)
                return;
            TimeSpan remaining = _budget - _activeTime.Elapsed;
            _activeTime.Start();
            // Example: a 10 s budget with 7 s spent re-arms the timer for 3 s, and overspent time
            // is clamped to zero so cancellation fires at once.
            _timeout.CancelAfter(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            _activeTime.Stop();
        }
        try
        {
            _timeout.Cancel();
        }
        finally
        {
            _timeout.Dispose();
        }
    }

    private sealed class PauseScope : IDisposable
    {
        private CompanionTurnDeadline? _owner;

        public PauseScope(CompanionTurnDeadline owner) => _owner = owner;

        public void Dispose()
        {
            // The exchange ensures that disposing a scope twice resumes only once.
            Interlocked.Exchange(ref _owner, null)?.Resume();
        }
    }
}
