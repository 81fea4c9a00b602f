using TorlaVo.AI.Specialists;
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

        await Console.Error.WriteLineAsync(Usage);
        return 1;
    }
}
