using System.Runtime.InteropServices;

namespace KiCadStandIn;

/// <summary>
/// The reply side of KiCad's API transport: an NNG REP0 socket listening on an ipc:// address,
/// through Debian's libnng1 (libnng.so.1), the library KiCad itself links.
/// </summary>
public sealed class NngReplySocket : IDisposable
{
	private const string Library = "libnng.so.1";
	private const int ErrorClosed = 7;

	[DllImport(Library)] private static extern int nng_rep0_open(out uint socket);
	[DllImport(Library)] private static extern int nng_listen(uint socket, [MarshalAs(UnmanagedType.LPUTF8Str)] string url, nint listener, int flags);
	[DllImport(Library)] private static extern int nng_recv(uint socket, byte[] data, ref nuint size, int flags);
	[DllImport(Library)] private static extern int nng_send(uint socket, byte[] data, nuint size, int flags);
	[DllImport(Library)] private static extern int nng_close(uint socket);
	[DllImport(Library)] private static extern nint nng_strerror(int code);

	private readonly uint _socket;
	private int _closed;

	public NngReplySocket(string url)
	{
		Check(nng_rep0_open(out _socket), "open");
		var code = nng_listen(_socket, url, nint.Zero, 0);
		if (code != 0) { nng_close(_socket); Check(code, "listen on " + url); }
	}

	/// <summary>The next request, or null once the socket is closed.</summary>
	public byte[]? Receive()
	{
		var buffer = new byte[1 << 20];
		var size = (nuint)buffer.Length;
		var code = nng_recv(_socket, buffer, ref size, 0);
		if (code == ErrorClosed || Volatile.Read(ref _closed) == 1) return null;
		Check(code, "receive");
		return buffer[..(int)Math.Min(size, (nuint)buffer.Length)];
	}

	public void Send(byte[] reply) => Check(nng_send(_socket, reply, (nuint)reply.Length, 0), "send");

	public void Dispose()
	{
		if (Interlocked.Exchange(ref _closed, 1) == 0) nng_close(_socket);
	}

	private static void Check(int code, string what)
	{
		if (code != 0) throw new IOException($"nng {what}: {Marshal.PtrToStringUTF8(nng_strerror(code))}");
	}
}
