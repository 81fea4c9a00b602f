/*
 * Binds to one running KiCad editor through the socket and token it passes in the environment, and
 * turns companion requests into IPC messages sent over that socket. Every public read goes through
 * RunAsync, whose semaphore lets only one request cross the process boundary at a time and turns
 * protocol-level failures into a generic plugin error. Each operation first resolves the editor's
 * single open document to a saved project and file path. Footprint reads then request the item by
 * UUID, check the reply header against that document, and return the position with a SHA-256
 * fingerprint of the raw footprint bytes.
 */
namespace TorlaVo.KiCad.Core.Companion;

using Google.Protobuf;
using System.Security.Cryptography;

/// <summary>
/// Adapts a live KiCad IPC session over native NNG to the companion command
/// contracts. Cross-process work is serialized one request at a time.
/// </summary>
public sealed class KicadSessionBridge
{
    private readonly EditorKind _editor;
    /// <summary>
    /// Takes a command name, a request body and the expected response type name, and returns the
    /// response payload. The internal constructor can swap in another transport here.
    /// </summary>
    private readonly Func<string, byte[], string, byte[]> _request;
    private readonly string _launchDirectory;

    /// <summary>Hash identifying the bound KiCad API session.</summary>
    public string Identity { get; }

    /// <summary>
    /// Establishes a session from the inherited KiCad environment.
    /// </summary>
    public KicadSessionBridge(EditorKind editor, string executable = "")
    {
        _editor = editor;
        var socket = Environment.GetEnvironmentVariable("KICAD_API_SOCKET") ?? "";
        var token = Environment.GetEnvironmentVariable("KICAD_API_TOKEN") ?? "";
        // Both variables must be non-empty, so a process not started by a KiCad editor fails here
        // before any native loading.
        if (socket.Length == 0 || token.Length == 0)
            throw new PluginException("Launch the companion from the target KiCad editor to bind a live session.");
        _launchDirectory = Environment.GetEnvironmentVariable("KIPRJMOD") ?? "";
        // The newline keeps the socket and token apart in the hashed input, so one socket with
        // different tokens gives different identities.
        Identity = Files.Hash(socket + "\n" + token);
        NativeNng.Load(executable);
        // Every call wraps the body with the token, exchanges it on the socket, and unwraps the
        // reply against the expected response type and the same token.
        _request = (command, body, response) => IpcWire.Response(
            NativeNng.Exchange(socket, IpcWire.Request(command, body, token)), response, token);
    }

    /// <summary>
    /// Creates a session over an injected request transport.
    /// </summary>
    internal KicadSessionBridge(EditorKind editor, string identity, string launchDirectory, Func<string, byte[], string, byte[]> request)
    {
        _editor = editor;
        Identity = identity;
        _launchDirectory = launchDirectory;
        _request = request;
    }

    /// <summary>
    /// Captures the exact document, KiCad version and selection identities.
    /// </summary>
    public Task<KicadSessionContext> CaptureAsync(CancellationToken cancellationToken = default) =>
        RunAsync(() =>
        {
            var (document, documentPath, documentName) = Document();
            var version = IpcWire.Fields(_request("GetVersion", [], "GetVersionResponse"), 1).Single();
            // Major, minor and patch come from fields 1 to 3, so 8, 0 and 4 give "8.0.4".
            var kicad = $"{IpcWire.Int(version, 1)}.{IpcWire.Int(version, 2)}.{IpcWire.Int(version, 3)}";
            var selection = new List<string>();
            // Only board editors report a selection; schematic sessions return an empty list and a
            // false flag.
            if (_editor == EditorKind.Pcb)
                foreach (var item in IpcWire.Fields(_request("GetSelection", Header(document), "SelectionResponse"), 1))
                {
                    // Missing nested fields fall back to empty arrays, so a malformed item gives
                    // an empty string instead of throwing.
                    var any = IpcWire.Fields(IpcWire.Fields(item, 2).SingleOrDefault() ?? [], 1).FirstOrDefault();
                    var value = IpcWire.String(any ?? [], 1);
                    // Only values that parse as GUIDs are kept, which drops items without a usable
                    // id.
                    if (Guid.TryParse(value, out _)) selection.Add(value);
                }
            return new KicadSessionContext(Identity, _editor, kicad, documentPath, documentName,
                selection, _editor == EditorKind.Pcb);
        }, cancellationToken);

