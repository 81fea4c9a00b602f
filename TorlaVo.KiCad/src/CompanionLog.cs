using System.Diagnostics;

namespace TorlaVo.KiCad;

/// <summary>Diagnostics for failures the companion deliberately continues past.</summary>
public static class CompanionLog
{
    public static void Write(string context, Exception error) =>
        Trace.TraceWarning("{0}: {1}: {2}", context, error.GetType().Name, error.Message);
}
