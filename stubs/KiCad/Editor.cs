namespace KiCadStandIn;

/// <summary>The editor a stand-in session is: KiCad's DocumentType values.</summary>
public enum EditorMode { Schematic = 1, Pcb = 3 }

/// <summary>
/// Stands in for the API server of a running KiCad editor (pcbnew or eeschema) with one project
/// open: decodes ApiRequest{header{kicad_token, client_name}, message Any}, refuses a request
/// whose token is not the session's, and answers GetOpenDocuments, GetVersion, GetSelection and
/// GetItemsById from the project folder as ApiResponse{header{kicad_token}, status{status,
/// error_message}, message Any}.
/// </summary>
public sealed class StandInEditor : IDisposable
{
	private const string Commands = "type.googleapis.com/kiapi.common.commands.";
	private const string FootprintType = "type.googleapis.com/kiapi.board.types.FootprintInstance";
	// ApiStatusCode values.
	private const int Ok = 1, BadRequest = 3, Unhandled = 5, TokenMismatch = 6;

	private readonly OpenProject _project;
	private readonly EditorMode _mode;
	private readonly string _token;
	private readonly int[] _version;
	private NngReplySocket? _socket;
	private Thread? _thread;

	/// <summary>Each answered request as "Command → status", for the console.</summary>
	public event Action<string>? Answered;

	public IReadOnlyList<BoardFootprint> Selection { get; }

	/// <param name="selection">"all", "none", or references separated by commas.</param>
	public StandInEditor(OpenProject project, EditorMode mode, string token, string version = "10.0.4", string selection = "all")
	{
		_project = project;
		_mode = mode;
		_token = token;
		_version = version.Split('.').Select(int.Parse).ToArray();
		if (_version.Length != 3) throw new ArgumentException("The version is major.minor.patch, e.g. 10.0.4.");
		var references = selection.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		Selection = selection switch
		{
			"all" => project.Footprints,
			"none" => [],
			_ => project.Footprints.Where(f => references.Contains(f.Reference)).ToList()
		};
	}

	public string DocumentFile => _mode == EditorMode.Pcb ? _project.BoardFile : _project.SheetFile;

	/// <summary>Listens on url (ipc:///tmp/...) and answers on a background thread until disposed.</summary>
	public void Listen(string url)
	{
		_socket = new NngReplySocket(url);
		_thread = new Thread(() =>
		{
			while (_socket.Receive() is { } request) _socket.Send(Answer(request));
		}) { IsBackground = true, Name = "KiCad stand-in" };
		_thread.Start();
	}

	public byte[] Answer(byte[] request)
	{
		string command = "?";
		try
		{
			var envelope = new PbMessage(request);
			var token = envelope.Sub(1).Text(1);
			var any = envelope.Sub(2);
			var type = any.Text(1);
			command = type.StartsWith(Commands, StringComparison.Ordinal) ? type[Commands.Length..] : type;
			if (token != _token)
				return Reply(command, TokenMismatch, "The request's token does not match this KiCad session.");
			var body = new PbMessage(any.Bytes(2));
			return command switch
			{
				"GetOpenDocuments" => Reply(command, Ok, "", "GetOpenDocumentsResponse", OpenDocuments((int)body.Varint(1))),
				"GetVersion" => Reply(command, Ok, "", "GetVersionResponse", new PbWriter().Message(1, v => v
					.Varint(1, _version[0]).Varint(2, _version[1]).Varint(3, _version[2]).Text(4, string.Join('.', _version))).ToArray()),
				"GetSelection" => GetSelection(command, body),
				"GetItemsById" => GetItemsById(command, body),
				_ => Reply(command, Unhandled, $"No handler for {type}.")
			};
		}
		catch (Exception exception) when (exception is Google.Protobuf.InvalidProtocolBufferException)
		{
			return Reply(command, BadRequest, "The request is no valid ApiRequest.");
		}
	}

	private byte[] OpenDocuments(int type)
	{
		var documents = new PbWriter();
		// The editor knows only its own document; a question for the other kind gets an empty list.
		if (type == (int)_mode) documents.Raw(1, Document());
		return documents.ToArray();
	}

	/// <summary>DocumentSpecifier{type, board_filename, project{name, path}}.</summary>
	private byte[] Document() => new PbWriter().Varint(1, (int)_mode).Text(4, DocumentFile)
		.Message(5, p => p.Text(1, _project.Name).Text(2, _project.Folder)).ToArray();

	private bool IsOpenDocument(PbMessage itemHeader)
	{
		var document = itemHeader.Sub(1);
		return document.Varint(1) == (int)_mode && document.Text(4) == DocumentFile;
	}

	private byte[] GetSelection(string command, PbMessage body)
	{
		if (_mode != EditorMode.Pcb || !IsOpenDocument(body.Sub(1)))
			return Reply(command, BadRequest, "The requested document is not open in this editor.");
		var items = new PbWriter();
		foreach (var footprint in Selection) items.Message(1, a => a.Text(1, FootprintType).Raw(2, Footprint(footprint)));
		return Reply(command, Ok, "", "SelectionResponse", items.ToArray());
	}

	private byte[] GetItemsById(string command, PbMessage body)
	{
		var header = body.Sub(1);
		if (_mode != EditorMode.Pcb || !IsOpenDocument(header))
			return Reply(command, Ok, "", "GetItemsResponse", new PbWriter().Varint(2, 2).ToArray());
		var ids = body.All(2).Select(id => new PbMessage(id).Text(1)).ToHashSet();
		var found = _project.Footprints.Where(f => ids.Contains(f.Uuid)).ToList();
		if (found.Count == 0) return Reply(command, BadRequest, "None of the requested items were found.");
		var response = new PbWriter().Message(1, h => h.Raw(1, Document())).Varint(2, 1);
		foreach (var footprint in found) response.Message(3, a => a.Text(1, FootprintType).Raw(2, Footprint(footprint)));
		return Reply(command, Ok, "", "GetItemsResponse", response.ToArray());
	}

	/// <summary>FootprintInstance{id KIID{value}, position{x_nm, y_nm}, locked (1 unlocked, 2 locked)}.</summary>
	private static byte[] Footprint(BoardFootprint footprint) => new PbWriter()
		.Message(1, k => k.Text(1, footprint.Uuid))
		.Message(2, p => p.Varint(1, footprint.XNm).Varint(2, footprint.YNm))
		.Varint(5, footprint.Locked ? 2 : 1).ToArray();

	private byte[] Reply(string command, int status, string error, string responseType = "", byte[]? body = null)
	{
		Answered?.Invoke(status == Ok ? $"{command} → ok" : $"{command} → status {status}: {error}");
		var reply = new PbWriter()
			.Message(1, h => h.Text(1, _token))
			.Message(2, s => { s.Varint(1, status); if (error.Length > 0) s.Text(2, error); });
		if (status == Ok) reply.Message(3, a => a.Text(1, Commands + responseType).Raw(2, body ?? []));
		return reply.ToArray();
	}

	public void Dispose()
	{
		_socket?.Dispose();
		_thread?.Join(TimeSpan.FromSeconds(2));
	}
}