    /// <summary>
    /// Reads the complete current footprint.
    /// </summary>
    public Task<KicadFootprintState> ReadFootprintAsync(string boardPath, string id, CancellationToken token = default) =>
        RunAsync(() =>
        {
            var board = RequireBoard(boardPath);
            return ReadFootprint(board.Document, id);
        }, token);

    /// <summary>
    /// Native coordinate moves are refused; the reviewed saved-file change is
    /// used instead.
    /// </summary>
    public Task MoveFootprintAsync(string boardPath, KicadFootprintState expected,
        long xNm, long yNm, CancellationToken cancellationToken = default)
    {
        // Throws synchronously when already cancelled; otherwise the caller always gets a faulted
        // task.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromException(new PluginException("Native coordinate changes are not supported yet: footprint pads, graphics and fields require a complete verified geometry translation. Close the KiCad editor and use the reviewed saved-file change instead."));
    }

    /// <summary>
    /// Note that the tuple's Name element holds the document file path, while Path holds the
    /// project file path.
    /// </summary>
    private (byte[] Document, string Path, string Name) RequireBoard(string boardPath)
    {
        if (_editor != EditorKind.Pcb)
            throw new PluginException("Live schematic mutation is unavailable in this KiCad adapter.");
        var current = Document();
        // Compares the live document path with the proposal's board path, so a proposal cannot be
        // applied to another open board.
        if (!Files.SamePath(current.Name, boardPath))
            throw new PluginException("This proposal belongs to a different KiCad document. Relaunch from its editor.");
        return current;
    }

    private (byte[] Document, string Path, string Name) Document()
    {
        var response = _request("GetOpenDocuments", IpcWire.Message(o => IpcWire.Number(o, 1, (int)_editor)),
            "GetOpenDocumentsResponse");
        var documents = IpcWire.Fields(response, 1);
        var typed = IpcWire.Documents(response);
        // Both the raw field list and the parsed descriptors must hold exactly one document of the
        // launching editor's kind.
        if (documents.Count != 1 || typed.Count != 1 || typed[0].Kind != _editor)
            throw new PluginException("The launching editor no longer identifies exactly one expected document.");
        var descriptor = typed[0];
        // The project name must be a bare file name. For example, "amp" gives "amp.kicad_pro" in
        // the header's project path, and a name with a directory part is not used.
        string? project = null;
        // Prefer the project named in KiCad's document header; fall back to the
        // launch directory when it does not resolve to an existing file.
        if (Path.IsPathFullyQualified(descriptor.ProjectPath) && descriptor.ProjectName.Length > 0
            && descriptor.ProjectName == Path.GetFileName(descriptor.ProjectName))
            project = Path.Combine(descriptor.ProjectPath, descriptor.ProjectName + ".kicad_pro");
        if (project is null || !File.Exists(project))
            project = KicadIpc.ProjectFromLaunchDirectory(descriptor, _launchDirectory);
        // The file name must also be bare and match the editor: "board.kicad_pcb" passes for a
        // board, but "sub/board.kicad_pcb" fails because GetFileName drops "sub/".
        if (project is null || !File.Exists(project) || descriptor.Filename != Path.GetFileName(descriptor.Filename) ||
            !string.Equals(Path.GetExtension(descriptor.Filename), _editor == EditorKind.Pcb ? ".kicad_pcb" : ".kicad_sch",
                StringComparison.OrdinalIgnoreCase))
            throw new PluginException("Save the project and relaunch from its KiCad editor to establish an exact document binding.");
        // Files.Within is given the project directory and the bare document name to build the
        // document path.
        var path = Files.Within(Path.GetDirectoryName(project)!, descriptor.Filename);
        if (!File.Exists(path)) throw new PluginException("Save the design before binding the companion to this KiCad document.");
        // The raw document spec is returned unchanged so that later requests can name the same
        // document in their headers.
        return (documents[0], Path.GetFullPath(project), path);
    }

