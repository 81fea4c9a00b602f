namespace TorlaVo.KiCad.Core;

/// <summary>
/// One-shot questions to the KiCad editor that launched the plugin, over the socket and token
/// KiCad passes in KICAD_API_SOCKET and KICAD_API_TOKEN.
/// </summary>
public sealed class KicadIpc(string executable)
{
    /// <summary>
    /// The .kicad_pro file of the single document open in the launching editor, taken from the
    /// document's project header or, failing that, from the launch directory (KIPRJMOD).
    /// </summary>
    public string CurrentProject(EditorKind editor)
    {
        var socket = Environment.GetEnvironmentVariable("KICAD_API_SOCKET") ?? "";
        var token = Environment.GetEnvironmentVariable("KICAD_API_TOKEN") ?? "";
        if (socket.Length == 0 || token.Length == 0)
            throw new PluginException("Launch the plugin from KiCad, or choose the project file.");
        NativeNng.Load(executable);
        var request = IpcWire.Request("GetOpenDocuments", IpcWire.Message(o => IpcWire.Number(o, 1, (int)editor)), token);
        List<KicadDocument> documents;
        try { documents = IpcWire.Documents(IpcWire.Response(NativeNng.Exchange(socket, request), "GetOpenDocumentsResponse", token)); }
        catch (Exception exception) when (exception is InvalidOperationException or Google.Protobuf.InvalidProtocolBufferException)
        {
            throw new PluginException("KiCad returned an incomplete or invalid response. Choose the project file.");
        }
        if (documents.Count != 1 || documents[0].Kind != editor)
            throw new PluginException("The launching editor has no single open document. Save the design or choose its project file.");
        var document = documents[0];
        string? project = Path.IsPathFullyQualified(document.ProjectPath) && document.ProjectName.Length > 0
            && document.ProjectName == Path.GetFileName(document.ProjectName)
            ? Path.Combine(document.ProjectPath, document.ProjectName + ".kicad_pro")
            : null;
        if (project is null || !File.Exists(project))
            project = ProjectFromLaunchDirectory(document, Environment.GetEnvironmentVariable("KIPRJMOD") ?? "");
        return project is not null && File.Exists(project)
            ? Path.GetFullPath(project)
            : throw new PluginException("Save the project in KiCad, or choose its project file.");
    }

    /// <summary>
    /// The project file in the launch directory: the one named after the document's project, else
    /// after the document itself, else the directory's only project file; null when none fits.
    /// </summary>
    public static string? ProjectFromLaunchDirectory(KicadDocument document, string launchDirectory)
    {
        if (!Path.IsPathFullyQualified(launchDirectory) || !Directory.Exists(launchDirectory)) return null;
        foreach (var stem in new[] { document.ProjectName, Path.GetFileNameWithoutExtension(document.Filename) })
        {
            if (stem.Length == 0 || stem != Path.GetFileName(stem)) continue;
            var candidate = Path.Combine(launchDirectory, stem + ".kicad_pro");
            if (File.Exists(candidate)) return candidate;
        }
        var projects = Directory.GetFiles(launchDirectory, "*.kicad_pro");
        return projects.Length == 1 ? projects[0] : null;
    }
}
