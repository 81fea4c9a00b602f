namespace TorlaVo.Specification.Transport;

/// <summary>
/// One newline-delimited frame of a circuit research stream: progress text, interim findings, or
/// the final circuit record (kind "result", which ends the stream).
/// </summary>
public sealed record SpecificationCircuitStreamFrame(
    int Sequence,
    string Kind,
    string Activity,
    SpecificationCircuitProgress? Findings,
    SpecificationCircuitRecord? Result)
{
    /// <summary>Checks that the frame is numbered within the stream limit and carries what its kind names.</summary>
    public void Validate()
    {
        if (Sequence is < 1 or > SpecificationCircuitStreamProtocol.MaximumFrames || Activity is null || Activity.Length > 4000 ||
            Kind switch
            {
                "activity" => Activity.Length == 0 || Findings is not null || Result is not null,
                "findings" => Findings is null || Result is not null,
                "result" => Result is null,
                _ => true,
            })
            throw new InvalidDataException("The research stream frame is invalid.");
    }
}

/// <summary>
/// One newline-delimited frame of a durable research stream: progress text, interim findings, a
/// retained checkpoint, or the terminal view (kind "paused" or "complete").
/// </summary>
public sealed record SpecificationResearchStreamFrame(
    int Sequence,
    string Kind,
    string Activity,
    SpecificationCircuitProgress? Findings,
    SpecificationResearchCheckpointIdentity? Checkpoint,
    SpecificationResearchCheckpointView? Result)
{
    /// <summary>Checks that the frame is numbered within the stream limit and carries what its kind names.</summary>
    public void Validate()
    {
        if (Sequence is < 1 or > SpecificationResearchStreamProtocol.MaximumFrames || Activity is null || Activity.Length > 4000 ||
            Kind switch
            {
                "activity" => Activity.Length == 0 || Findings is not null || Checkpoint is not null || Result is not null,
                "findings" => Findings is null || Checkpoint is not null || Result is not null,
                "checkpoint" => Checkpoint is null || Result is not null,
                "paused" or "complete" => Result is null,
                _ => true,
            })
            throw new InvalidDataException("The research stream frame is invalid.");
    }
}
