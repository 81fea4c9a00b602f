// Stand-in for the KiCad editor's IPC API server, for running TorlaVo Companion as KiCad launches
// it: see stubs/KiCad/launch and README.
using System.Security.Cryptography;
using KiCadStandIn;

var options = new Dictionary<string, string>();
string? folder = null;
for (var i = 0; i < args.Length; i++)
{
	if (args[i].StartsWith("--", StringComparison.Ordinal) && i + 1 < args.Length) options[args[i][2..]] = args[++i];
	else folder = args[i];
}
if (folder is null)
{
	Console.Error.WriteLine("usage: KiCadStandIn <project folder or .kicad_pro> [--editor pcb|schematic] [--socket ipc:///tmp/x.sock]\n"
		+ "                    [--token T] [--version 10.0.4] [--select all|none|R1,R2]");
	return 2;
}
try
{
	var project = new OpenProject(folder);
	var mode = options.GetValueOrDefault("editor", "pcb") == "schematic" ? EditorMode.Schematic : EditorMode.Pcb;
	var token = options.GetValueOrDefault("token") ?? Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
	var socket = options.GetValueOrDefault("socket") ?? $"ipc://{Path.Combine(Path.GetTempPath(), $"kicad-stand-in-{Environment.ProcessId}.sock")}";
	using var editor = new StandInEditor(project, mode, token, options.GetValueOrDefault("version", "10.0.4"), options.GetValueOrDefault("select", "all"));
	editor.Answered += line => Console.Error.WriteLine("kicad stand-in: " + line);
	editor.Listen(socket);
	Console.WriteLine($"export KICAD_API_SOCKET='{socket}'");
	Console.WriteLine($"export KICAD_API_TOKEN='{token}'");
	Console.WriteLine($"export KIPRJMOD='{project.Folder}'");
	Console.Error.WriteLine($"kicad stand-in: {mode} editor with {editor.DocumentFile} of {project.Name}.kicad_pro open"
		+ (mode == EditorMode.Pcb ? $", {editor.Selection.Count} of {project.Footprints.Count} footprints selected" : ""));
	using var stop = new ManualResetEventSlim();
	Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
	AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
	stop.Wait();
	return 0;
}
catch (Exception exception) when (exception is ArgumentException or FormatException or IOException)
{
	Console.Error.WriteLine("kicad stand-in: " + exception.Message);
	return 1;
}
