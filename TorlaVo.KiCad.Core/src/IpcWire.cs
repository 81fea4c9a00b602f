using Google.Protobuf;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// One open KiCad document as DocumentSpecifier describes it: type(1), board_filename(4) and
/// project(5){name(1), path(2)}. The type is the EditorKind value.
/// </summary>
public sealed record KicadDocument(EditorKind Kind, string Filename, string ProjectName, string ProjectPath);

/// <summary>
/// KiCad's IPC envelope in protobuf wire format. A request is ApiRequest{header(1){kicad_token(1),
/// client_name(2)}, message(2)=Any{type_url(1), value(2)}}; a reply is ApiResponse{header(1)
/// {kicad_token(1)}, status(2){status(1), error_message(2)}, message(3)=Any}. Readers take the
/// raw message bytes and pick fields by number.
/// </summary>
internal static class IpcWire
{
    private const string TypePrefix = "type.googleapis.com/kiapi.common.commands.";
    private const string ClientName = "torlavo-companion";
    private const int StatusOk = 1;

    public static byte[] Request(string command, byte[] body, string token) => Message(o =>
    {
        Bytes(o, 1, Message(header =>
        {
            Text(header, 1, token);
            Text(header, 2, ClientName);
        }));
        Bytes(o, 2, Message(any =>
        {
            Text(any, 1, TypePrefix + command);
            Bytes(any, 2, body);
        }));
    });

    /// <summary>
    /// The reply must carry the session token, status OK and an Any of the expected response
    /// type; its value is returned.
    /// </summary>
    public static byte[] Response(byte[] reply, string responseType, string token)
    {
        if (String(Fields(reply, 1).SingleOrDefault() ?? [], 1) != token)
            throw new PluginException("The KiCad reply belongs to a different session. Relaunch from the KiCad editor.");
        var status = Fields(reply, 2).SingleOrDefault() ?? [];
        if (Int(status, 1) != StatusOk)
            throw new PluginException("KiCad refused the request. Close open dialogs in the editor and retry.",
                innerMessage: String(status, 2));
        var any = Fields(reply, 3).Single();
        if (String(any, 1) != TypePrefix + responseType)
            throw new PluginException("KiCad returned an unexpected response type.", innerMessage: String(any, 1));
        return Fields(any, 2).SingleOrDefault() ?? [];
    }

    public static byte[] Message(Action<CodedOutputStream> write)
    {
        using var buffer = new MemoryStream();
        var output = new CodedOutputStream(buffer);
        write(output);
        output.Flush();
        return buffer.ToArray();
    }

    public static void Number(CodedOutputStream output, int field, int value)
    {
        output.WriteTag(field, WireFormat.WireType.Varint);
        output.WriteInt32(value);
    }

    public static void Bytes(CodedOutputStream output, int field, byte[] value)
    {
        output.WriteTag(field, WireFormat.WireType.LengthDelimited);
        output.WriteBytes(ByteString.CopyFrom(value));
    }

    public static void Text(CodedOutputStream output, int field, string value)
    {
        output.WriteTag(field, WireFormat.WireType.LengthDelimited);
        output.WriteString(value);
    }

    /// <summary>
    /// Every length-delimited occurrence of field, in order.
    /// </summary>
    public static List<byte[]> Fields(byte[] message, int field)
    {
        var values = new List<byte[]>();
        Scan(message, field, WireFormat.WireType.LengthDelimited, input => values.Add(input.ReadBytes().ToByteArray()));
        return values;
    }

    /// <summary>
    /// The first varint occurrence of field; 0 when absent, as protobuf defaults it.
    /// </summary>
    public static int Int(byte[] message, int field)
    {
        int? value = null;
        Scan(message, field, WireFormat.WireType.Varint, input => value ??= input.ReadInt32());
        return value ?? 0;
    }

    /// <summary>
    /// The first string occurrence of field; "" when absent.
    /// </summary>
    public static string String(byte[] message, int field)
    {
        string? value = null;
        Scan(message, field, WireFormat.WireType.LengthDelimited, input =>
        {
            var text = input.ReadString();
            value ??= text;
        });
        return value ?? "";
    }

    /// <summary>
    /// The DocumentSpecifier entries in field 1 of message.
    /// </summary>
    public static List<KicadDocument> Documents(byte[] message) =>
        Fields(message, 1).Select(document =>
        {
            var project = Fields(document, 5).SingleOrDefault() ?? [];
            return new KicadDocument((EditorKind)Int(document, 1), String(document, 4), String(project, 1), String(project, 2));
        }).ToList();

    private static void Scan(byte[] message, int field, WireFormat.WireType type, Action<CodedInputStream> read)
    {
        using var input = new CodedInputStream(message);
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if (WireFormat.GetTagFieldNumber(tag) == field && WireFormat.GetTagWireType(tag) == type) read(input);
            else input.SkipLastField();
        }
    }
}
