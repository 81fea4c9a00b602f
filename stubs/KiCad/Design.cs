using System.Globalization;
using System.Text;

namespace KiCadStandIn;

/// <summary>One footprint of the open board: its uuid, reference, position (nm) and lock.</summary>
public sealed record BoardFootprint(string Uuid, string Reference, long XNm, long YNm, bool Locked);

/// <summary>
/// The KiCad project folder the stand-in editor has open: its single .kicad_pro, the board and
/// root sheet named after it, and the footprints read from the saved .kicad_pcb.
/// </summary>
public sealed class OpenProject
{
	public string Folder { get; }
	public string Name { get; }
	public string BoardFile => Name + ".kicad_pcb";
	public string SheetFile => Name + ".kicad_sch";
	public IReadOnlyList<BoardFootprint> Footprints { get; }

	public OpenProject(string folderOrProject)
	{
		var path = Path.GetFullPath(folderOrProject);
		string project;
		if (File.Exists(path) && path.EndsWith(".kicad_pro", StringComparison.Ordinal)) project = path;
		else if (Directory.Exists(path))
		{
			var projects = Directory.GetFiles(path, "*.kicad_pro");
			project = projects.Length == 1 ? projects[0]
				: throw new ArgumentException($"{path} holds {projects.Length} .kicad_pro files; name one.");
		}
		else throw new ArgumentException($"{path} is no KiCad project folder or .kicad_pro file.");
		Folder = Path.GetDirectoryName(project)!;
		Name = Path.GetFileNameWithoutExtension(project);
		var board = Path.Combine(Folder, BoardFile);
		Footprints = File.Exists(board) ? ReadFootprints(File.ReadAllText(board)) : [];
	}

	private static List<BoardFootprint> ReadFootprints(string text)
	{
		var root = SExpr.Parse(text);
		var footprints = new List<BoardFootprint>();
		// KiCad 6+ writes (footprint ...); KiCad 5 boards have (module ...). Older files carry
		// (tstamp ...) where newer ones carry (uuid ...).
		foreach (var node in root.Lists.Where(n => n.Head is "footprint" or "module"))
		{
			var uuid = node.Child("uuid")?.Atom(1) ?? node.Child("tstamp")?.Atom(1) ?? "";
			var at = node.Child("at");
			var reference = node.Lists.FirstOrDefault(p => p.Head == "property" && p.Atom(1) == "Reference")?.Atom(2)
				?? node.Lists.FirstOrDefault(p => p.Head == "fp_text" && p.Atom(1) == "reference")?.Atom(2) ?? "";
			var locked = node.Atoms.Contains("locked") || node.Child("locked")?.Atom(1) == "yes";
			footprints.Add(new(uuid, reference, Nanometres(at?.Atom(1)), Nanometres(at?.Atom(2)), locked));
		}
		return footprints;
	}

	private static long Nanometres(string? millimetres) =>
		decimal.TryParse(millimetres, NumberStyles.Float, CultureInfo.InvariantCulture, out var mm) ? (long)Math.Round(mm * 1_000_000m) : 0;
}

/// <summary>A node of a KiCad s-expression file: an atom or a list.</summary>
public sealed class SExpr
{
	public string? Value { get; private init; }
	public List<SExpr> Items { get; } = [];
	public string? Head => Items.FirstOrDefault()?.Value;
	public IEnumerable<SExpr> Lists => Items.Where(i => i.Value is null);
	public IEnumerable<string> Atoms => Items.Where(i => i.Value is not null).Select(i => i.Value!);
	public SExpr? Child(string head) => Lists.FirstOrDefault(l => l.Head == head);
	public string? Atom(int index) => index < Items.Count ? Items[index].Value : null;

	public static SExpr Parse(string text)
	{
		var stack = new Stack<SExpr>();
		var root = new SExpr();
		stack.Push(root);
		for (var i = 0; i < text.Length; i++)
		{
			var c = text[i];
			if (char.IsWhiteSpace(c)) continue;
			if (c == '(') { var list = new SExpr(); stack.Peek().Items.Add(list); stack.Push(list); }
			else if (c == ')') { if (stack.Count > 1) stack.Pop(); }
			else if (c == '"')
			{
				var value = new StringBuilder();
				for (i++; i < text.Length && text[i] != '"'; i++)
					value.Append(text[i] == '\\' && i + 1 < text.Length ? text[++i] : text[i]);
				stack.Peek().Items.Add(new SExpr { Value = value.ToString() });
			}
			else
			{
				var start = i;
				while (i + 1 < text.Length && !char.IsWhiteSpace(text[i + 1]) && text[i + 1] is not ('(' or ')')) i++;
				stack.Peek().Items.Add(new SExpr { Value = text[start..(i + 1)] });
			}
		}
		// The file's own top-level list, e.g. (kicad_pcb ...).
		return root.Lists.FirstOrDefault() ?? root;
	}
}
