namespace TorlaVo.AI.Gateway;

/// <summary>
/// A model call answered without the replayable recording its run requires, so the answer may not
/// be used.
/// </summary>
public sealed class LlmRecordingMissingException : Exception
{
    public LlmRecordingMissingException(string message) : base(message)
    {
    }
}
