#nullable enable
using TorlaVo.AI.Ir;
using TorlaVo.Core.Erc;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Acceptance.Schematic;

/// <summary>
/// Functional product-output acceptance: the design is proven correct only if
/// KiCad's OWN compiler sees it the way we intended. Exports the compiled schematic's
/// netlist through <c>kicad-cli sch export netlist --format kicadsexpr</c> and compares
/// the pin→net map against the IR.
/// </summary>
public static class SchematicNetlistRoundTrip
{
    /// <summary>
    /// Runs the KiCad round-trip. Returns null when kicad-cli is unavailable (the
    /// caller records a skip — never a silent pass). A failed export yields a result
    /// with no compared pins and the failure as its single finding.
    /// </summary>
    public static async System.Threading.Tasks.Task<NetlistRoundTripResult?> RunAsync(
        TorlaVo.AI.Ir.BoardDesign design, TorlaVo.Core.Model.Schematic.Schematic sch,
        string schematicPath, System.Threading.CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(sch);
        ArgumentNullException.ThrowIfNull(schematicPath);

        var cli = TorlaVo.AI.Acceptance.Board.KicadCliBoardOracle.LocateKicadCli();
        if (cli is null) return null;

        // The exported netlist is written beside the schematic, e.g. board.kicad_sch gives
        // board.roundtrip.net, and overwrites any earlier export of that name.
        var outPath = Path.ChangeExtension(schematicPath, ".roundtrip.net");
        var psi = new System.Diagnostics.ProcessStartInfo(cli)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
        };
        // ArgumentList passes each argument separately, so paths with spaces need no quoting.
        foreach (var a in new[] { "sch", "export", "netlist", "--format", "kicadsexpr", "-o", outPath, schematicPath })
            psi.ArgumentList.Add(a);

        using var p = System.Diagnostics.Process.Start(psi)
            ?? throw new System.InvalidOperationException("kicad-cli did not start.");
        // Both streams are drained concurrently before waiting for exit, so a full stderr or
        // stdout pipe cannot stall the child process.
        var stderr = p.StandardError.ReadToEndAsync(ct);
        var stdout = p.StandardOutput.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct).ConfigureAwait(false);
        var err = await stderr.ConfigureAwait(false);
        await stdout.ConfigureAwait(false);

        // A missing output file counts as failure even on exit code 0; the result reports zero
        // compared pins so it cannot read as a pass.
        if (p.ExitCode != 0 || !File.Exists(outPath))
        {
            return new NetlistRoundTripResult(0,
            [
                $"kicad-cli sch export netlist failed ({p.ExitCode}): {err.Trim()}"
            ]);
        }

        var exported = await File.ReadAllTextAsync(outPath, ct).ConfigureAwait(false);
        return Compare(design, sch, KicadNetlistReader.ReadPinNets(exported));
    }

    /// <summary>
    /// Compares KiCad's imported pin→net map to the IR. A short: two pins the IR puts on
    /// different nets that KiCad joined into one net. An open: two pins the IR ties on one
    /// net that KiCad left on different nets. Only pins present in both maps are compared.
    /// </summary>
    public static NetlistRoundTripResult Compare(
        TorlaVo.AI.Ir.BoardDesign design,
        TorlaVo.Core.Model.Schematic.Schematic sch,
        IReadOnlyDictionary<(string Ref, string Pad), string> exported)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(sch);
        ArgumentNullException.ThrowIfNull(exported);

        // Map each placed pin's name to its number through the compiled sheet's net graph.
        var pinToNumber = new Dictionary<(string Ref, string Name), string>();
        // A pin appearing on several nets keeps the number from the last net visited.
        foreach (var net in SchematicNetGraph.Build(sch).Nets.Values)
            foreach (var p in net.Pins)
                pinToNumber[(p.Symbol.Reference, p.LibPin.Name)] = p.LibPin.Number;

        var defined = new Dictionary<(string Ref, string Pad), string>();
        // Parts whose designator starts with '#' are excluded from the comparison.
        foreach (var part in design.Parts.Where(p => !p.RefDes.StartsWith('#')))
        {
            foreach (var (pinRef, net) in part.PinNets)
            {
                // Pins not found by name on the sheet are taken as already being numbers.
                var number = pinToNumber.TryGetValue((part.RefDes, pinRef), out var n) ? n : pinRef;
                // Two pin names that resolve to the same number collapse into one key, the later
                // net winning.
                defined[(part.RefDes, number)] = net;
            }
        }

        // Ordinal ordering makes the finding list deterministic across runs.
        var keys = defined.Keys
            .Where(exported.ContainsKey)
            .OrderBy(k => k.Item1, StringComparer.Ordinal)
            .ThenBy(k => k.Item2, StringComparer.Ordinal)
            .ToList();

        var findings = new List<string>();
        // Every pair of common pins is compared, so n pins cost n(n-1)/2 checks; 100 pins give
        // 4950 comparisons.
        for (var a = 0; a < keys.Count; a++)
        {
            for (var b = a + 1; b < keys.Count; b++)
            {
                var irSame = defined[keys[a]] == defined[keys[b]];
                var kicadSame = exported[keys[a]] == exported[keys[b]];
                // Net names are never compared directly, only whether each side groups the pair
                // together, so KiCad may rename nets freely.
                if (irSame == kicadSame) continue;
                var ka = keys[a].Item1 + ":" + keys[a].Item2;
                var kb = keys[b].Item1 + ":" + keys[b].Item2;
                findings.Add(kicadSame
                    ? $"short: {ka} ({defined[keys[a]]}) and {kb} ({defined[keys[b]]}) are one net in KiCad ('{exported[keys[a]]}')"
                    : $"open: {ka} and {kb} should share '{defined[keys[a]]}' but KiCad has '{exported[keys[a]]}' and '{exported[keys[b]]}'");
            }
        }
        return new NetlistRoundTripResult(keys.Count, findings);
    }
}
