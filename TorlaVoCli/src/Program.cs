using TorlaVo.AI.Benchmark;
using TorlaVo.AI.Configuration;
using TorlaVo.AI.Services;
using TorlaVo.AI.Specialists;
using TorlaVo.AI.Telemetry;
using TorlaVo.AI.Specification;

namespace TorlaVo.Cli;

/// <summary>
/// The start of torlavo-cli: the source-page render worker first (the renderer relaunches this
/// process with its worker argument), then the library's command-line runners.
/// </summary>
public static class Program
{
    private const string Usage = "usage: torlavo-cli sch loop-eval|specialist <id>|specialist-eval [options]";

    public static async Task<int> Main(string[] args)
    {
        if (SpecificationSourceRenderWorker.TryRun(args) is { } workerExit)
            return workerExit;

        // Each runner takes the arguments after its command and writes to the console itself.
        if (args is ["sch", "specialist", .. var specialistArgs])
            return await SpecialistCliRunner.RunAsync(specialistArgs, Console.Out, Console.Error);
        if (args is ["sch", "specialist-eval", .. var evalArgs])
            return await SpecialistEvalCliRunner.RunAsync(evalArgs, Console.Out, Console.Error);
        if (args is ["sch", "loop-eval", .. var loopArgs])
            return await LoopEvalAsync(loopArgs);

        await Console.Error.WriteLineAsync(Usage);
        return 1;
    }

    /// <summary>
    /// The composition root of <c>sch loop-eval</c>: the configured provider (settings.json, or
    /// TORLAVO_AI_KEY / TORLAVO_AI_ENDPOINT) answers through the gateway: the planner on the
    /// settings' planner route (pcb-assist-planner when unset), the reviewer (specialist) on the
    /// route under eval, both spending one ledger of the sweep's budget.
    /// </summary>
    private static async Task<int> LoopEvalAsync(string[] args)
    {
        var (exitCode, options) = LoopEvalCliRunner.Parse(args, Console.Out, Console.Error);
        if (options is null)
            return exitCode ?? 1;
        AiProviderSettings settings = new AiSettingsStore().Load();
        string apiKey = settings.ResolveApiKey();
        if (apiKey.Length == 0 || string.IsNullOrWhiteSpace(settings.Endpoint))
        {
            await Console.Error.WriteLineAsync("Error: sch loop-eval needs a configured AI provider (set TORLAVO_AI_KEY and TORLAVO_AI_ENDPOINT).");
            return 1;
        }
        string runId = "loop-eval-" + Guid.NewGuid().ToString("N");
        var ledger = new TokenLedger(options.Budget);
        return await LoopEvalCliRunner.RunAsync(
            options,
            role => GatewayChatSender.Create(role == "planner" ? settings.PlannerRoute ?? "pcb-assist-planner" : options.Route, settings.Endpoint!, apiKey, ledger, "loop-eval", runId),
            ledger, pricing: null, runId, Console.Out, Console.Error);
    }
}
