namespace TorlaVo.AI.Specialists;

/// <summary>Reports recorded-session script content that cannot be used, optionally with the location of
/// the failure.</summary>
public sealed class RecordedSessionScriptException : Exception
{
    /// <summary>The line number of the failure, or <c>null</c> when no line applies.</summary>
    public long? LineNumber
    {
        get;
    }

    /// <summary>The byte position within <see cref="LineNumber"/>'s line, or <c>null</c> when no line
    /// applies.</summary>
    public long? BytePositionInLine
    {
        get;
    }

    /// <summary>Creates a diagnostic that carries only a message.</summary>
    public RecordedSessionScriptException(string message) : base(message)
    {
    }

    /// <summary>Creates the location-bearing form of this diagnostic.</summary>
    public RecordedSessionScriptException(string message, long? lineNumber, long? bytePositionInLine, Exception innerException)
        : base(message, innerException)
    {
        // The line number and byte position may each be null, independently of the inner
        // exception.
        LineNumber = lineNumber;
        BytePositionInLine = bytePositionInLine;
    }
}

/// <summary>One recorded specialist turn: a user prompt paired with the reply and tool calls recorded for
/// it.</summary>
public sealed class RecordedSessionTurn
{
    /// <summary>
    /// The constructor is internal, so turns are created only within this assembly. The lists are
    /// stored as given, without copying.
    /// </summary>
    internal RecordedSessionTurn(string user, IReadOnlyList<string> expectedTools, string cannedReply, IReadOnlyList<RecordedToolCall> cannedToolCalls)
    {
        User = user;
        ExpectedTools = expectedTools;
        CannedReply = cannedReply;
        CannedToolCalls = cannedToolCalls;
    }

    /// <summary>The user prompt for this turn.</summary>
    public string User
    {
        get;
    }

    /// <summary>The tools this turn is expected to invoke, by name.</summary>
    public IReadOnlyList<string> ExpectedTools
    {
        get;
    }

    /// <summary>The recorded reply for this turn.</summary>
    public string CannedReply
    {
        get;
    }

    /// <summary>The recorded function calls for this turn.</summary>
    public IReadOnlyList<RecordedToolCall> CannedToolCalls
    {
        get;
    }
}
