/*
 * Sets up LiveMarkdown's Avalonia renderer for companion responses: it installs the library styles
 * once per application, builds renderers with palettes, font sizes and a link handler, and
 * converts Markdown to plain text. A single process-wide pipeline hook disables HTML, turns images
 * into links, and neutralises any existing links in the component scheme. It then passes the
 * parsed document to the renderer's reference state, which rewrites reference-like tokens into
 * internal links. That state reaches the hook through a thread-static slot that is set only while
 * CreateRenderer constructs the renderer. Clicking a generated link looks up its URI and calls the
 * context's Navigate method; any other link opens only if it is an http or https address.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using LiveMarkdown.Avalonia;
using Markdig;
using Markdig.Parsers;
using Markdig.Renderers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Markdown = Markdig.Markdown;
using MenuItem = Avalonia.Controls.MenuItem;
using CodeInline = Markdig.Syntax.Inlines.CodeInline;
using TorlaVo.KiCad.Engineering;
using TextMateSharp.Grammars;

namespace TorlaVo.KiCad;

public static class CompanionMarkdown
{
	private static readonly object ConfigurationLock = new();
	/// <summary>
	/// Weak keys let Install add the styles at most once per application without keeping the
	/// application alive.
	/// </summary>
	private static readonly ConditionalWeakTable<Application, object?> InstalledApplications = [];
	/// <summary>
	/// Lets SetReferenceContext find the link state of a renderer made by CreateRenderer; the weak
	/// keys allow that renderer to be collected.
	/// </summary>
	private static readonly ConditionalWeakTable<MarkdownRenderer, ReferenceLinkState> ReferenceStates = [];
	private static readonly MarkdownPipeline PlainTextPipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().DisableHtml().Build();
	/// <summary>
	/// Non-null only during the renderer constructor in CreateRenderer, and only on its own thread;
	/// the ConfigurePipeline handler reads it to choose which state links the document.
	/// </summary>
	[ThreadStatic]
	private static ReferenceLinkState? _constructingReferenceState;

	private sealed class ReferenceLinkState
	{
		/// <summary>
		/// Matches a token that starts with a letter, has at least one digit, and may begin with
		/// '#', with no word character on either side; "R12" and "#U3" match, but "GND" does not.
		/// </summary>
		private static readonly Regex ReferencePattern = new(@"(?<![A-Za-z0-9_#])#?[A-Za-z][A-Za-z0-9_]*[0-9][A-Za-z0-9_]*(?![A-Za-z0-9_])", RegexOptions.Compiled | RegexOptions.CultureInvariant);
		/// <summary>
		/// URLs and e-mail addresses; reference matches overlapping them are not linked.
		/// </summary>
		private static readonly Regex UrlPattern = new(@"(?:[a-z][a-z0-9+.-]*://|www\.|mailto:)\S+|[\w.+-]+@[\w.-]+\.[a-z]{2,}", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
		private static readonly Regex BoardHint = new(@"\b(?:PCB|layout|board|footprints?)\b", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
		private static readonly Regex SchematicHint = new(@"\b(?:schematic|symbols?|sheets?)\b", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
		internal const string Scheme = "torlavo-component";

		private readonly object _sync = new();
		/// <summary>
		/// One URI per (reference, design) pair, so repeated mentions share a link; _targets maps
		/// that URI's string back to the navigation target.
		/// </summary>
		private readonly Dictionary<(string Reference, DesignKind? Design), Uri> _uris = [];
		private readonly Dictionary<string, (CompanionReferenceContext Context, string Reference, DesignKind? Design)> _targets = [];
		private CompanionReferenceContext? _context;
		public ReferenceLinkState(CompanionReferenceContext? context)
			=> _context = context;
		/// <summary>
		/// Clearing both maps makes URIs issued under the previous context stop navigating.
		/// </summary>
		internal void SetContext(CompanionReferenceContext? value)
		{
			lock (_sync)
			{
				_context = value;
				_uris.Clear();
				_targets.Clear();
			}
		}

		internal bool TryNavigate(Uri uri)
		{
			(CompanionReferenceContext Context, string Reference, DesignKind? Design) target;
			lock (_sync)
			{
				// Relative or unknown URIs return false, so the click handler falls back to
				// web-link handling.
				if (!uri.IsAbsoluteUri || !_targets.TryGetValue(uri.AbsoluteUri, out target))
					return false;
			}
			// Runs after the lock is released, so the lock is not held while the context
			// navigates.
			target.Context.Navigate(target.Reference, target.Design);
			return true;
		}

		internal void LinkDocument(MarkdownDocument document)
		{
			lock (_sync)
			{
				CompanionReferenceContext? context = _context;
				if (context is null)
					return;
				foreach (LeafBlock leaf in document.Descendants<LeafBlock>())
				{
					ContainerInline? inline = leaf.Inline;
					if (inline is null)
						continue;
					// Text of the whole block, joined from literals and inline code, used only for
					// the design hints.
					string visibleText = string.Join(" ", inline.Descendants().Select(inline => inline switch
					{
						LiteralInline literal => literal.Content.ToString(),
						CodeInline code => code.Content,
						_ => "",
					}));
					bool boardHint = BoardHint.IsMatch(visibleText);
					bool schematicHint = SchematicHint.IsMatch(visibleText);
					// Board needs a board word and no schematic word; Schematic needs the reverse;
					// both or neither gives null. For example, "Check R5 on the PCB" gives Board.
					DesignKind? design = boardHint switch
					{
						true when !schematicHint => DesignKind.Board,
						false when schematicHint => DesignKind.Schematic,
						_ => null,
					};
					// Snapshot, because inserting and removing siblings below changes the tree
					// during the loop.
					foreach (Inline source in inline.Descendants<Inline>().ToArray())
					{
						if (source.ContainsParentOfType<LinkInline>())
							continue;
						string? text = source switch
						{
							LiteralInline literal => literal.Content.ToString(),
							CodeInline code => code.Content,
							_ => null,
						};
						if (text is null)
							continue;
						MatchCollection occupied = UrlPattern.Matches(text);
						int processed = 0;
						foreach (Match match in ReferencePattern.Matches(text))
						{
							// The link shows the matched text, even though it navigates to the
							// resolved reference.
							if (!context.TryGetReference(match.Value, out string? resolvedReference)
								|| occupied.Any(url => match.Index < url.Index + url.Length && match.Index + match.Length > url.Index))
								continue;
							// processed marks the end of the last linked match; the text before
							// each match is re-emitted as the same kind of inline.
							if (match.Index > processed)
								source.InsertBefore(CreateText(source, text[processed..match.Index], processed));
							if (!_uris.TryGetValue((resolvedReference, design), out Uri? uri))
							{
								// A random path, so the URI means something only through the
								// _targets lookup.
								uri = new(Scheme + "://navigate/" + Guid.NewGuid().ToString("N"));
								_uris.Add((resolvedReference, design), uri);
								_targets.Add(uri.AbsoluteUri, (context, resolvedReference, design));
							}
							LinkInline link = new(uri.AbsoluteUri, "") { Span = source.Span };
							// Span ends are inclusive; with a source starting at 10 and "R5" at
							// index 4, the span is 14..15.
							link.AppendChild(new LiteralInline(match.Value) { Span = new(source.Span.Start + match.Index, source.Span.Start + match.Index + match.Length - 1) });
							source.InsertBefore(link);
							processed = match.Index + match.Length;
						}
						// No match was linked, so the source stays as it is.
						if (processed == 0)
							continue;
						if (processed < text.Length)
							source.InsertBefore(CreateText(source, text[processed..], processed));
						// The pieces were inserted before the source, so removing it leaves them
						// in its place.
						source.Remove();
					}
				}
			}
		}

		private static Inline CreateText(Inline source, string text, int offset)
		{
			// Split code spans keep their code formatting.
			Inline result = source is CodeInline ? new CodeInline(text) : new LiteralInline(text);
			result.Span = new(source.Span.Start + offset, source.Span.Start + offset + text.Length - 1);
			return result;
		}
	}

	public static void Install(Avalonia.Application app)
	{
		// Runs before the duplicate check, so the pipeline hook is registered even when the styles
		// are already present.
		ConfigureRendering();
		if (InstalledApplications.TryGetValue(app, out _))
			return;
		Uri uri = new("avares://LiveMarkdown.Avalonia/");
		app.Styles.Add(new StyleInclude(uri) { Source = new(uri, "Styles.axaml") });
		app.Resources.MergedDictionaries.Add(new ResourceInclude(uri) { Source = new(uri, "Defaults.axaml") });
		InstalledApplications.Add(app, new object());
	}

	public static MarkdownRenderer CreateRenderer(Action<string> status, CompanionReferenceContext? references = null)
	{
		ConfigureRendering();
		// Set just before construction and cleared in finally, so pipelines configured later on
		// this thread cannot pick up this state.
		ReferenceLinkState referenceState = new(references);
		_constructingReferenceState = referenceState;
		MarkdownRenderer renderer;
		try
		{
			renderer = new()
			{
				MarkdownBuilder = new ObservableStringBuilder(),
				LinkContextMenu = null,
				ImageBasePath = null,
				Focusable = true,
				CopyGesture = new(Key.C, OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control),
			};
		}
		finally
		{
			_constructingReferenceState = null;
		}
		ReferenceStates.Add(renderer, referenceState);
		renderer.Resources["FontSizeS"] = 12.0d;
		renderer.Resources["FontSizeM"] = 14.0d;
		renderer.Resources["FontSizeL"] = 15.0d;
		renderer.Resources["FontSizeXl"] = 16.0d;
		renderer.Resources["FontSize2Xl"] = 18.0d;
		renderer.Resources["FontSize3Xl"] = 20.0d;
		// ForegroundColor is resolved dynamically by the text style below, so it follows the theme
		// variant.
		renderer.Resources.ThemeDictionaries[ThemeVariant.Light] = Palette(false);
		renderer.Resources.ThemeDictionaries[ThemeVariant.Dark] = Palette(true);
		Styles styles = renderer.Styles;
		Style textStyle = new(selector => selector.OfType<MarkdownTextBlock>());
		textStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("ForegroundColor")));
		textStyle.Setters.Add(new Setter(TextBlock.LetterSpacingProperty, 0.0d));
		styles.Add(textStyle);
		renderer.CodeBlockColorTheme = ThemeName.LightPlus;
		// Starts as LightPlus and is updated only when the actual theme variant changes.
		renderer.ActualThemeVariantChanged += (_, _) => renderer.CodeBlockColorTheme = renderer.ActualThemeVariant == ThemeVariant.Dark ? ThemeName.DarkPlus : ThemeName.LightPlus;
		renderer.LinkClick += async (_, args) =>
		{
			// Always marked handled, so the renderer does nothing further with the click.
			args.Handled = true;
			if (args.HRef is Uri internalReference && referenceState.TryNavigate(internalReference))
				return;
			Uri? uri = args.HRef;
			// Only absolute http or https URIs without user info are opened.
			if (uri is not { IsAbsoluteUri: true, Scheme: "https" or "http" } || !string.IsNullOrEmpty(uri.UserInfo))
			{
				status("Only web links can be opened from a response.");
				return;
			}
			try
			{
				// A missing top level or a failed launch is reported through status.
				if (TopLevel.GetTopLevel(renderer) is not { } topLevel || !await topLevel.Launcher.LaunchUriAsync(uri))
					status("The link could not be opened.");
			}
			catch (Exception error) when (error is not OutOfMemoryException)
			{
				status("The link could not be opened.");
			}
		};
		return renderer;
	}

	public static void SetReferenceContext(MarkdownRenderer renderer, CompanionReferenceContext? references)
	{
		// Renderers not created by CreateRenderer are ignored.
		if (ReferenceStates.TryGetValue(renderer, out ReferenceLinkState? state))
			state.SetContext(references);
	}

	/// <summary>
	/// HTML is disabled here as well, and trailing line breaks are trimmed.
	/// </summary>
	public static string ToPlainText(string markdown)
		=> Markdown.ToPlainText(markdown, PlainTextPipeline).TrimEnd('\r', '\n');

	/// <summary>
	/// Registers the handler once per process; the lock keeps concurrent callers from adding it
	/// twice.
	/// </summary>
	private static void ConfigureRendering()
	{
		lock (ConfigurationLock)
		{
			if (_configured)
				return;
			MarkdownRenderer.ConfigurePipeline += pipeline =>
			{
				pipeline.DisableHtml();
				// Captured while the pipeline is configured; outside CreateRenderer it is null and
				// no references are linked.
				ReferenceLinkState? references = _constructingReferenceState;
				pipeline.DocumentProcessed += document =>
				{
					foreach (LinkInline link in document.Descendants<LinkInline>())
					{
						link.IsImage = false;
						// Existing links in the component scheme point to about:blank, so only the
						// links LinkDocument adds afterwards carry that scheme.
						if (link.Url?.StartsWith(ReferenceLinkState.Scheme + ":", StringComparison.OrdinalIgnoreCase) == true)
							link.Url = "about:blank";
					}
					// Snapshot, because ReplaceBy changes the tree; scheme autolinks are shown as
					// plain text.
					foreach (AutolinkInline autolink in document.Descendants<AutolinkInline>().ToArray())
					{
						if (!autolink.Url.StartsWith(ReferenceLinkState.Scheme + ":", StringComparison.OrdinalIgnoreCase))
							continue;
						autolink.ReplaceBy(new LiteralInline(autolink.Url) { Span = autolink.Span }, copyChildren: true);
					}
					references?.LinkDocument(document);
				};
			};
			_configured = true;
		}
	}

	/// <summary>
	/// Color and brush values for one theme variant, keyed by the resource names that the styles
	/// look up.
	/// </summary>
	private static ResourceDictionary Palette(bool dark) => new()
	{
		["ForegroundColor"] = Color.Parse(dark ? "#E6EBED" : "#263238"),
		["BorderColor"] = Color.Parse(dark ? "#4D5B60" : "#CBD5D8"),
		["BorderBrush"] = Brush.Parse(dark ? "#4D5B60" : "#CBD5D8"),
		["CardBackgroundColor"] = Color.Parse(dark ? "#242B30" : "#F4F7F8"),
		["SecondaryCardBackgroundColor"] = Color.Parse(dark ? "#1D2429" : "#EDF2F3"),
		["CodeInlineColor"] = Color.Parse(dark ? "#C7DDB9" : "#335D2B"),
		["QuoteBorderColor"] = Color.Parse(dark ? "#67BFB1" : "#14786D"),
	};

	/// <summary>
	/// Read and written only under ConfigurationLock.
	/// </summary>
	private static bool _configured;
}
