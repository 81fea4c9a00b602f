/*
 * Holds a pass or fail outcome with findings; the factories give no findings on pass and exactly
 * one on fail.
 */
using System;
using System.Collections.Generic;

namespace TorlaVo.Simulation;

public sealed record SpiceStubValidationResult(bool Passed, IReadOnlyList<string> Findings)
{
    internal static SpiceStubValidationResult Pass() => new(true, Array.Empty<string>());

    internal static SpiceStubValidationResult Fail(string finding) => new(false, new[] { finding });
}
