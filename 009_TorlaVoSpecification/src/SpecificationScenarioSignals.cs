/*
 * Checks a behavior scenario of a main track and parallel tracks, each a list of visits through a
 * flow, plus signals that carry a value from a path followed in one track to an input of a visit
 * in another. The constructor validates visits, each track's flow and every signal link before any
 * evaluation. Evaluate, Departure and Resolve call one another recursively. They share two caches
 * keyed by track id and visit index: the stored departure judgements and the set of departures
 * still being computed.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorlaVo.Specification;

public sealed class SpecificationScenarioSignals
{
    readonly SpecificationBehaviorScenario _scenario;
    readonly Dictionary<string, SpecificationScenarioTrack> _tracks;
    /// <summary>
    /// Departure judgements keyed by track id and the index of the visit being left; each key is
    /// stored at most once and never cleared.
    /// </summary>
    readonly Dictionary<(string TrackId, int VisitIndex), SpecificationGuardResult> _departures = new();
    /// <summary>
    /// Keys whose departure is still being evaluated further up the call stack; meeting one again
    /// means the signals depend on each other in a cycle.
    /// </summary>
    readonly HashSet<(string TrackId, int VisitIndex)> _evaluating = new();

    public SpecificationScenarioSignals(SpecificationBehaviorScenario scenario)
    {
        _scenario = scenario;
        scenario.ValidateVisits();
        // The scenario's own flow and visits become the track "main" starting at zero seconds;
        // ToDictionary throws if a parallel track reuses an id, including "main".
        _tracks = new[] { new SpecificationScenarioTrack("main", scenario.Flow.Title, 0m, scenario.Flow, scenario.Visits) }
            .Concat(scenario.ParallelTracks ?? System.Array.Empty<SpecificationScenarioTrack>())
            .ToDictionary(track => track.Id, System.StringComparer.Ordinal);
        foreach (var track in _tracks.Values) SpecificationFlowConditions.Validate(track.Flow);
        // Links are checked after every track is in the dictionary, since each link must name two
        // existing tracks.
        ValidateLinks();
    }

    void ValidateLinks()
    {
        var links = _scenario.Signals ?? System.Array.Empty<SpecificationScenarioSignal>();
        // The delay must be unknown or from 0 to 3,600,000,000 seconds (1,000,000 hours), and no
        // two links may feed the same input of the same visit. A null entry makes Any return true
        // before the Select calls below can dereference it.
        if (links.Count > 128 || links.Any(link => link is null ||
                string.IsNullOrWhiteSpace(link.Id) ||
                link.Id.Length > 100 || link.Id.Any(character =>
                    !char.IsAsciiLetterOrDigit(character) && character != '-') ||
                string.IsNullOrWhiteSpace(link.Title) ||
                link.Title.Length > 240 ||
                link.SourceTrackId == link.TargetTrackId ||
                link.DelaySeconds is < 0 or > 3600000000m) ||
            links.Select(link => link.Id).Distinct(System.StringComparer.Ordinal).Count() != links.Count ||
            links.Select(link => (link.TargetTrackId, link.TargetVisitIndex, link.InputId)).Distinct().Count() != links.Count)
        {
            throw new System.ArgumentException("Use at most 128 named signals between different tracks, with one sender per receiving input and visit and a nonnegative delay up to 1,000,000 hours or unknown.");
        }
        foreach (var link in links)
        {
            // A sending visit needs a next visit, so with four source visits only indexes 0 to 2
            // can send. The path into that next visit must be the named sending path, and the
            // receiving visit must still be at the named step.
            if (link.SourceTrackId is null || link.TargetTrackId is null ||
                !_tracks.TryGetValue(link.SourceTrackId, out var source) ||
                !_tracks.TryGetValue(link.TargetTrackId, out var target) ||
                link.SourceVisitIndex < 0 || link.SourceVisitIndex >= source.Visits.Count - 1 ||
                link.TargetVisitIndex < 0 || link.TargetVisitIndex >= target.Visits.Count ||
                source.Visits[link.SourceVisitIndex + 1].ViaPathId != link.SourcePathId ||
                target.Visits[link.TargetVisitIndex].StepId != link.TargetStepId)
            {
                throw new System.ArgumentException("Each signal needs a followed sending path and an existing receiving visit in another track. Remove its link before removing that path or visit.");
            }

            // A null value passes the range test because relational patterns never match null;
            // switch inputs otherwise accept only 0 or 1.
            var input = target.Flow.Inputs?.SingleOrDefault(input => input.Id == link.InputId);
            if (input is null || input.Kind == "elapsed" ||
                link.Value is < -1000000000000m or > 1000000000000m ||
                input.Kind == "switch" && link.Value is not null and not decimal.Zero and not decimal.One)
            {
                throw new System.ArgumentException("Choose a receiving number or yes/no input and a compatible value, or leave the signal value unknown.");
            }
            if (target.Visits[link.TargetVisitIndex].Inputs?.Any(value => value.InputId == link.InputId) == true)
            {
                throw new System.ArgumentException("A receiving input cannot also have a manual value. Clear the manual value before linking it.");
            }
        }
    }

    public IReadOnlyList<SpecificationScenarioSignalResult> Inspect() =>
        (_scenario.Signals ?? System.Array.Empty<SpecificationScenarioSignal>()).Select(Resolve).ToArray();

    /// <summary>
    /// Returns a message for the first departure that cannot be followed, in one track or in all
    /// tracks when trackId is null, or null when none is blocked; the last visit has no departure,
    /// so the loop stops before it.
    /// </summary>
    public string? TraversalIssue(string? trackId = null)
    {
        foreach (var track in _tracks.Values.Where(track => trackId is null || track.Id == trackId))
            for (var index = 0; index < track.Visits.Count - 1; index++)
            {
                var guard = Departure(track.Id, index);
                if (!guard.CanFollow) return $"{track.Title}, visit {index + 1}: {guard.Summary}. {string.Join(" ", guard.Conditions.Select(condition => condition.Description))} Revisit the inputs or undo the path before keeping this scenario.";
            }
        return null;
    }

    public SpecificationGuardResult Evaluate(string trackId, int visitIndex, SpecificationFlowTransition path)
    {
        var track = _tracks[trackId];
        // The path can be any outgoing path of the visit's step, not only the one recorded on the
        // next visit.
        if (visitIndex < 0 || visitIndex >= track.Visits.Count ||
            !track.Flow.Transitions.Contains(path) || path.From != track.Visits[visitIndex].StepId)
        {
            throw new System.ArgumentException("Choose an outgoing path from this track and visit.");
        }
        // A visit counts only if the departure before it could be followed; this walks back
        // through the track, with Departure caching each step.
        if (visitIndex > 0 && !Departure(trackId, visitIndex - 1).CanFollow)
            return Unknown("An earlier path in this track is no longer available.");
        var visit = track.Visits[visitIndex];
        var signals = (_scenario.Signals ?? System.Array.Empty<SpecificationScenarioSignal>())
            .Where(link => link.TargetTrackId == trackId && link.TargetVisitIndex == visitIndex)
            .Select(Resolve).ToArray();
        // Signal values replace manual values for the same input, and evaluation runs on a copy of
        // the visit, leaving the stored visit unchanged.
        var values = (visit.Inputs ?? System.Array.Empty<SpecificationScenarioInputValue>())
            .Where(value => signals.All(signal => signal.Signal.InputId != value.InputId))
            .Concat(signals.Select(signal => new SpecificationScenarioInputValue(signal.Signal.InputId, signal.Value)))
            .ToArray();
        var result = SpecificationFlowConditions.EvaluateValidated(track.Flow, path, visit with { Inputs = values });
        // Pairs each result condition with the path condition at the same position and appends the
        // title and status of the signal feeding that input.
        return result with
        {
            Conditions = result.Conditions.Select((condition, index) =>
                signals.SingleOrDefault(signal => signal.Signal.InputId == path.Conditions[index].InputId) is { } signal
                    ? condition with { Description = $"{condition.Description} · signal {signal.Signal.Title}: {signal.Status}" }
                    : condition).ToArray()
        };
    }

    SpecificationGuardResult Departure(string trackId, int visitIndex)
    {
        var key = (trackId, visitIndex);
        if (_departures.TryGetValue(key, out var result)) return result;
        // Re-entering a key returns Unknown instead of recursing forever; that result is not
        // cached, but the outer departure built from it is.
        if (!_evaluating.Add(key)) return Unknown("Circular signal dependency: no sending departure can be established first.");
        try
        {
            var track = _tracks[trackId];
            // The path judged is the one recorded on the next visit, so visitIndex must be below
            // the last visit.
            var path = track.Flow.Transitions.Single(path => path.Id == track.Visits[visitIndex + 1].ViaPathId);
            var guard = Evaluate(trackId, visitIndex, path);
            _departures[key] = guard;
            return guard;
        }
        finally { _evaluating.Remove(key); }
    }

    SpecificationScenarioSignalResult Resolve(SpecificationScenarioSignal link)
    {
        var source = _tracks[link.SourceTrackId!];
        var target = _tracks[link.TargetTrackId!];
        // Example: a source starting at 0 with dwells 10 and 20 sends from its second visit at 30;
        // a delay of 5 arrives at 35, on time for a receiving visit ending at 40. Any unknown
        // start, dwell or delay makes the lifted sums null.
        var sent = End(source, link.SourceVisitIndex);
        var due = End(target, link.TargetVisitIndex);
        var arrives = sent + link.DelaySeconds;
        string sender = $"{source.Title} · visit {link.SourceVisitIndex + 1} · " +
            source.Flow.Transitions.Single(path => path.Id == source.Visits[link.SourceVisitIndex + 1].ViaPathId).Trigger;
        string receiver = $"{target.Title} · visit {link.TargetVisitIndex + 1} · " +
            target.Flow.Inputs!.Single(input => input.Id == link.InputId).Title;
        string? status = null;
        // Statuses are tested in order and the first match wins; the circular case is recognised
        // from the description text written by Unknown.
        var sendDeparture = Departure(source.Id, link.SourceVisitIndex);
        if (!sendDeparture.CanFollow)
            status = sendDeparture.Conditions.Any(condition => condition.Description.Contains("Circular signal dependency", System.StringComparison.Ordinal))
                ? "Circular signal dependency: no sending departure can be established first."
                : "Sender unavailable: inspect its conditions and earlier signal dependencies.";
        else if (arrives is null || due is null) status = "Delivery unresolved: enter sending and receiving timing and a delay.";
        else if (arrives > due) status = "Arrives after the receiving visit samples its input.";
        else if (link.Value is null) status = "Delivered value is unknown.";
        // The value is passed on only when no status was set, so blocked, unresolved or late
        // signals deliver unknown.
        return new(link, sender, receiver, sent, arrives, due,
            status is null ? link.Value : null,
            status ?? "Available at the receiving departure; retained until this visit samples it.");
    }

    /// <summary>
    /// Returns when the visit ends: track start plus the dwell of every visit up to and including
    /// visitIndex.
    /// </summary>
    static decimal? End(SpecificationScenarioTrack track, int visitIndex)
    {
        decimal? seconds = track.StartSeconds;
        for (var index = 0; index <= visitIndex; index++)
            seconds += track.Visits[index].DwellSeconds;
        return seconds;
    }

    /// <summary>
    /// Builds a guard result whose overall state and single condition are both Unknown.
    /// </summary>
    static SpecificationGuardResult Unknown(string description) => new(SpecificationConditionState.Unknown,
        [new(SpecificationConditionState.Unknown, description)]);
}
