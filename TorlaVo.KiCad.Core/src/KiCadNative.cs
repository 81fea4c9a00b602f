/*
 * Loads the NNG messaging library shipped with KiCad, sends a request to a running KiCad editor
 * and returns the reply, finds KiCad executables to open designs with, and checks parsed symbol
 * and footprint library trees. NativeNng.Load must succeed before Exchange, because every native
 * import resolves through the handle Load stores. Load reuses KicadLauncher.Candidates to search
 * beside KiCad executables. KicadLauncher.Open picks the editor program from the design's
 * extension and starts it. LibraryCadGeometry.Validate walks a LibraryCadNode tree and throws
 * LibraryCadSyntax.Invalid() at the first node that breaks a rule.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace TorlaVo.KiCad.Core;

internal static class NativeNng {
	/// <summary>
	/// Serialises Load, so two threads cannot both search, load and register the resolver.
	/// </summary>
	private static readonly object Gate = new();
	/// <summary>
	/// Handle of the loaded library. Zero means nothing is loaded yet, and Load retries on its next
	/// call.
	/// </summary>
	private static nint _library;

	[DllImport("torlavo_nng", CallingConvention = CallingConvention.Cdecl)]
	private static extern int nng_req0_open(out uint socket);

	[DllImport("torlavo_nng", CallingConvention = CallingConvention.Cdecl)]
	private static extern int nng_socket_set_ms(uint socket, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int value);

	[DllImport("torlavo_nng", CallingConvention = CallingConvention.Cdecl)]
	private static extern int nng_dial(uint socket, [MarshalAs(UnmanagedType.LPUTF8Str)] string address, nint dialer, int flags);

	[DllImport("torlavo_nng", CallingConvention = CallingConvention.Cdecl)]
	private static extern int nng_send(uint socket, byte[] data, nuint size, int flags);

	[DllImport("torlavo_nng", CallingConvention = CallingConvention.Cdecl)]
	private static extern int nng_recv(uint socket, byte[] data, ref nuint size, int flags);

	[DllImport("torlavo_nng", CallingConvention = CallingConvention.Cdecl)]
	private static extern int nng_close(uint socket);

	public static void Load(string configured) {
		lock (Gate) {
			if (_library != nint.Zero) return;
			// The file name depends on the platform. Each directory searched below is joined with
			// this name.
			var name = OperatingSystem.IsWindows() ? "nng.dll" : OperatingSystem.IsMacOS() ? "libnng.dylib" : "libnng.so.1";
			var candidates = new List<string> { Path.Combine(AppContext.BaseDirectory, name) };
			// An empty setting adds no directory. Otherwise the directory of its full path is
			// searched, so a relative setting resolves against the current directory.
			if (configured.Length > 0) candidates.Add(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configured))!, name));
			foreach (var executable in KicadLauncher.Candidates("kicad", configured)) candidates.Add(Path.Combine(Path.GetDirectoryName(executable)!, name));
			if (OperatingSystem.IsMacOS()) candidates.Add("/Applications/KiCad/KiCad.app/Contents/Frameworks/libnng.dylib");
			// Order sets priority: application folder, configured folder, executable candidate
			// folders, then the macOS bundle. Distinct drops repeated paths, and the first file
			// that exists and loads stops the search.
			foreach (var candidate in candidates.Distinct()) if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out _library)) break;
			// As a last resort, the bare name is passed to the platform's default library search.
			if (_library == nint.Zero) NativeLibrary.TryLoad(name, out _library);
			if (_library == nint.Zero) throw new PluginException("Cannot load KiCad's NNG library. Set the KiCad executable, or choose the project file manually.");
			// The resolver redirects every "torlavo_nng" import to the handle loaded above, so
			// no import may be called before Load succeeds. It is registered once per assembly,
			// which the early return above keeps to a single call.
			NativeLibrary.SetDllImportResolver(typeof(NativeNng).Assembly,
				(library, _, _) => library == "torlavo_nng" ? _library : nint.Zero);
		}
	}

	/// <summary>
	/// Each call dials a fresh request socket, sends one message and waits for one reply; both
	/// waits are bounded to 2000 ms.
	/// </summary>
	public static byte[] Exchange(string address, byte[] request) {
		// Opening sits outside the try, so a failed open throws without closing a socket it never
		// got.
		Check(nng_req0_open(out var socket));
		try {
			Check(nng_socket_set_ms(socket, "send-timeout", 2000));
			Check(nng_socket_set_ms(socket, "recv-timeout", 2000));
			Check(nng_dial(socket, address, nint.Zero, 1));
			Check(nng_send(socket, request, (nuint)request.Length, 0));
			// Replies longer than 1 MiB cannot fit this buffer: libnng truncates them and reports
			// their full length, and the exchange reports the editor as unreachable.
			var buffer = new byte[1024 * 1024];
			// size is in/out: it enters as the buffer's capacity and comes back as the reply
			// length.
			var size = (nuint)buffer.Length;
			Check(nng_recv(socket, buffer, ref size, 0));
			// A reported length above the capacity becomes code 1, so Check throws the same error
			// as a failed call.
			Check(size > (nuint)buffer.Length ? 1 : 0);
			// The range slice copies only the received bytes, e.g. a 300-byte reply yields a
			// 300-byte array.
			return buffer[..(int)size];
		} finally { nng_close(socket); }
	}

	/// <summary>
	/// Any nonzero code maps to one user-facing exception, and the numeric code is discarded.
	/// </summary>
	private static void Check(int code) {
		if (code != 0)
			throw new PluginException(
				"Could not reach the launching KiCad editor. Save the design or choose its project file.");
	}
}

public static class KicadLauncher {
	/// <summary>
	/// Lazily yields possible paths for a KiCad program without checking they exist; Load and Open
	/// filter them with File.Exists.
	/// </summary>
	public static IEnumerable<string> Candidates(string program, string configured = "") {
		var filename = program + (OperatingSystem.IsWindows() ? ".exe" : "");
		if (configured.Length > 0) {
			// For "kicad" the setting is used as given. For other programs the sibling file is
			// used, e.g. on Windows "C:\KiCad\bin\kicad.exe" with "pcbnew" yields
			// "C:\KiCad\bin\pcbnew.exe".
			yield return program == "kicad" ? configured : Path.Combine(Path.GetDirectoryName(configured)!, filename);
			if (OperatingSystem.IsMacOS())
				yield return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(configured)!, "..", "Applications",
					$"{program}.app", "Contents", "MacOS", program));
			// A configured path suppresses every search below, including PATH.
			yield break;
		}
		// Without a setting, each non-blank PATH entry is tried first.
		foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
			if (!string.IsNullOrWhiteSpace(directory)) yield return Path.Combine(directory, filename);
		if (OperatingSystem.IsWindows()) {
			var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "KiCad");
			// Descending version order tries the newest install folder first, e.g. "10.0"
			// before "9.0".
			if (Directory.Exists(root)) foreach (var directory in Directory.GetDirectories(root)
				.OrderByDescending(d => Version.TryParse(Path.GetFileName(d), out var version) ? version : new Version()))
				yield return Path.Combine(directory, "bin", filename);
		}
		// On macOS, kicad sits directly in the bundle, while the other programs live in nested app
		// bundles.
		if (OperatingSystem.IsMacOS()) yield return program == "kicad"
			? "/Applications/KiCad/KiCad.app/Contents/MacOS/kicad"
			: $"/Applications/KiCad/KiCad.app/Contents/Applications/{program}.app/Contents/MacOS/{program}";
	}

	/// <summary>
	/// Starts the editor for the design's extension; the match is ordinal, so ".KICAD_PCB" is
	/// rejected.
	/// </summary>
	public static void Open(string document, string configured = "") {
		var program = Path.GetExtension(document) switch {
			".kicad_pro" => "kicad",
			".kicad_pcb" => "pcbnew",
			".kicad_sch" => "eeschema",
			_ => throw new PluginException("Choose a KiCad design.")
		};
		// The executable is resolved before the design is checked, so a missing executable is
		// reported even when the design is gone too.
		var executable = Candidates(program, configured).FirstOrDefault(File.Exists)
			?? throw new PluginException("Set the KiCad executable in Settings.");
		if (!File.Exists(document)) throw new PluginException("The design file no longer exists.");
		var startInfo = new ProcessStartInfo(executable) {
			WorkingDirectory = Path.GetDirectoryName(document),
			UseShellExecute = false
		};
		// UseShellExecute is false, so the executable runs directly and ArgumentList passes the
		// full design path as a single argument.
		startInfo.ArgumentList.Add(Path.GetFullPath(document));
		Process.Start(startInfo);
	}
}

internal static class LibraryCadGeometry {
	private static readonly HashSet<string> Layers = new(StringComparer.Ordinal) {
		// The compiled board-layer name set in KiCad 10.0.2 (Layer_Names_E, excluding the
		// rules/auxiliary-layer area). These names are source-enumerated, not ordinal ranges:
		// e.g. KiCad intentionally provides Cmts.User and not Cmts.User.2.
		"F.Cu", "B.Cu", "B.Adhes", "F.Adhes", "F.Adhesive", "B.Adhesive", "B.Paste", "F.Paste",
		"B.SilkS", "F.SilkS", "B.Mask", "F.Mask", "Dwgs.User", "Cmts.User", "Eco1.User", "Eco2.User",
		"Edge.Cuts", "Margin", "B.CrtYd", "F.CrtYd", "B.Fab", "F.Fab", "Rescue"
	};
	/// <summary>
	/// Entries are matched ordinally, so case must match exactly.
	/// </summary>
	private static readonly HashSet<string> Wildcards = new(StringComparer.Ordinal) {
		// Family names accepted by the settings loader itself. Concrete saved layers are validated above.
		"*.Cu", "F&B.Cu", "*.Mask", "*.SilkS", "*.Paste", "*.Adhes", "*.CrtYd", "*.Fab"
	};

	/// <summary>
	/// Rules are keyed on each list node's keyword. symbol selects pin rules; footprints get layer
	/// and pad rules.
	/// </summary>
	internal static void Validate(LibraryCadNode root, bool symbol) {
		foreach (var node in root.Descendants().Where(n => n.IsList)) {
			var k = node.Keyword;
			// A point needs a keyword and at least two values. Every plain atom after the keyword
			// must be numeric, and size atoms must be positive: (at 1.27 -2.54 90) passes, (size 0
			// 1) fails.
			if (k is "at" or "xy" or "start" or "end" or "mid" or "center" or "size") {
				if (node.Children.Count < 3) throw LibraryCadSyntax.Invalid();
				foreach (var atom in node.Children.Skip(1).Where(n => !n.IsList))
					Number(atom, node.Keyword == "size");
			}
			// Exactly one value: width and length may be zero, while radius must be above zero.
			if (k is "width" or "length" or "radius") {
				if (node.Children.Count != 2 || Number(node.Children[1], node.Keyword == "radius") < 0)
					throw LibraryCadSyntax.Invalid();
			}
			// Require demands each listed child exactly once; a duplicate fails as surely as an
			// absent one.
			if (k is "rectangle" or "fp_line" or "fp_rect") Require(node, "start", "end");
			if (k is "arc" or "fp_arc") Require(node, "start", "mid", "end");
			if (node.Keyword == "circle") Require(node, "center", "radius");
			if (node.Keyword == "fp_circle") Require(node, "center", "end");
			if (k is "polyline" or "bezier" or "fp_poly" or "fp_curve") {
				// A missing pts list counts as zero points. Bezier curves need exactly 4 points,
				// and other shapes need at least 2.
				var points = node.Child("pts")?.Named("xy").Count() ?? 0;
				if (points < 2 || (node.Keyword is "bezier" or "fp_curve") && points != 4)
					throw LibraryCadSyntax.Invalid();
			}
			if (node.Keyword == "drill") {
				var atoms = node.Children.Skip(1).Where(n => !n.IsList).ToArray();
				// An optional leading "oval" is dropped, then one or two positive sizes must
				// follow, e.g. (drill oval 1.2 0.8).
				if (atoms.FirstOrDefault()?.Value == "oval") atoms = atoms.Skip(1).ToArray();
				if (atoms.Length is < 1 or > 2) throw LibraryCadSyntax.Invalid();
				foreach (var atom in atoms) Number(atom, true);
			}
			if (k is "in_bom" or "on_board" or "in_pos_files" or "exclude_from_sim"
				or "duplicate_pin_numbers_are_jumpers")
				Enum(node.Atom(1), "yes", "no");
			// A stroke without a type child is read as "default", so it passes.
			if (node.Keyword == "stroke")
				Enum(node.Child("type")?.Atom(1) ?? "default", "default", "solid", "dash", "dot", "dash_dot", "dash_dot_dot");
			if (node.Keyword == "fill") {
				// Two forms are accepted: a type child with its own values, or a bare
				// yes/no/solid/none atom.
				if (node.Child("type") is { } fillType) Enum(fillType.Atom(1), "none", "outline", "background", "color");
				else Enum(node.Atom(1), "yes", "no", "solid", "none");
			}
			if (!symbol && node.Keyword == "layer" && !Layer(node.Atom(1))) throw LibraryCadSyntax.Invalid();
			if (!symbol && node.Keyword == "layers") {
				// Each entry must be a plain atom naming either a wildcard family or a concrete
				// layer; nested lists fail.
				foreach (var layer in node.Children.Skip(1)) {
					if (layer.IsList || layer.Value == null || !Wildcards.Contains(layer.Value) && !Layer(layer.Value))
						throw LibraryCadSyntax.Invalid();
				}
			}
			// Atom 1 is the electrical type and atom 2 the shape. Each alternate needs a non-empty
			// name followed by the same two values.
			if (symbol && node.Keyword == "pin") {
				PinEnums(node.Atom(1), node.Atom(2));
				foreach (var alternate in node.Named("alternate")) {
					if (string.IsNullOrEmpty(alternate.Atom(1))) throw LibraryCadSyntax.Invalid();
					PinEnums(alternate.Atom(2), alternate.Atom(3));
				}
				if (node.Child("at") == null || node.Child("length") == null || string.IsNullOrWhiteSpace(node.Child("number")?.Atom(1)))
					throw LibraryCadSyntax.Invalid();
			}
			// Atom 2 is the pad type and atom 3 its shape. layers must list at least one layer
			// after its keyword.
			if (!symbol && node.Keyword == "pad") {
				Enum(node.Atom(2), "smd", "thru_hole", "np_thru_hole", "connect");
				Enum(node.Atom(3), "circle", "rect", "oval", "trapezoid", "roundrect", "custom");
				if (node.Child("at") == null || node.Child("size") is not { } size
					|| node.Child("layers") is not { Children.Count: >= 2 }) throw LibraryCadSyntax.Invalid();
				// Every size entry must be a positive plain number; a nested list fails.
				foreach (var atom in size.Children.Skip(1)) Number(atom, true);
				if ((node.Atom(2) is "thru_hole" or "np_thru_hole") && node.Child("drill") == null)
					throw LibraryCadSyntax.Invalid();
			}
		}
	}

	/// <summary>
	/// Concrete names only; wildcard families are handled by the caller.
	/// </summary>
	private static bool Layer(string? value) {
		if (value == null) return false;
		if (Layers.Contains(value)) return true;
		// KiCad's compiled limit: the In1..In30 names are enumerated in memory order.
		for (var i = 1; i <= 30; ++i) {
			if (value == $"In{i}.Cu") return true;
		}
		// Its compiled limit: User.1..User.45. Do not use Cmts.User.<n>: KiCad 10.0.2's
		// layer scanner is missing the needed comparison and rejects every such suffix.
		for (var i = 1; i <= 45; ++i) {
			if (value == $"User.{i}") return true;
		}
		return false;
	}

	/// <summary>
	/// Invariant culture with Float style accepts "1e3" and rejects "1,5". Quoted atoms fail even
	/// when numeric. Bounds are inclusive at ±1,000,000.
	/// </summary>
	private static decimal Number(LibraryCadNode atom, bool positive) {
		if (atom.IsList || atom.IsQuoted || !decimal.TryParse(atom.Value,
			System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
			|| value < -1000000M || value > 1000000M || positive && value <= 0)
			throw LibraryCadSyntax.Invalid();
		return value;
	}

	/// <summary>
	/// Counts direct children by keyword; a count other than exactly one fails.
	/// </summary>
	private static void Require(LibraryCadNode node, params string[] keywords) {
		if (keywords.Any(keyword => node.Named(keyword).Count() != 1)) throw LibraryCadSyntax.Invalid();
	}

	/// <summary>
	/// A null value always fails, and matching is ordinal and case-sensitive.
	/// </summary>
	private static void Enum(string? value, params string[] accepted) {
		if (value == null || !accepted.Contains(value, StringComparer.Ordinal))
			throw LibraryCadSyntax.Invalid();
	}

	private static void PinEnums(string? electrical, string? shape) {
		Enum(electrical, "input", "output", "bidirectional", "tri_state", "passive", "free", "unspecified", "power_in",
			"power_out", "open_collector", "open_emitter", "no_connect");
		Enum(shape, "line", "inverted", "clock", "inverted_clock", "input_low", "clock_low", "output_low",
			"edge_clock_high", "non_logic");
	}
}
