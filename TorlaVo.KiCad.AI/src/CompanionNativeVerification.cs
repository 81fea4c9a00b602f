/*
 * Declares immutable records for a native verification run, with its checks, inputs and message,
 * and for one command-line run's exit code, output and timeout and output-limit flags.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Server;

namespace TorlaVo.KiCad.AI;

#pragma warning disable MCPDIAG003
#pragma warning disable MCPDIAG004

public sealed record CompanionNativeVerification(
    Guid RunId,
    string Status,
    bool Passed,
    bool InputStable,
    string Version,
    IReadOnlyList<CompanionNativeCheck> Checks,
    IReadOnlyList<CompanionNativeInput> Inputs,
    string Message,
    string ScopeNote)
{
    /// <summary>
    /// Starts null; only code in this assembly can set it after construction.
    /// </summary>
    public string? SummaryHandle { get; internal set; }
}

internal sealed record NativeCliResult(
    int? ExitCode,
    string Output,
    bool TimedOut = false,
    bool OutputLimited = false);
