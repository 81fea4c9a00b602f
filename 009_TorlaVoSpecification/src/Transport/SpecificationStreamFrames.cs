namespace TorlaVo.Specification.Transport;

/// <summary>
/// One newline-delimited frame of a circuit research stream: progress text, interim findings, and,
/// in the frame of kind "result" that ends the stream, the final circuit record.
/// </summary>
public sealed record SpecificationCircuitStreamFrame(
    int Sequence,
    string Kind,
    string Activity,
    SpecificationCircuitProgress? Findings,
    SpecificationCircuitRecord? Result)
{
    /// <summary>Checks that the frame is numbered within the stream limit, names its kind, and carries a result when it ends the stream.</summary>
    public void Validate()
    {
        if (Sequence is < 1 or > SpecificationCircuitStreamProtocol.MaximumFrames || string.IsNullOrWhiteSpace(Kind) || Kind.Length > 40 ||
            Activity is null || Activity.Length > 4000 || Kind == "result" && Result is null)
            throw new InvalidDataException("The research stream frame is invalid.");
    }
}

/// <summary>
/// One newline-delimited frame of a durable research stream: progress text, interim findings, a
/// retained checkpoint, and, in the terminal frame of kind "paused" or "complete", the research view.
/// </summary>
public sealed record SpecificationResearchStreamFrame(
    int Sequence,
    string Kind,
    string Activity,
    SpecificationCircuitProgress? Findings,
    SpecificationResearchCheckpointIdentity? Checkpoint,
    SpecificationResearchCheckpointView? Result)
{
    /// <summary>Checks that the frame is numbered within the stream limit, names its kind, and carries a result when it ends the stream.</summary>
    public void Validate()
    {
        if (Sequence is < 1 or > SpecificationResearchStreamProtocol.MaximumFrames || string.IsNullOrWhiteSpace(Kind) || Kind.Length > 40 ||
            Activity is null || Activity.Length > 4000 || Kind is "paused" or "complete" && Result is null)
            throw new InvalidDataException("The research stream frame is invalid.");
    }
}