    private KicadFootprintState ReadFootprint(byte[] document, string id)
    {
        // The UUID is checked before any IPC traffic.
        if (!Guid.TryParse(id, out _)) throw new PluginException("A valid footprint UUID is required.");
        var request = IpcWire.Message(o =>
        {
            IpcWire.Bytes(o, 1, ItemHeader(document));
            IpcWire.Bytes(o, 2, IpcWire.Message(k => IpcWire.Text(k, 1, id)));
        });
        var response = _request("GetItemsById", request, "GetItemsResponse");
        // Runs before the items are read, so items from another document are refused before any
        // footprint field is read.
        ValidateResponseDocument(response, document);
        var items = IpcWire.Fields(response, 3);
        // Field 2 must equal 1 and there must be exactly one item whose type name, after the last
        // '/', is the footprint instance type.
        if (IpcWire.Int(response, 2) != 1 || items.Count != 1 || IpcWire.String(items[0], 1).Split('/').Last()
            != "kiapi.board.types.FootprintInstance") throw new PluginException("KiCad did not return the expected footprint.");
        var footprint = IpcWire.Fields(items[0], 2).Single();
        // The returned id must match the requested one, and footprint field 5 must equal 1.
        if (IpcWire.String(IpcWire.Fields(footprint, 1).Single(), 1) != id
            || IpcWire.Int(footprint, 5) != 1) throw new PluginException("The target footprint is missing or locked in KiCad.");
        // A missing position message yields coordinates 0, 0 because Int64 returns 0 for absent
        // fields.
        var position = IpcWire.Fields(footprint, 2).SingleOrDefault() ?? [];
        // The hash covers the exact footprint bytes, so two reads compare equal only if KiCad
        // returned identical encodings.
        return new KicadFootprintState(id, Int64(position, 1), Int64(position, 2),
            Convert.ToHexString(SHA256.HashData(footprint)).ToLowerInvariant(), footprint);
    }

    private async Task<T> RunAsync<T>(Func<T> operation, CancellationToken token)
    {
        // Waiting happens before the try, so Release in finally runs only after a successful
        // acquire.
        await _operations.WaitAsync(token);
        try
        {
            // The token only stops the work from starting; once the delegate runs, the IPC
            // exchange is not cancelled.
            return await Task.Run(operation, token);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidProtocolBufferException)
        {
            // No raw malformed wire bytes or protocol details cross the public
            // UI/AI boundary.
            throw new PluginException("KiCad returned an incomplete or invalid response. Inspect the editor before retrying.");
        }
        finally
        {
            _operations.Release();
        }
    }

    /// <summary>
    /// Shared by all RunAsync callers on this instance, with a count of one.
    /// </summary>
    private readonly SemaphoreSlim _operations = new(1, 1);

    private static void ValidateResponseDocument(byte[] response, byte[] expected)
    {
        var header = IpcWire.Fields(response, 1);
        // A reply without a header is accepted unchecked; a reply with more than one header is
        // rejected.
        if (header.Count == 0) return;
        if (header.Count != 1) throw new PluginException("KiCad returned conflicting item response headers.");
        var documents = IpcWire.Fields(header[0], 1);
        if (documents.Count != 1) throw new PluginException("KiCad did not identify the item response document.");
        // Each document spec is wrapped as field 1 so that IpcWire.Documents can parse it like an
        // open-documents reply; the two parsed descriptors are then compared.
        var actual = IpcWire.Documents(IpcWire.Message(o => IpcWire.Bytes(o, 1, documents[0]))).Single();
        var requested = IpcWire.Documents(IpcWire.Message(o => IpcWire.Bytes(o, 1, expected))).Single();
        // Any item in header field 2 with a non-empty string in its field 1 fails the check.
        if (actual != requested || IpcWire.Fields(header[0], 2).Any(item => IpcWire.String(item, 1).Length != 0))
            throw new PluginException("KiCad returned items from a different document or container.");
    }

    private static byte[] ItemHeader(byte[] document) => IpcWire.Message(o => IpcWire.Bytes(o, 1, document));

    /// <summary>
    /// Nests the document two levels deep: the outer message's field 1 holds an item header, and
    /// that header's field 1 holds the document.
    /// </summary>
    private static byte[] Header(byte[] document) => IpcWire.Message(o => IpcWire.Bytes(o, 1, ItemHeader(document)));

    /// <summary>
    /// Writes a varint tag and then the value; negative values take ten bytes, as usual for
    /// protobuf int64.
    /// </summary>
    internal static void Number64(CodedOutputStream output, int field, long value)
    {
        output.WriteTag(field, WireFormat.WireType.Varint);
        output.WriteInt64(value);
    }

    /// <summary>
    /// Returns the first varint with the given field number and skips every other field.
    /// </summary>
    internal static long Int64(byte[] data, int field)
    {
        using var input = new CodedInputStream(data);
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if (WireFormat.GetTagFieldNumber(tag) == field && WireFormat.GetTagWireType(tag) == WireFormat.WireType.Varint)
                return input.ReadInt64();
            // Also skips fields with the right number but another wire type.
            input.SkipLastField();
        }
        // An absent field reads as 0, which is also the protobuf default for an omitted zero.
        return 0;
    }
}
