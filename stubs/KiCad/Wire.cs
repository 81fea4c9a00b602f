/*
 * Writes and reads protobuf wire data by field number through Google.Protobuf's coded streams,
 * without KiCad's generated message classes; unlike those classes, PbMessage skips every fixed32
 * and fixed64 field, so float and double values are never read.
 */
using Google.Protobuf;

namespace KiCadStandIn;

/// <summary>
/// A protobuf message being written field by field (KiCad's API messages, written from their
/// field numbers: no generated types).
/// </summary>
public sealed class PbWriter
{
	private readonly MemoryStream _buffer = new();
	private readonly CodedOutputStream _output;

	public PbWriter() => _output = new CodedOutputStream(_buffer);

	public PbWriter Varint(int field, long value)
	{
		_output.WriteTag(field, WireFormat.WireType.Varint);
		_output.WriteInt64(value);
		return this;
	}

	public PbWriter Text(int field, string value)
	{
		_output.WriteTag(field, WireFormat.WireType.LengthDelimited);
		_output.WriteString(value);
		return this;
	}

	public PbWriter Raw(int field, byte[] value)
	{
		_output.WriteTag(field, WireFormat.WireType.LengthDelimited);
		_output.WriteBytes(ByteString.CopyFrom(value));
		return this;
	}

	public PbWriter Message(int field, Action<PbWriter> write)
	{
		var inner = new PbWriter();
		write(inner);
		return Raw(field, inner.ToArray());
	}

	public byte[] ToArray()
	{
		_output.Flush();
		return _buffer.ToArray();
	}
}

/// <summary>A received protobuf message decoded into its fields, in order.</summary>
public sealed class PbMessage
{
	private readonly List<(int Field, object Value)> _fields = [];

	public PbMessage(byte[] data)
	{
		var input = new CodedInputStream(data);
		uint tag;
		while ((tag = input.ReadTag()) != 0)
		{
			var field = WireFormat.GetTagFieldNumber(tag);
			switch (WireFormat.GetTagWireType(tag))
			{
				case WireFormat.WireType.Varint: _fields.Add((field, input.ReadInt64())); break;
				case WireFormat.WireType.LengthDelimited: _fields.Add((field, input.ReadBytes().ToByteArray())); break;
				default: input.SkipLastField(); break;
			}
		}
	}

	public IEnumerable<byte[]> All(int field) => _fields.Where(f => f.Field == field && f.Value is byte[]).Select(f => (byte[])f.Value);

	public byte[] Bytes(int field) => All(field).FirstOrDefault() ?? [];

	public PbMessage Sub(int field) => new(Bytes(field));

	public string Text(int field) => System.Text.Encoding.UTF8.GetString(Bytes(field));

	public long Varint(int field) => _fields.Where(f => f.Field == field && f.Value is long).Select(f => (long)f.Value).FirstOrDefault();
}
