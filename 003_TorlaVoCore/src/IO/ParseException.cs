namespace TorlaVo.Core.IO;

/// <summary>
/// A KiCad file could not be read; <see cref="Line"/> is the 1-based line of the fault (0 when unknown).
/// </summary>
public sealed class ParseException : Exception
{
    public int Line { get; }

    public ParseException(string message, int line = 0)
        : base(line > 0 ? $"{message} (line {line})" : message)
    {
        Line = line;
    }
}
