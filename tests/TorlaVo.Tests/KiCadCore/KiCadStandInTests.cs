using System.Text.Json;
using System.Text.Json.Nodes;
using KiCadStandIn;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.Engineering;
using Xunit;

namespace TorlaVo.Tests.KiCadCore;

/// <summary>
/// The jobs that reach KiCad, run through the program's own code against stubs/KiCad: the editor
/// stand-in on a temporary ipc:// socket over libnng, the recording launchers and kicad-cli. The
/// launch variables are process-wide, so these run alone.
/// </summary>
[Collection(nameof(KiCadStandInTests))]
[CollectionDefinition(nameof(KiCadStandInTests), DisableParallelization = true)]
public class KiCadStandInTests
{
    private static readonly string Stubs = Path.Combine(Repository(), "stubs", "KiCad");

    private static string Repository()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "TorlaVo.slnx"))) directory = directory.Parent!;
        return directory.FullName;
    }

    /// <summary>The stand-in project copied to a scratch folder, with the editor listening on it.</summary>
    private sealed class LaunchedEditor : IDisposable
    {
        private readonly StandInEditor _editor;
        public string Folder { get; } = Directory.CreateTempSubdirectory("kicad-stand-in-").FullName;
        public OpenProject Project { get; }
        public string Token { get; } = Guid.NewGuid().ToString("N");

        public LaunchedEditor(EditorMode mode, string selection = "all")
        {
            foreach (var file in Directory.GetFiles(Path.Combine(Stubs, "project")))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            Project = new OpenProject(Folder);
            _editor = new StandInEditor(Project, mode, Token, selection: selection);
            var socket = $"ipc://{Path.Combine(Folder, "api.sock")}";
            _editor.Listen(socket);
            Environment.SetEnvironmentVariable("KICAD_API_SOCKET", socket);
            Environment.SetEnvironmentVariable("KICAD_API_TOKEN", Token);
            Environment.SetEnvironmentVariable("KIPRJMOD", Folder);
        }

        public void Dispose()
        {
            foreach (var name in new[] { "KICAD_API_SOCKET", "KICAD_API_TOKEN", "KIPRJMOD" }) Environment.SetEnvironmentVariable(name, null);
            _editor.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    [Fact]
    public void Probe_project_names_the_launching_editors_project_and_a_wrong_token_gets_the_programs_message()
    {
        using var editor = new LaunchedEditor(EditorMode.Pcb);
        Assert.Equal(Path.Combine(editor.Folder, "blinky.kicad_pro"), new KicadIpc("").CurrentProject(EditorKind.Pcb));
        // Asked for the schematic, the board editor has no document of that kind.
        Assert.Throws<PluginException>(() => new KicadIpc("").CurrentProject(EditorKind.Schematic));

        Environment.SetEnvironmentVariable("KICAD_API_TOKEN", "another-session");
        var refused = Assert.Throws<PluginException>(() => new KicadIpc("").CurrentProject(EditorKind.Pcb));
        Assert.Equal("The KiCad reply belongs to a different session. Relaunch from the KiCad editor.", refused.Message);
    }

    [Fact]
    public async Task Live_bind_reads_version_document_and_selection_in_pcb_and_schematic_mode()
    {
        using (var pcb = new LaunchedEditor(EditorMode.Pcb, "R1,C1"))
        {
            var context = await new KicadSessionBridge(EditorKind.Pcb).CaptureAsync();
            Assert.Equal("10.0.4", context.Version);
            Assert.Equal(Path.Combine(pcb.Folder, "blinky.kicad_pro"), context.ProjectFile);
            Assert.Equal(Path.Combine(pcb.Folder, "blinky.kicad_pcb"), context.DocumentFile);
            Assert.Equal(pcb.Project.Footprints.Where(f => f.Reference is "R1" or "C1").Select(f => f.Uuid), context.SelectedIds);
        }
        using var schematic = new LaunchedEditor(EditorMode.Schematic);
        var sheet = await new KicadSessionBridge(EditorKind.Schematic).CaptureAsync();
        Assert.Equal(Path.Combine(schematic.Folder, "blinky.kicad_sch"), sheet.DocumentFile);
        Assert.Empty(sheet.SelectedIds);
    }

    /// <summary>A reply larger than the 1 MiB receive buffer (a board of many selected footprints)
    /// is reported as an unreachable editor, not thrown past the bind as another exception.</summary>
    [Fact]
    public async Task A_reply_past_the_receive_buffer_is_refused_as_an_unreachable_editor()
    {
        using var editor = new LaunchedEditor(EditorMode.Pcb);
        var board = Path.Combine(editor.Folder, "blinky.kicad_pcb");
        File.WriteAllText(board, "(kicad_pcb (version 20240108)\n" + string.Concat(Enumerable.Range(0, 12000).Select(i =>
            $"(footprint \"R\" (layer \"F.Cu\") (uuid \"{Guid.NewGuid()}\") (at {i} 0) (property \"Reference\" \"R{i}\"))\n")) + ")");
        using var large = new StandInEditor(new OpenProject(editor.Folder), EditorMode.Pcb, editor.Token);
        var socket = $"ipc://{Path.Combine(editor.Folder, "large.sock")}";
        large.Listen(socket);
        Environment.SetEnvironmentVariable("KICAD_API_SOCKET", socket);
        var refused = await Assert.ThrowsAsync<PluginException>(() => new KicadSessionBridge(EditorKind.Pcb).CaptureAsync());
        Assert.StartsWith("Could not reach the launching KiCad editor.", refused.Message);
    }

    [Fact]
    public async Task Open_in_KiCad_starts_the_editor_for_each_design_kind_on_that_file()
    {
        var record = Path.Combine(Directory.CreateTempSubdirectory("kicad-opened-").FullName, "opened.log");
        Environment.SetEnvironmentVariable("KICAD_STAND_IN_RECORD", record);
        var project = Path.Combine(Stubs, "project");
        try
        {
            foreach (var extension in new[] { ".kicad_pro", ".kicad_pcb", ".kicad_sch" })
                KicadLauncher.Open(Path.Combine(project, "blinky" + extension), Path.Combine(Stubs, "commands", "kicad"));
            for (var wait = 0; wait < 600 && (!File.Exists(record) || File.ReadAllLines(record).Length < 3); wait++) await Task.Delay(50);
            var opened = File.ReadAllLines(record).Select(line => line.Split('\t')).OrderBy(line => line[0]).ToArray();
            Assert.Equal(["eeschema", "kicad", "pcbnew"], opened.Select(line => line[0]));
            Assert.All(opened, line => Assert.Equal(project, line[1]));
            Assert.Equal(["blinky.kicad_sch", "blinky.kicad_pro", "blinky.kicad_pcb"], opened.Select(line => Path.GetFileName(line[2])));
        }
        finally { Environment.SetEnvironmentVariable("KICAD_STAND_IN_RECORD", null); }
    }

    [Fact]
    public async Task Verify_native_runs_kicad_cli_erc_and_drc_on_the_saved_task_and_reads_their_reports()
    {
        var root = Directory.CreateTempSubdirectory("torlavo-native-").FullName;
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "commands") + Path.PathSeparator + path);
        try
        {
            var tasks = new CompanionTaskStore(Path.Combine(root, "store"));
            var task = await tasks.CreateDesignAsync(new NewDesignTaskRequest("Verify", root, "demo"));
            var router = new CompanionToolRouter(tasks, new EngineeringReviewService());
            var result = JsonNode.Parse(await router.ExecuteAsync(task.Id, "verify_native", JsonDocument.Parse("{}").RootElement))!;
            Assert.Equal("passed", result["status"]!.GetValue<string>());
            Assert.Equal("10.0.4", result["version"]!.GetValue<string>());
            Assert.Equal(["erc", "drc"], result["checks"]!.AsArray().Select(check => check!["check"]!.GetValue<string>()));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
