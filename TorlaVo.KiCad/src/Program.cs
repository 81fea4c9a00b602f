/*
 * Entry point that chooses a mode from the command-line arguments. It can install a prepared
 * update, run an MCP test server, print the current KiCad project, or start the Avalonia desktop
 * app with the chosen editor kind and preview flag. The two helper modes are checked first and
 * report results through ExitCode: 2 for bad arguments and 1 for failure.
 */
using Avalonia;
using Avalonia.Themes.Fluent;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

public static class Program
{
	public static EditorKind Editor { get; private set; } = EditorKind.Pcb;
	public static bool Preview { get; private set; }

	[STAThread]
	public static void Main(string[] args)
	{
		if (args.Contains("--install-update", StringComparer.Ordinal))
		{
			// The update flag must be the first of exactly two arguments, and the second is passed
			// to the installer; "--install-update" given alone or followed by extra arguments
			// exits with 2.
			if (args.Length != 2 || args[0] != "--install-update")
			{
				Environment.ExitCode = 2;
				return;
			}
			try
			{
				// Any exception other than OutOfMemoryException is reduced to a general message
				// and exit code 1.
				Environment.ExitCode = AddInUpdateInstaller.RunHelperAsync(args[1]).GetAwaiter().GetResult().Success ? 0 : 1;
			}
			catch (Exception ex) when (ex is not OutOfMemoryException)
			{
				Console.Error.WriteLine("The prepared update could not be installed. Reopen Companion to review its status.");
				Environment.ExitCode = 1;
			}
			return;
		}
		if (args.Contains("--mcp-test-server", StringComparer.Ordinal))
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("The MCP test server accepts only --mcp-test-server.");
				Environment.ExitCode = 2;
				return;
			}
			try { CompanionMcpTestServer.RunAsync().GetAwaiter().GetResult(); }
			catch (Exception ex) when (ex is not OutOfMemoryException)
			{
				Console.Error.WriteLine("The MCP test server stopped because its protocol session failed.");
				Environment.ExitCode = 1;
			}
			return;
		}
		// These flags match anywhere in args, and the editor stays PCB unless "schematic" is
		// present.
		if (args.Contains("schematic")) Editor = EditorKind.Schematic;
		Preview = args.Contains("--preview");

		if (args.Contains("--probe-project"))
		{
			// Only PluginException is caught and reported; other exceptions propagate.
			try { Console.WriteLine(new KicadIpc("").CurrentProject(Editor)); }
			catch (PluginException ex) { Console.Error.WriteLine(ex.Message); Environment.ExitCode = 1; }
			return;
		}

		BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
	}

	public static AppBuilder BuildAvaloniaApp() =>
		AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont();
}

public sealed class App : Avalonia.Application
{
	public override void Initialize()
	{
		Styles.Add(new FluentTheme());
		UiIcons.Install(Styles);
		CompanionMarkdown.Install(this);
	}

	public override void OnFrameworkInitializationCompleted()
	{
		if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
		{
			// Preview mode passes a new Settings instance, otherwise null, and the third argument
			// is the inverse of the preview flag.
			desktop.MainWindow = new MainWindow(Program.Editor, Program.Preview ? new Settings() : null, !Program.Preview);
		}

		base.OnFrameworkInitializationCompleted();
	}
}
