using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

/// <summary>
/// The command and arguments that start this program as the stdio MCP test server.
/// </summary>
public sealed record CompanionTestServerLaunch(string Command, IReadOnlyList<string> Arguments)
{
    public static CompanionTestServerLaunch Locate()
    {
        var process = Environment.ProcessPath;
        if (string.IsNullOrEmpty(process) || !File.Exists(process))
            throw new PluginException("The Companion program could not be located to start the test server.");
        // Under the dotnet host the program is the entry assembly, passed as the first argument.
        if (Path.GetFileNameWithoutExtension(process).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
        {
            var assembly = System.Reflection.Assembly.GetEntryAssembly()?.Location;
            if (string.IsNullOrEmpty(assembly))
                throw new PluginException("The Companion program could not be located to start the test server.");
            return new(process, [assembly, "--mcp-test-server"]);
        }
        return new(process, ["--mcp-test-server"]);
    }
}
