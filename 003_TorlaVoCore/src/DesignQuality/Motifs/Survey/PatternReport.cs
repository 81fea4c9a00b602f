/*
 * Builds one self-contained HTML worksheet for judging IC-supply examples and returns it as text.
 * Render fixes the page order: a head with inline styles, the top markup, an optional coverage
 * banner, the bottom markup, a JSON data island, then the inline script. EmbeddedData gathers the
 * examples, verdicts, conventions, crops and golden quantile cases into that island through
 * PatternJson. The static fields convert every style, markup and script block to line feeds once,
 * when the type initializes. In the browser the script reads the island, merges file verdicts with
 * verdicts made on the page, recomputes conventions from the accepted examples and checks its
 * quantile arithmetic against the golden cases.
 */
namespace TorlaVo.Core.DesignQuality.Motifs.Survey;

using System.Globalization;
using System.Text;
using System.Text.Json;

/// <summary>
/// <c>report.html</c>: the generated worksheet tool, one file with its data inlined and nothing
/// fetched but local sheet drawings. <see cref="Render"/> returns the page's text for the caller to
/// deliver; this type writes nothing.
/// </summary>
public static class PatternReport
{
    /// <summary>
    /// This is the coverage fraction at or above which no banner appears, and CoverageBanner
    /// compares against it through ConventionMath.AtLeast. The banner's text writes 90 % literally,
    /// so the text and this value agree only when both are kept in step by hand.
    /// </summary>
    private const double CoverageOwnerCall = 0.9;
    /// <summary>
    /// Only the browser tab title uses this. The visible h1 in TopMarkup is separate text, and this
    /// string is appended without escaping.
    /// </summary>
    private const string Title = "IC Supply Judging";
    /// <summary>
    /// Joined to the motif to form the browser-storage key, so motif decap is saved under
    /// torlavo.verdicts.decap and each motif keeps its own slot. On load, the script also drops
    /// saved documents whose motif or example id disagree. When the page's host exposes a shared
    /// database, the script moves to it asynchronously. It carries over and writes only the
    /// verdicts changed in this session, and from then on a live listener replaces the page's
    /// verdict map with every valid document in the shared collection. If that listener fails, the
    /// page falls back to memory mode.
    /// </summary>
    private const string StorageKeyPrefix = "torlavo.verdicts.";

    /// <summary>The page's text: data inlined by <see cref="PatternJson"/>, exactly one line feed at the end.</summary>
    public static string Render(ExamplesDocument examples, VerdictsDocument verdicts,
        ConventionSet conventions, CropsDocument? crops, NetsDocument? nets)
    {
        // Only these three are required. A null crops shows every picture as missing, and a null
        // nets shows no coverage banner. The checks run before any serialization, so a null
        // argument throws ArgumentNullException before any work is done.
        ArgumentNullException.ThrowIfNull(examples);
        // The script counts a verdict time, from this document or made on the page, only as an
        // instant of a strict shape: seconds, an optional fraction of 1 to 7 digits, then Z or an
        // offset. It also requires a year of at least 1, a day that exists and an offset of at
        // most 14:00 with minutes below 60. Day 30 of the second month fails, because the date
        // object rolls it into the third month. A page verdict with a failing time never beats a
        // current, non-pending file verdict.
        ArgumentNullException.ThrowIfNull(verdicts);
        // The script computes a live counterpart of this document. For a categorical feature, the
        // dominant value is the one with the largest weighted share. Values are visited in ordinal
        // order, and a later one replaces the leader only when it beats it by more than 1e-9, so
        // with a and b both at 0.5, a stays dominant. A boolean feature reports the weighted share
        // of rows that are exactly true, and anything else counts as false. A numeric feature
        // reports p10 to p90 plus its minimum and maximum.
        ArgumentNullException.ThrowIfNull(conventions);

        // The data is serialized first because it is the largest variable part of the page and its
        // length feeds the builder's capacity.
        var data = EmbeddedData(examples, verdicts, conventions, crops);
        // The capacity is only a starting size: the data, styles and script lengths plus 8192
        // characters for the fixed markup and the banner. If the estimate is short, StringBuilder
        // grows; it never truncates.
        var page = new StringBuilder(data.Length + Styles.Length + PageScript.Length + 8192);
        // The order of these appends matters. The data island must come before the script element,
        // because the inline script runs as soon as the parser reaches it and reads pattern-data
        // by id at once; placed later, the island would not exist yet. The banner sits between the
        // two markup halves, after the hidden golden alert and before the noscript notice. Every
        // appended piece ends in a line feed, and the last is the closing html tag with one line
        // feed. An empty banner therefore adds no blank line.
        page.Append("<!doctype html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n")
            .Append("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1,viewport-fit=cover\">\n")
            .Append("<title>").Append(Title).Append("</title>\n")
            .Append("<style>\n").Append(Styles).Append("\n</style>\n</head>\n<body>\n")
            .Append(PageTop).Append('\n')
            .Append(CoverageBanner(nets))
            .Append(PageBottom).Append('\n')
            .Append("<script type=\"application/json\" id=\"pattern-data\">").Append(data).Append("</script>\n")
            .Append("<script id=\"pattern-report-script\">\n").Append(PageScript).Append("\n</script>\n")
            .Append("</body>\n</html>\n");
        // The text is returned whole. Writing it out is left to the caller, and so is placing the
        // sheets folder beside it, which the script's relative drawing links expect.
        return page.ToString();
    }

    private static string EmbeddedData(ExamplesDocument examples, VerdictsDocument verdicts,
        ConventionSet conventions, CropsDocument? crops)
    {
        // PatternJson.Write supplies the Utf8JsonWriter and returns the finished text. Everything
        // in this callback writes into that one writer, so the members appear in the order written
        // here.
        var json = PatternJson.Write(writer =>
        {
            // At boot the script parses this object from the island's text. A missing
            // verdicts.verdicts or conventions.features becomes an empty object. Crops are indexed
            // by sheet key and by example id, so each card finds its picture directly.
            writer.WriteStartObject();
            // At boot the script reads this key from browser storage. If reaching or reading
            // storage throws, verdicts live only in memory for the tab. Saved text that cannot be
            // parsed is ignored with a notice, and saving continues. Each verdict click stores a
            // fresh document stamped with the current time to the whole second. A refused write
            // drops the page to memory mode with a notice. In shared-store mode, writes for one
            // example are chained, so a set followed by a Clear lands in click order. A failed
            // write there leaves the verdict on the page.
            writer.WriteString("storageKey", StorageKeyPrefix + examples.Motif);
            // The script recomputes conventions live from this document. For each feature that is
            // not informational, it gathers the accepted examples that carry a value. It skips
            // examples marked railScopedOnly unless the feature's appliesWhen begins with
            // representative. Each row weighs 1/k, where k is that design's row count, so every
            // design totals 1: three rows from design A and one from B weigh 1/3 each and 1, for a
            // total of 2. A convention is weak with fewer than 2 vendors, 8 rows or 4 designs, and
            // numeric conventions flag their tail below 10 designs.
            WriteDocument(writer, "examples", ExamplesJson.Serialize(examples));
            // The script merges this document with verdicts made on the page. A page verdict
            // counts only for the example's current fingerprint. It wins when the file entry is
            // absent, pending or for another fingerprint, or when its time is strictly later than
            // a file time that is itself valid or invalid. Equal times keep the file verdict:
            // 10:00:00Z against a file 10:00:00Z loses, while 10:00:01Z wins. A file verdict
            // counts only with a matching fingerprint and a verdict other than pending; otherwise
            // the example shows as pending.
            WriteDocument(writer, "verdicts", VerdictsJson.Serialize(verdicts));
            // This document feeds only the Built column. That column shows its dominant share,
            // true share, or p75 and p90 beside the live values, marks weak entries, and shows a
            // dash for a feature the document lacks. The live column never reads it.
            WriteDocument(writer, "conventions", ConventionsJson.Serialize(conventions));
            // With null here, the script shows every picture as missing and says the survey ran
            // without the sheet exporter. A non-null document whose sheet has no file gives the
            // other message instead: that the sheet was not exported.
            if (crops is null)
            {
                writer.WriteNull("crops");
            }
            else
            {
                // Each crop names its sheet and a viewBox in millimetres. The script draws the
                // file sheets/<key>.svg at the sheet's full width and height inside an svg with
                // that viewBox, so only the window shows. A clamped crop is captioned as cut to
                // 120 mm around the supply pin.
                WriteDocument(writer, "crops", CropsJson.Serialize(crops));
            }

            // Each case has values, p and an expected result, and the script runs every case
            // through its own weightedQuantile at boot. Any result not strictly equal to the
            // expected one reveals the alert banner, which names the first failure. The quantile
            // is weighted nearest rank. For p of 0.5 or more, it walks the values in ascending
            // order until the cumulative weight reaches p times the total minus 1e-9. Below 0.5,
            // it walks them in descending order against 1 − p. With the values 1 to 4 at weight 1,
            // p 0.9 targets 3.6 and returns 4, p 0.5 returns 2, and p 0.1 returns 1.
            WriteDocument(writer, "golden", ConventionGoldenVector.ToJson());
            writer.WriteEndObject();
        });

        // `<` inside data never closes the enclosing script element.
        return json.TrimEnd('\n').Replace("<", "\\u003c", StringComparison.Ordinal);
    }

    /// <summary>
    /// Embeds a document already produced by its own serializer as this property's value. The text
    /// is unchanged except for the trailing line feed, so the island carries exactly what that
    /// serializer wrote. WriteRawValue validates the text by default and throws on malformed JSON.
    /// </summary>
    private static void WriteDocument(Utf8JsonWriter writer, string name, string documentJson)
    {
        writer.WritePropertyName(name);
        // Only the trailing line feed is removed. Whitespace inside the document stays as the
        // serializer wrote it.
        writer.WriteRawValue(documentJson.TrimEnd('\n'));
    }

    /// <summary>Below the owner-chosen 90 % value-parse coverage line, name the rest in nets.json.</summary>
    private static string CoverageBanner(NetsDocument? nets)
    {
        // With no nets document, or with coverage at or above the line, this returns an empty
        // string, which Render appends as nothing.
        if (nets is null || ConventionMath.AtLeast(nets.Coverage, CoverageOwnerCall))
        {
            return string.Empty;
        }

        // The percent is floored so it never rounds up to the threshold: coverage 0.8996 shows 89,
        // not 90. The 1e-9 nudge lets a product that lands a hair under a whole percent through
        // floating-point error still floor to that percent.
        var percent = (int)Math.Floor(nets.Coverage * 100 + 1e-9);
        // This is the count of all decoupling-cap values, parsed or not. The banner shows the
        // parsed count over this total.
        var values = nets.ValuesParsed + nets.ValuesUnparsed;
        // The invariant culture keeps the number formatting independent of the machine's culture.
        // The paragraph carries role status and ends in a line feed, so the bottom markup starts
        // on its own line.
        return string.Create(CultureInfo.InvariantCulture,
            $"<p class=\"banner banner-warn\" id=\"coverage-banner\" role=\"status\">Owner call: value-parse coverage {percent} % is below 90 % ({nets.ValuesParsed} of {values} decoupling-cap values parsed; nets.json lists the unparsed ones).</p>\n");
    }

    // --- Sheet styles (CSS custom properties; prefers-color-scheme dark) ------

    private const string StyleSheet = """
        :root {
          --ground: #f2f4f3;
          --surface: #ffffff;
          --surface-sunk: #e8ecea;
          --ink: #1a2427;
          --muted: #55656a;
          --line: #d2d9d6;
          --line-strong: #a9b4b0;
          --accent: #1f5d75;
          --on-accent: #ffffff;
          --accept: #2c7549;
          --accept-soft: #e0efe5;
          --reject: #a53a36;
          --reject-soft: #f5e2df;
          --pending: #7d5c00;
          --pending-soft: #f3ead0;
          --warn: #6b4b00;
          --warn-soft: #f6ecce;
          --alert: #9e2a26;
          --on-alert: #ffffff;
          --paper: #ffffff;
          --focus: #2a7ea1;
          --font-body: system-ui, -apple-system, "Segoe UI", Roboto, "Helvetica Neue", Arial, sans-serif;
          --font-mono: ui-monospace, "Cascadia Mono", "SFMono-Regular", Menlo, Consolas, "Liberation Mono", monospace;
        }
        @media (prefers-color-scheme: dark) {
          :root:not([data-theme="light"]) {
            color-scheme: dark;
            --ground: #101517;
            --surface: #182023;
            --surface-sunk: #1f292c;
            --ink: #e1e8e6;
            --muted: #9aa9ad;
            --line: #2b373a;
            --line-strong: #455458;
            --accent: #7fbad2;
            --on-accent: #0c1416;
            --accept: #74c492;
            --accept-soft: #1b3325;
            --reject: #eb8a84;
            --reject-soft: #3a1f1d;
            --pending: #dcb656;
            --pending-soft: #362c12;
            --warn: #e5c46a;
            --warn-soft: #33290f;
            --alert: #7a2420;
            --on-alert: #ffe9e6;
            --paper: #ffffff;
            --focus: #8cc8e0;
          }
        }
        :root[data-theme="dark"] {
          color-scheme: dark;
          --ground: #101517;
          --surface: #182023;
          --surface-sunk: #1f292c;
          --ink: #e1e8e6;
          --muted: #9aa9ad;
          --line: #2b373a;
          --line-strong: #455458;
          --accent: #7fbad2;
          --on-accent: #0c1416;
          --accept: #74c492;
          --accept-soft: #1b3325;
          --reject: #eb8a84;
          --reject-soft: #3a1f1d;
          --pending: #dcb656;
          --pending-soft: #362c12;
          --warn: #e5c46a;
          --warn-soft: #33290f;
          --alert: #7a2420;
          --on-alert: #ffe9e6;
          --paper: #ffffff;
          --focus: #8cc8e0;
        }
        *, *::before, *::after { box-sizing: border-box; }
        [hidden] { display: none !important; }
        body {
          margin: 0;
          background: var(--ground);
          color: var(--ink);
          font-family: var(--font-body);
          font-size: 15px;
          line-height: 1.5;
          padding-inline: 16px;
          padding-block: 24px 64px;
        }
        .page { max-width: 1440px; margin-inline: auto; display: grid; gap: 20px; }
        h1, h2, h3 { margin: 0; line-height: 1.25; text-wrap: balance; }
        h1 { font-size: 1.75rem; letter-spacing: -0.01em; }
        h2 { font-size: 1.125rem; }
        h3 { font-size: 1rem; font-family: var(--font-mono); font-weight: 600; overflow-wrap: anywhere; }
        .eyebrow { margin: 0 0 4px; font-size: 0.75rem; font-weight: 600; letter-spacing: 0.08em; text-transform: uppercase; color: var(--muted); }
        .lede { margin: 6px 0 0; max-width: 70ch; color: var(--muted); }
        .masthead { display: flex; flex-wrap: wrap; align-items: flex-end; justify-content: space-between; gap: 16px; padding-bottom: 16px; border-bottom: 1px solid var(--line); }
        .tally { display: flex; gap: 8px; margin: 0; }
        .tally div { min-width: 5.5rem; padding: 8px 12px; border: 1px solid var(--line); border-radius: 6px; background: var(--surface); }
        .tally dt { font-size: 0.75rem; font-weight: 600; letter-spacing: 0.06em; text-transform: uppercase; color: var(--muted); }
        .tally dd { margin: 0; font-size: 1.375rem; font-weight: 700; font-variant-numeric: tabular-nums; }
        .banner { margin: 0; padding: 12px 16px; border-radius: 6px; font-weight: 600; }
        .banner-alert { background: var(--alert); color: var(--on-alert); }
        .banner-warn { background: var(--warn-soft); color: var(--warn); border: 1px solid var(--warn); }
        .panel { display: grid; gap: 8px; padding: 16px; border: 1px solid var(--line); border-radius: 6px; background: var(--surface); }
        .panel-head { display: flex; flex-wrap: wrap; justify-content: space-between; align-items: baseline; gap: 8px; }
        .hint { margin: 0; font-size: 0.875rem; color: var(--muted); }
        .table-wrap { overflow-x: auto; }
        table { width: 100%; border-collapse: collapse; font-variant-numeric: tabular-nums; }
        th, td { padding: 6px 10px; text-align: left; vertical-align: top; border-bottom: 1px solid var(--line); }
        thead th { font-size: 0.75rem; font-weight: 600; letter-spacing: 0.06em; text-transform: uppercase; white-space: nowrap; color: var(--muted); }
        tbody th { font-family: var(--font-mono); font-weight: 500; white-space: nowrap; }
        .num { text-align: right; }
        .status-weak { color: var(--pending); }
        .status-ok { color: var(--accept); }
        .built { color: var(--muted); }
        .toolbar { position: sticky; top: env(safe-area-inset-top, 0px); z-index: 2; display: flex; flex-wrap: wrap; align-items: flex-end; gap: 12px; padding-block: 12px; background: var(--ground); border-bottom: 1px solid var(--line); }
        .toolbar label { display: grid; gap: 2px; font-size: 0.75rem; font-weight: 600; letter-spacing: 0.04em; text-transform: uppercase; color: var(--muted); }
        select, textarea { font: inherit; color: var(--ink); background: var(--surface); border: 1px solid var(--line-strong); border-radius: 4px; }
        select { max-width: 100%; padding: 5px 8px; font-size: 0.875rem; letter-spacing: normal; text-transform: none; }
        .btn { padding: 6px 14px; font: inherit; font-size: 0.875rem; font-weight: 600; color: var(--ink); background: var(--surface); border: 1px solid var(--line-strong); border-radius: 4px; cursor: pointer; }
        .btn:hover { border-color: var(--ink); }
        .btn:disabled { opacity: 0.5; cursor: default; }
        .btn-primary { margin-left: auto; color: var(--on-accent); background: var(--accent); border-color: var(--accent); }
        .btn-accept[aria-pressed="true"] { color: var(--surface); background: var(--accept); border-color: var(--accept); }
        .btn-reject[aria-pressed="true"] { color: var(--surface); background: var(--reject); border-color: var(--reject); }
        :focus-visible { outline: 2px solid var(--focus); outline-offset: 2px; }
        .store-line, .shown { margin: 0; font-size: 0.875rem; color: var(--muted); }
        .export-fallback { display: grid; gap: 6px; }
        .export-fallback textarea { width: 100%; padding: 8px; font-family: var(--font-mono); font-size: 0.8125rem; }
        .cards { display: grid; grid-template-columns: repeat(auto-fill, minmax(min(100%, 540px), 1fr)); gap: 16px; align-items: start; }
        .card { display: grid; gap: 12px; min-width: 0; padding: 16px; border: 1px solid var(--line); border-radius: 6px; background: var(--surface); }
        .placeholder { min-height: 14rem; align-content: start; }
        .card-head { display: flex; justify-content: space-between; align-items: baseline; gap: 12px; }
        .pill { flex: none; padding: 2px 8px; font-size: 0.6875rem; font-weight: 700; letter-spacing: 0.08em; text-transform: uppercase; border-radius: 999px; }
        .pill-pending { color: var(--pending); background: var(--pending-soft); }
        .pill-accept { color: var(--accept); background: var(--accept-soft); }
        .pill-reject { color: var(--reject); background: var(--reject-soft); }
        .meta { display: grid; grid-template-columns: max-content 1fr; gap: 2px 12px; margin: 0; font-size: 0.875rem; }
        .meta dt { color: var(--muted); }
        .meta dd { margin: 0; overflow-wrap: anywhere; }
        .chip { display: inline-block; padding: 0 6px; font-size: 0.75rem; font-weight: 600; color: var(--warn); background: var(--warn-soft); border-radius: 4px; }
        .crop { display: grid; gap: 4px; margin: 0; }
        .crop svg { display: block; width: 100%; height: auto; max-height: 460px; background: var(--paper); border: 1px solid var(--line); border-radius: 4px; }
        .crop-missing { padding: 16px; background: var(--surface-sunk); border: 1px dashed var(--line-strong); border-radius: 4px; }
        table.features th, table.features td { padding: 3px 8px; font-size: 0.875rem; }
        .value { font-family: var(--font-mono); overflow-wrap: anywhere; }
        .value-partial { color: var(--pending); }
        .value-na { color: var(--muted); }
        .tag { margin-left: 6px; font-family: var(--font-body); font-size: 0.6875rem; letter-spacing: 0.06em; text-transform: uppercase; color: var(--muted); }
        .history { display: grid; gap: 4px; padding: 10px 12px; font-size: 0.875rem; color: var(--ink); background: var(--warn-soft); border-radius: 4px; }
        .history:empty { display: none; }
        .history strong { color: var(--warn); }
        .history p { margin: 0; }
        .history ul, details ul { margin: 4px 0 0; padding-left: 18px; font-family: var(--font-mono); font-size: 0.8125rem; overflow-wrap: anywhere; }
        details summary { font-size: 0.875rem; color: var(--muted); cursor: pointer; }
        .controls { display: grid; gap: 6px; }
        .buttons { display: flex; flex-wrap: wrap; gap: 8px; }
        .note-label { font-size: 0.75rem; font-weight: 600; letter-spacing: 0.04em; text-transform: uppercase; color: var(--muted); }
        .note { width: 100%; padding: 6px 8px; resize: vertical; }
        .identity { margin: 0; font-family: var(--font-mono); font-size: 0.75rem; color: var(--muted); overflow-wrap: anywhere; }
        .empty { color: var(--muted); }
        @media (max-width: 640px) {
          .btn-primary { margin-left: 0; }
          .tally { width: 100%; }
          .tally div { flex: 1; min-width: 0; }
        }
        @media (prefers-reduced-motion: reduce) {
          html { scroll-behavior: auto; }
        }
        """;

    /// <summary>
    /// The sheet is converted to line feeds once, because a raw string literal keeps the source
    /// file's own line endings. Colours are custom properties. The dark set applies under a dark
    /// system preference unless the root has data-theme light, and always applies with data-theme
    /// dark. The [hidden] rule uses !important so the hidden attribute beats the export fallback's
    /// display grid. Cards fill columns at least 540 px wide, or the full width on narrow screens.
    /// </summary>
    private static readonly string Styles = StyleSheet.ReplaceLineEndings("\n");

    // --- Page markup -----------------------------------------------------------------------------------

    private const string TopMarkup =
        "<div class=\"page\">\n" +
        "<header class=\"masthead\">\n" +
        "  <div>\n" +
        "    <p class=\"eyebrow\">Layout pattern library · IC supply</p>\n" +
        "    <h1>IC supply judging</h1>\n" +
        "    <p class=\"lede\" id=\"survey-line\">Loading the survey.</p>\n" +
        "    <p class=\"lede\">Accept a drawing when it is a good human solution to learn from. Only accepted drawings shape the conventions.</p>\n" +
        "  </div>\n" +
        "  <dl class=\"tally\">\n" +
        "    <div><dt>Pending</dt><dd id=\"count-pending\">0</dd></div>\n" +
        "    <div><dt>Accepted</dt><dd id=\"count-accept\">0</dd></div>\n" +
        "    <div><dt>Rejected</dt><dd id=\"count-reject\">0</dd></div>\n" +
        "  </dl>\n" +
        "</header>\n" +
        "<p class=\"banner banner-alert\" id=\"golden-banner\" role=\"alert\" hidden></p>";

    /// <summary>
    /// The script looks up the ids in this markup. The verdict filter's values pending, accept and
    /// reject are the verdict strings themselves. Its changed option picks examples with no winning
    /// page verdict whose file verdict went pending with a previous one, names another fingerprint,
    /// or accepted values that differ from the current ones. The value filter stays disabled until
    /// a feature is chosen. It then lists measured values first, with numbers in numeric order,
    /// then partial, then not applicable. Sorting falls back through design, sheet, anchor and
    /// qualifier, then id. The hint's 8, 4, 2 and 10 are plain text, separate from the script's
    /// thresholds.
    /// </summary>
    private const string BottomMarkup =
        "<noscript><p class=\"banner banner-warn\">This worksheet needs JavaScript to list the examples and record verdicts.</p></noscript>\n" +
        "<section class=\"panel\" aria-labelledby=\"conventions-heading\">\n" +
        "  <div class=\"panel-head\">\n" +
        "    <h2 id=\"conventions-heading\">Conventions from the accepted drawings</h2>\n" +
        "    <p class=\"hint\" id=\"golden-status\"></p>\n" +
        "  </div>\n" +
        "  <p class=\"hint\" id=\"accepted-line\"></p>\n" +
        "  <div class=\"table-wrap\">\n" +
        "    <table>\n" +
        "      <thead>\n" +
        "        <tr><th scope=\"col\">Feature</th><th scope=\"col\">Scoring</th><th scope=\"col\" class=\"num\">n</th>" +
        "<th scope=\"col\" class=\"num\">Designs</th><th scope=\"col\">Vendors</th>" +
        "<th scope=\"col\">Live convention</th><th scope=\"col\">Evidence</th><th scope=\"col\">Built</th></tr>\n" +
        "      </thead>\n" +
        "      <tbody id=\"convention-body\"></tbody>\n" +
        "    </table>\n" +
        "  </div>\n" +
        "  <p class=\"hint\">Each design weighs 1 in total. A convention is weak below 8 examples, 4 designs or 2 vendors, and the p90 test needs 10 designs. Built is the committed conventions.json.</p>\n" +
        "</section>\n" +
        "<section class=\"toolbar\" aria-label=\"Filter, sort and export\">\n" +
        "  <label for=\"filter-feature\">Feature<select id=\"filter-feature\"><option value=\"\">Any feature</option></select></label>\n" +
        "  <label for=\"filter-value\">Value<select id=\"filter-value\" disabled><option value=\"\">Any value</option></select></label>\n" +
        "  <label for=\"filter-verdict\">Verdict<select id=\"filter-verdict\"><option value=\"\">All</option>" +
        "<option value=\"pending\">Pending</option><option value=\"accept\">Accepted</option>" +
        "<option value=\"reject\">Rejected</option><option value=\"changed\">Changed since verdict</option></select></label>\n" +
        "  <label for=\"filter-quarantine\">Quarantine<select id=\"filter-quarantine\"><option value=\"\">All</option></select></label>\n" +
        "  <label for=\"sort-by\">Sort by<select id=\"sort-by\"><option value=\"design\">Design</option>" +
        "<option value=\"sheet\">Sheet</option><option value=\"anchor\">Anchor</option></select></label>\n" +
        "  <button type=\"button\" class=\"btn btn-primary\" id=\"copy-verdicts\">Copy verdicts</button>\n" +
        "</section>\n" +
        "<p class=\"store-line\" id=\"store-status\" role=\"status\"></p>\n" +
        "<div class=\"export-fallback\" id=\"export-fallback\" hidden>\n" +
        "  <label for=\"export-text\">The clipboard is blocked here. Select all of this text and copy it:</label>\n" +
        "  <textarea id=\"export-text\" rows=\"8\" readonly></textarea>\n" +
        "</div>\n" +
        "<p class=\"shown\" id=\"shown-count\"></p>\n" +
        "<main id=\"examples\" class=\"cards\" aria-label=\"Examples\"></main>\n" +
        "</div>";

    /// <summary>
    /// The script fills this top markup at boot. survey-line gets the classifier version and the
    /// sheet counts. The three tally cells count each example's effective verdict again on every
    /// refresh. golden-banner stays hidden until a golden case fails. Like the other blocks, it is
    /// converted to line feeds.
    /// </summary>
    private static readonly string PageTop = TopMarkup.ReplaceLineEndings("\n");
    /// <summary>
    /// Copy verdicts exports only the verdicts made on this page. The output is a JSON array of
    /// their documents, ordered by example id, indented by two spaces and ending in a line feed.
    /// When the clipboard API is missing, throws or refuses, the export fallback appears with the
    /// text selected. After a successful copy, the button shows the count for 2.5 s until
    /// renderStore restores its label. A card's note is saved with its verdict. Editing the note
    /// while a page verdict holds restamps that verdict; otherwise the text waits as a draft until
    /// Accept or Reject.
    /// </summary>
    private static readonly string PageBottom = BottomMarkup.ReplaceLineEndings("\n");

    // --- The page's script -----------------------------------------------------------------------------

    private const string ScriptSource = """
        (function () {
          "use strict";

          const TOLERANCE = 1e-9;
          const SVG_NS = "http://www.w3.org/2000/svg";
          const SORT_KEYS = {
            design: ["design", "sheet", "anchor", "qualifier"],
            sheet: ["sheet", "design", "anchor", "qualifier"],
            anchor: ["anchor", "design", "sheet", "qualifier"]
          };
          const VERDICT_LABELS = { pending: "Pending", accept: "Accepted", reject: "Rejected" };
          const SCORING_LABELS = {
            byShare: "by share",
            presenceByShare: "presence",
            lowerIsBetter: "lower is better",
            higherIsBetter: "higher is better"
          };
          const QUARANTINE_WHY = {
            quarantined: "design.json marks this sheet unhealthy or the design quarantined. Judge the drawing itself.",
            unrated: "No design.json rates this design."
          };

          function ordinal(a, b) {
            if (a < b) {
              return -1;
            }
            return a > b ? 1 : 0;
          }

          function byValueThenId(a, b) {
            if (a.value < b.value) {
              return -1;
            }
            if (a.value > b.value) {
              return 1;
            }
            return ordinal(a.id, b.id);
          }

          function byDesignThenId(a, b) {
            const design = ordinal(a.design, b.design);
            return design !== 0 ? design : ordinal(a.id, b.id);
          }

          function hasValue(example, name) {
            return Object.prototype.hasOwnProperty.call(example.features, name);
          }

          // Numbers read as examples.json writes them: at most 4 decimals.
          function formatNumber(value) {
            return String(Math.round(value * 10000) / 10000);
          }

          function formatValue(value) {
            if (typeof value === "boolean") {
              return value ? "true" : "false";
            }
            if (typeof value === "number") {
              return formatNumber(value);
            }
            return String(value);
          }

          function percent(share) {
            return Math.round(share * 100) + " %";
          }

          function element(tag, className, text) {
            const node = document.createElement(tag);
            if (className) {
              node.className = className;
            }
            if (text !== undefined && text !== null) {
              node.textContent = String(text);
            }
            return node;
          }

          // Spec 6.1 quantile: weighted nearest rank, mirrored; W summed in (value, id) order.
          function weightedQuantile(values, p) {
            if (values.length === 0) {
              return null;
            }
            const ascending = values.slice().sort(byValueThenId);
            let total = 0;
            for (const item of ascending) {
              total += item.weight;
            }
            const upper = p >= 0.5;
            const order = upper ? ascending : ascending.slice().reverse();
            const target = (upper ? p : 1 - p) * total - TOLERANCE;
            let cumulative = 0;
            for (const item of order) {
              cumulative += item.weight;
              if (cumulative >= target) {
                return item.value;
              }
            }
            return order[order.length - 1].value;
          }

          function checkGolden(cases) {
            const failures = [];
            for (const goldenCase of cases || []) {
              const actual = weightedQuantile(goldenCase.values, goldenCase.p);
              if (actual !== goldenCase.expected) {
                failures.push({ name: goldenCase.name, expected: goldenCase.expected, actual: actual });
              }
            }
            return failures;
          }

          function addCategorical(convention, rows, total) {
            const categories = new Map();
            for (const row of rows) {
              let entry = categories.get(row.value);
              if (!entry) {
                entry = { n: 0, designs: new Set(), weight: 0 };
                categories.set(row.value, entry);
              }
              entry.n += 1;
              entry.designs.add(row.design);
              entry.weight += row.weight;
            }
            const counts = Object.create(null);
            let dominant = null;
            let best = 0;
            for (const value of Array.from(categories.keys()).sort(ordinal)) {
              const entry = categories.get(value);
              const share = entry.weight / total;
              counts[value] = { n: entry.n, designs: entry.designs.size, share: share };
              if (dominant === null || share > best + TOLERANCE) {
                dominant = value;
                best = share;
              }
            }
            convention.dominant = dominant;
            convention.share = best;
            convention.counts = counts;
            convention.evidence = rows.filter(function (row) { return row.value === dominant; })
              .map(function (row) { return row.id; }).sort(ordinal);
          }

          function addBoolean(convention, rows, total) {
            let trueWeight = 0;
            for (const row of rows) {
              if (row.value === true) {
                trueWeight += row.weight;
              }
            }
            convention.shareTrue = trueWeight / total;
            convention.evidence = rows.filter(function (row) { return row.value === true; })
              .map(function (row) { return row.id; }).sort(ordinal);
            convention.evidenceFalse = rows.filter(function (row) { return row.value !== true; })
              .map(function (row) { return row.id; }).sort(ordinal);
          }

          function addNumeric(convention, rows) {
            const values = rows.map(function (row) { return { value: row.value, id: row.id, weight: row.weight }; });
            convention.weakTail = convention.designs < 10;
            convention.p10 = weightedQuantile(values, 0.1);
            convention.p25 = weightedQuantile(values, 0.25);
            convention.p50 = weightedQuantile(values, 0.5);
            convention.p75 = weightedQuantile(values, 0.75);
            convention.p90 = weightedQuantile(values, 0.9);
            let min = rows[0].value;
            let max = rows[0].value;
            for (const row of rows) {
              min = row.value < min ? row.value : min;
              max = row.value > max ? row.value : max;
            }
            convention.min = min;
            convention.max = max;
            convention.evidence = rows.map(function (row) { return row.id; }).sort(ordinal);
          }

          // Spec 6.1: weight 1/k per design, shares summed in (design, id) order, thresholds with the 1e-9 tolerance.
          function conventionFor(definition, rows) {
            rows.sort(byDesignThenId);
            const perDesign = new Map();
            for (const row of rows) {
              perDesign.set(row.design, (perDesign.get(row.design) || 0) + 1);
            }
            let total = 0;
            const vendorWeights = new Map();
            for (const row of rows) {
              row.weight = 1 / perDesign.get(row.design);
              total += row.weight;
              vendorWeights.set(row.vendor, (vendorWeights.get(row.vendor) || 0) + row.weight);
            }
            let largestVendor = 0;
            for (const weight of vendorWeights.values()) {
              largestVendor = weight > largestVendor ? weight : largestVendor;
            }
            const convention = {
              feature: definition.name,
              kind: definition.kind,
              unit: definition.unit,
              n: rows.length,
              designs: perDesign.size,
              vendors: vendorWeights.size,
              largestVendorShare: largestVendor / total,
              weak: false,
              weakTail: false
            };
            convention.weak = convention.vendors < 2 || convention.n < 8 || convention.designs < 4;
            if (definition.kind === "categorical") {
              addCategorical(convention, rows, total);
            } else if (definition.kind === "boolean") {
              addBoolean(convention, rows, total);
            } else {
              addNumeric(convention, rows);
            }
            return convention;
          }

          function buildConventions(examplesDocument, accepted) {
            const conventions = [];
            for (const definition of examplesDocument.features) {
              if (definition.scoring === "informational") {
                continue;
              }
              const railScoped = definition.appliesWhen.indexOf("representative") === 0;
              const rows = [];
              for (const example of examplesDocument.examples) {
                if (!accepted.has(example.id) || (example.railScopedOnly && !railScoped) || !hasValue(example, definition.name)) {
                  continue;
                }
                rows.push({ id: example.id, design: example.design, vendor: example.vendor, value: example.features[definition.name] });
              }
              if (rows.length > 0) {
                conventions.push(conventionFor(definition, rows));
              }
            }
            return conventions;
          }

          // Verdict times: Task 12's VerdictTime rule. The ISO-8601 shape (seconds, a fraction of 1 to 7 digits, Z or
          // +hh:mm / -hh:mm), a calendar day that exists and an offset of at most 14:00.
          const INSTANT = /^([0-9]{4})-([0-9]{2})-([0-9]{2})T(?:[01][0-9]|2[0-3]):[0-5][0-9]:[0-5][0-9](?:\.[0-9]{1,7})?(?:Z|[+-]([0-9]{2}):([0-9]{2}))$/;

          function isInstant(text) {
            const match = typeof text === "string" ? INSTANT.exec(text) : null;
            if (!match) {
              return false;
            }
            const year = Number(match[1]);
            const month = Number(match[2]);
            const day = Number(match[3]);
            const calendar = new Date(0);
            calendar.setUTCFullYear(year, month - 1, day);
            if (year < 1 || calendar.getUTCFullYear() !== year || calendar.getUTCMonth() !== month - 1 || calendar.getUTCDate() !== day) {
              return false;
            }
            if (match[4] !== undefined && (Number(match[5]) > 59 || Number(match[4]) * 60 + Number(match[5]) > 14 * 60)) {
              return false;
            }
            return !Number.isNaN(Date.parse(text));
          }

          // Task 12's recency rule (spec 5.3 rules 3 and 4) on the page: a page verdict replaces the embedded
          // verdicts.json entry only when it judges the current drawing and the entry does not, the entry is pending or
          // absent, or the page verdict's time is a strictly later instant. Otherwise the stored verdict stands, with its
          // seen values and previous, exactly as the next merge will decide.
          function pageVerdictWins(example, stored, local) {
            if (!local || local.fingerprint !== example.fingerprint) {
              return false;
            }
            if (!stored || stored.fingerprint !== example.fingerprint || stored.verdict === "pending") {
              return true;
            }
            if (!isInstant(local.at)) {
              return false;
            }
            return !isInstant(stored.at) || Date.parse(local.at) > Date.parse(stored.at);
          }

          function effectiveVerdict(example, fileVerdicts, pageVerdicts) {
            const stored = Object.prototype.hasOwnProperty.call(fileVerdicts, example.id) ? fileVerdicts[example.id] : null;
            const local = pageVerdicts.get(example.id);
            if (pageVerdictWins(example, stored, local)) {
              return { verdict: local.verdict, note: local.note, at: local.at, source: "page", stored: stored };
            }
            if (stored && stored.fingerprint === example.fingerprint && stored.verdict !== "pending") {
              return { verdict: stored.verdict, note: stored.note, at: stored.at, source: "file", stored: stored };
            }
            return { verdict: "pending", note: "", at: null, source: "none", stored: stored };
          }

          function acceptedIds(examples, fileVerdicts, pageVerdicts) {
            const accepted = new Set();
            for (const example of examples) {
              if (effectiveVerdict(example, fileVerdicts, pageVerdicts).verdict === "accept") {
                accepted.add(example.id);
              }
            }
            return accepted;
          }

          // Spec 5.1: what changed between the values a verdict saw and the current values. Raw JSON values compare
          // exactly (examples.json and verdicts.json both write numbers at 4 decimals); display strings only build the text.
          function valueChanges(definitions, classifierVersion, seen, example) {
            const before = seen.features || {};
            const lines = [];
            if (seen.classifierVersion !== classifierVersion) {
              lines.push("classifier: v" + seen.classifierVersion + " → v" + classifierVersion);
            }
            for (const definition of definitions) {
              const had = Object.prototype.hasOwnProperty.call(before, definition.name);
              const has = hasValue(example, definition.name);
              if (had === has && (!had || before[definition.name] === example.features[definition.name])) {
                continue;
              }
              const was = had ? formatValue(before[definition.name]) : "—";
              const now = has ? formatValue(example.features[definition.name]) : "—";
              lines.push(definition.name + ": " + was + " → " + now);
            }
            return lines;
          }

          // Spec 5.2: a page verdict is exactly one export document.
          function exportDocument(motif, example, verdict, note, at) {
            return { motif: motif, exampleId: example.id, fingerprint: example.fingerprint, verdict: verdict, note: note, at: at };
          }

          // A stored or shared document survives only as a valid export document for this motif and example id.
          function sanitizeDocument(body, id, motif) {
            if (!body || typeof body !== "object") {
              return null;
            }
            if (body.motif !== motif || body.exampleId !== id || typeof body.fingerprint !== "string" || body.fingerprint.length === 0) {
              return null;
            }
            if (body.verdict !== "accept" && body.verdict !== "reject") {
              return null;
            }
            if (!isInstant(body.at)) {
              return null;
            }
            return {
              motif: motif,
              exampleId: id,
              fingerprint: body.fingerprint,
              verdict: body.verdict,
              note: typeof body.note === "string" ? body.note : "",
              at: body.at
            };
          }

          // Browser storage read, every access inside try/catch: a throwing storage means memory mode for the session.
          function readSavedVerdicts(storage, key, motif) {
            const result = { mode: "memory", verdicts: new Map(), message: "" };
            let text = null;
            try {
              text = storage.getItem(key);
            } catch (error) {
              return result;
            }
            result.mode = "local";
            if (!text) {
              return result;
            }
            try {
              const saved = JSON.parse(text);
              for (const id of Object.keys(saved)) {
                const body = sanitizeDocument(saved[id], id, motif);
                if (body) {
                  result.verdicts.set(id, body);
                }
              }
            } catch (error) {
              result.message = "Verdicts saved earlier in this browser could not be read and were ignored.";
            }
            return result;
          }

          // Browser storage write; false when the storage refused.
          function writeSavedVerdicts(storage, key, verdicts) {
            const saved = {};
            for (const entry of verdicts) {
              saved[entry[0]] = entry[1];
            }
            try {
              storage.setItem(key, JSON.stringify(saved));
              return true;
            } catch (error) {
              return false;
            }
          }

          // Copy verdicts: the page's export documents as one JSON array ordered by exampleId.
          function exportDocuments(pageVerdicts) {
            const documents = Array.from(pageVerdicts.values()).sort(function (a, b) { return ordinal(a.exampleId, b.exampleId); });
            return JSON.stringify(documents, null, 2) + "\n";
          }

          const api = {
            weightedQuantile: weightedQuantile,
            checkGolden: checkGolden,
            buildConventions: buildConventions,
            isInstant: isInstant,
            pageVerdictWins: pageVerdictWins,
            effectiveVerdict: effectiveVerdict,
            acceptedIds: acceptedIds,
            valueChanges: valueChanges,
            exportDocument: exportDocument,
            sanitizeDocument: sanitizeDocument,
            readSavedVerdicts: readSavedVerdicts,
            writeSavedVerdicts: writeSavedVerdicts,
            exportDocuments: exportDocuments
          };

          if (typeof document === "undefined") {
            globalThis.PatternReportMath = api;
            return;
          }

          boot();

          function boot() {
            const data = JSON.parse(document.getElementById("pattern-data").textContent);
            const examplesDoc = data.examples;
            const examples = examplesDoc.examples;
            const definitions = examplesDoc.features;
            const motif = examplesDoc.motif;
            const fileVerdicts = (data.verdicts && data.verdicts.verdicts) || {};
            const builtFeatures = (data.conventions && data.conventions.features) || {};
            const storageKey = data.storageKey;
            const examplesById = new Map(examples.map(function (example) { return [example.id, example]; }));
            const sheets = new Map();
            const crops = new Map();
            if (data.crops) {
              for (const sheet of data.crops.sheets) {
                sheets.set(sheet.key, sheet);
              }
              for (const crop of data.crops.crops) {
                crops.set(crop.exampleId, crop);
              }
            }
            const store = { mode: "memory", verdicts: new Map(), storage: null, db: null, chains: new Map(), message: "", touched: new Set() };
            const drafts = new Map();
            const cards = new Map();
            const featureSelect = document.getElementById("filter-feature");
            const valueSelect = document.getElementById("filter-value");
            const verdictSelect = document.getElementById("filter-verdict");
            const quarantineSelect = document.getElementById("filter-quarantine");
            const sortSelect = document.getElementById("sort-by");
            const copyButton = document.getElementById("copy-verdicts");
            const exportBox = document.getElementById("export-fallback");
            const exportArea = document.getElementById("export-text");
            const observer = typeof IntersectionObserver === "function"
              ? new IntersectionObserver(onCardsVisible, { rootMargin: "800px 0px" })
              : null;
            let refreshQueued = false;

            loadLocal(); initControls(); renderList(); refreshNow(); runGoldenCheck(); connectSharedStore();

            function nowStamp() {
              return new Date().toISOString().replace(/\.\d{3}Z$/, "Z");
            }

            function loadLocal() {
              let storage = null;
              try {
                storage = window.localStorage;
              } catch (error) {
                storage = null;
              }
              if (!storage) {
                store.mode = "memory";
                return;
              }
              const loaded = readSavedVerdicts(storage, storageKey, motif);
              store.storage = storage;
              store.mode = loaded.mode;
              store.verdicts = loaded.verdicts;
              store.message = loaded.message;
            }

            function saveLocal() {
              if (store.mode !== "local") {
                return;
              }
              if (!writeSavedVerdicts(store.storage, storageKey, store.verdicts)) {
                store.mode = "memory";
                store.message = "This browser refused to save verdicts.";
              }
            }

            function persist(id) {
              store.touched.add(id);
              if (store.mode !== "db") {
                saveLocal();
                return;
              }
              const body = store.verdicts.get(id);
              const reference = store.db.collection("verdicts").doc(id);
              const previous = store.chains.get(id) || Promise.resolve();
              const next = previous
                .then(function () { return body ? reference.set(Object.assign({}, body)) : reference.delete(); })
                .catch(function (error) { reportStoreError(id, error); });
              store.chains.set(id, next);
            }

            function reportStoreError(id, error) {
              const code = error && error.code ? error.code : "unavailable";
              const example = examplesById.get(id);
              const name = example ? example.anchor + " / " + example.qualifier : id;
              store.message = "The shared store did not save the verdict for " + name + " (" + code + "). It stays on this page until you reload.";
              renderStore();
            }

            async function connectSharedStore() {
              let db = null;
              try {
                db = window.claude && window.claude.use ? await window.claude.use("db") : null;
              } catch (error) {
                db = null;
              }
              if (!db) {
                return;
              }
              const carried = new Map();
              for (const id of store.touched) {
                if (store.verdicts.has(id)) {
                  carried.set(id, store.verdicts.get(id));
                }
              }
              store.db = db;
              store.mode = "db";
              store.message = "";
              store.verdicts = carried;
              for (const id of carried.keys()) {
                persist(id);
              }
              db.collection("verdicts").onSnapshot(function (snapshot) {
                const next = new Map();
                for (const snap of snapshot.docs) {
                  const body = snap.exists ? sanitizeDocument(snap.data(), snap.id, motif) : null;
                  if (body) {
                    next.set(snap.id, body);
                  }
                }
                store.verdicts = next;
                refreshAll();
              }, function (error) {
                store.db = null;
                store.mode = "memory";
                store.message = "The shared store stopped (" + (error && error.code ? error.code : "unavailable") + ").";
                refreshAll();
              });
              refreshAll();
            }

            function renderStore() {
              const texts = {
                db: "Verdicts save to this page's shared store as you click, where Claude reads them.",
                local: "Verdicts save in this browser as you click. Use Copy verdicts to hand them over.",
                memory: "Verdicts last only while this tab is open. Use Copy verdicts before closing."
              };
              const status = document.getElementById("store-status");
              status.textContent = store.message ? store.message + " " + texts[store.mode] : texts[store.mode];
              copyButton.textContent = store.verdicts.size > 0 ? "Copy verdicts (" + store.verdicts.size + ")" : "Copy verdicts";
            }

            function setVerdict(example, verdict) {
              const noteInput = document.getElementById("note-" + example.id);
              const note = noteInput ? noteInput.value : initialNote(example);
              store.verdicts.set(example.id, exportDocument(motif, example, verdict, note, nowStamp()));
              drafts.delete(example.id);
              persist(example.id);
              refreshAll();
            }

            function clearVerdict(example) {
              if (!store.verdicts.has(example.id)) {
                return;
              }
              store.verdicts.delete(example.id);
              persist(example.id);
              refreshAll();
            }

            function noteChanged(example, value) {
              const current = store.verdicts.get(example.id);
              if (effectiveVerdict(example, fileVerdicts, store.verdicts).source === "page") {
                if (current.note !== value) {
                  store.verdicts.set(example.id, Object.assign({}, current, { note: value, at: nowStamp() }));
                  persist(example.id);
                  refreshAll();
                }
                return;
              }
              drafts.set(example.id, value);
            }

            function initialNote(example) {
              const effective = effectiveVerdict(example, fileVerdicts, store.verdicts);
              if (effective.source === "page") {
                return effective.note;
              }
              if (drafts.has(example.id)) {
                return drafts.get(example.id);
              }
              return effective.note || "";
            }

            function initControls() {
              const built = examplesDoc.builtFrom;
              document.getElementById("survey-line").textContent = "Classifier v" + examplesDoc.classifierVersion + " · "
                + examples.length + " examples from " + built.sources + " distinct sheets (" + built.sheets
                + " files under " + built.roots.join(" and ") + ").";
              for (const definition of definitions) {
                const option = element("option", null, definition.name);
                option.value = definition.name;
                featureSelect.appendChild(option);
              }
              const quarantines = Array.from(new Set(examples.map(function (example) { return example.quarantine; }))).sort(ordinal);
              for (const quarantine of quarantines) {
                const option = element("option", null, quarantine);
                option.value = quarantine;
                quarantineSelect.appendChild(option);
              }
              featureSelect.addEventListener("change", function () { fillValueOptions(); renderList(); });
              valueSelect.addEventListener("change", renderList);
              verdictSelect.addEventListener("change", renderList);
              quarantineSelect.addEventListener("change", renderList);
              sortSelect.addEventListener("change", renderList);
              copyButton.addEventListener("click", copyVerdicts);
            }

            function valueKey(example, feature) {
              if (hasValue(example, feature)) {
                return "value:" + JSON.stringify(example.features[feature]);
              }
              const partial = example.partial.some(function (item) { return item.feature === feature; });
              return partial ? "partial" : "na";
            }

            function fillValueOptions() {
              valueSelect.replaceChildren();
              const any = element("option", null, "Any value");
              any.value = "";
              valueSelect.appendChild(any);
              const feature = featureSelect.value;
              valueSelect.disabled = !feature;
              if (!feature) {
                return;
              }
              const entries = new Map();
              for (const example of examples) {
                const key = valueKey(example, feature);
                if (!entries.has(key)) {
                  const raw = hasValue(example, feature) ? example.features[feature] : null;
                  entries.set(key, { key: key, raw: raw, group: key === "na" ? 2 : (key === "partial" ? 1 : 0) });
                }
              }
              const ordered = Array.from(entries.values()).sort(function (a, b) {
                if (a.group !== b.group) {
                  return a.group - b.group;
                }
                if (typeof a.raw === "number" && typeof b.raw === "number") {
                  return a.raw - b.raw;
                }
                return ordinal(a.key, b.key);
              });
              for (const entry of ordered) {
                let label = "not applicable";
                if (entry.group === 0) {
                  label = formatValue(entry.raw);
                } else if (entry.group === 1) {
                  label = "partial (not measured)";
                }
                const option = element("option", null, label);
                option.value = entry.key;
                valueSelect.appendChild(option);
              }
            }

            function changesSince(seen, example) {
              return valueChanges(definitions, examplesDoc.classifierVersion, seen, example);
            }

            function hasChanges(example, effective) {
              const stored = effective.stored;
              if (!stored || effective.source === "page") {
                return false;
              }
              if ((stored.verdict === "pending" && stored.previous) || stored.fingerprint !== example.fingerprint) {
                return true;
              }
              return effective.source === "file" && effective.verdict === "accept" && Boolean(stored.seen)
                && changesSince(stored.seen, example).length > 0;
            }

            function matches(example) {
              if (featureSelect.value && valueSelect.value && valueKey(example, featureSelect.value) !== valueSelect.value) {
                return false;
              }
              const verdict = verdictSelect.value;
              if (verdict) {
                const effective = effectiveVerdict(example, fileVerdicts, store.verdicts);
                const wanted = verdict === "changed" ? hasChanges(example, effective) : effective.verdict === verdict;
                if (!wanted) {
                  return false;
                }
              }
              return !quarantineSelect.value || example.quarantine === quarantineSelect.value;
            }

            function sorter() {
              const keys = SORT_KEYS[sortSelect.value] || SORT_KEYS.design;
              return function (a, b) {
                for (const key of keys) {
                  const order = ordinal(a[key], b[key]);
                  if (order !== 0) {
                    return order;
                  }
                }
                return ordinal(a.id, b.id);
              };
            }

            function renderList() {
              const shown = examples.filter(matches).sort(sorter());
              const list = document.getElementById("examples");
              if (observer) {
                observer.disconnect();
              }
              cards.clear();
              list.replaceChildren();
              for (const example of shown) {
                const card = placeholder(example);
                cards.set(example.id, card);
                list.appendChild(card);
                if (observer) {
                  observer.observe(card);
                } else {
                  fillCard(card, example);
                }
              }
              if (shown.length === 0) {
                list.appendChild(element("p", "empty", "No example matches these filters."));
              }
              document.getElementById("shown-count").textContent = shown.length === examples.length
                ? "Showing all " + examples.length + " examples."
                : "Showing " + shown.length + " of " + examples.length + " examples.";
            }

            function cardHeader(example) {
              const head = element("header", "card-head");
              head.appendChild(element("h3", null, example.anchor + " / " + example.qualifier));
              const pill = element("span", "pill pill-pending", VERDICT_LABELS.pending);
              pill.dataset.role = "pill";
              head.appendChild(pill);
              return head;
            }

            function placeholder(example) {
              const card = element("article", "card placeholder");
              card.dataset.id = example.id;
              card.appendChild(cardHeader(example));
              card.appendChild(element("p", "hint", example.design + " · " + example.sheet));
              updateCard(card, example);
              return card;
            }

            function onCardsVisible(entries) {
              for (const entry of entries) {
                if (!entry.isIntersecting) {
                  continue;
                }
                const card = entry.target;
                observer.unobserve(card);
                const example = examplesById.get(card.dataset.id);
                if (example && card.dataset.filled !== "1") {
                  fillCard(card, example);
                }
              }
            }

            function addMeta(list, term, value) {
              list.appendChild(element("dt", null, term));
              const description = element("dd", null, value);
              list.appendChild(description);
              return description;
            }

            function cardMeta(example) {
              const list = element("dl", "meta");
              addMeta(list, "Design", example.design);
              addMeta(list, "Sheet", example.path);
              addMeta(list, "Vendor", example.vendor);
              let scope = "unknown";
              if (example.singleSheetDesign === true) {
                scope = "single-sheet design";
              } else if (example.singleSheetDesign === false) {
                scope = "multi-sheet design";
              }
              addMeta(list, "Scope", example.railScopedOnly ? scope + "; same drawing as another example, only its rail facts count" : scope);
              if (example.quarantine === "clear") {
                addMeta(list, "Quarantine", "clear");
              } else {
                const quarantine = addMeta(list, "Quarantine", null);
                quarantine.appendChild(element("span", "chip", example.quarantine));
                quarantine.appendChild(document.createTextNode(" " + (QUARANTINE_WHY[example.quarantine] || "")));
              }
              return list;
            }

            function cropFigure(example) {
              const figure = element("figure", "crop");
              const crop = crops.get(example.id);
              const sheet = crop ? sheets.get(crop.sheet) : undefined;
              if (!crop || !sheet || !sheet.file) {
                figure.classList.add("crop-missing");
                const reason = data.crops ? "No picture: kicad-cli did not export this sheet." : "No picture: the survey ran without kicad-cli.";
                figure.appendChild(element("p", "hint", reason));
                return figure;
              }
              const box = crop.viewBox;
              const svg = document.createElementNS(SVG_NS, "svg");
              svg.setAttribute("viewBox", box.join(" "));
              svg.setAttribute("role", "img");
              svg.setAttribute("aria-label", "Drawing of " + example.anchor + " on " + example.qualifier);
              svg.style.aspectRatio = box[2] + " / " + box[3];
              const image = document.createElementNS(SVG_NS, "image");
              image.setAttribute("href", "sheets/" + sheet.key + ".svg");
              image.setAttribute("x", "0");
              image.setAttribute("y", "0");
              image.setAttribute("width", String(sheet.widthMm));
              image.setAttribute("height", String(sheet.heightMm));
              svg.appendChild(image);
              figure.appendChild(svg);
              const caption = "Window " + box[2] + " × " + box[3] + " mm at (" + box[0] + ", " + box[1] + ")";
              figure.appendChild(element("figcaption", "hint", crop.clamped ? caption + ", cut to 120 mm around the supply pin." : caption + "."));
              return figure;
            }

            function featureTable(example) {
              const table = element("table", "features");
              const body = element("tbody");
              const partial = new Map(example.partial.map(function (item) { return [item.feature, item.reason]; }));
              const notApplicable = new Set(example.notApplicable);
              for (const definition of definitions) {
                const row = element("tr");
                const name = element("th", null, definition.name);
                name.scope = "row";
                if (definition.scoring === "informational") {
                  name.appendChild(element("span", "tag", "info"));
                }
                row.appendChild(name);
                let text = "not recorded";
                let className = "value value-na";
                if (hasValue(example, definition.name)) {
                  text = formatValue(example.features[definition.name]) + (definition.unit ? " " + definition.unit : "");
                  className = "value";
                } else if (partial.has(definition.name)) {
                  text = "partial: " + partial.get(definition.name);
                  className = "value value-partial";
                } else if (notApplicable.has(definition.name)) {
                  text = "not applicable";
                }
                row.appendChild(element("td", className, text));
                body.appendChild(row);
              }
              table.appendChild(body);
              return table;
            }

            function provenanceBlock(example) {
              const details = element("details", "provenance");
              const count = example.provenance.length;
              details.appendChild(element("summary", null, "Also drawn in " + count + (count === 1 ? " other file" : " other files")));
              const list = element("ul");
              for (const path of example.provenance) {
                list.appendChild(element("li", null, path));
              }
              details.appendChild(list);
              return details;
            }

            function controls(example) {
              const box = element("div", "controls");
              const buttons = element("div", "buttons");
              const accept = element("button", "btn btn-accept", "Accept");
              accept.type = "button";
              accept.dataset.role = "accept";
              accept.addEventListener("click", function () { setVerdict(example, "accept"); });
              const reject = element("button", "btn btn-reject", "Reject");
              reject.type = "button";
              reject.dataset.role = "reject";
              reject.addEventListener("click", function () { setVerdict(example, "reject"); });
              const clear = element("button", "btn", "Clear");
              clear.type = "button";
              clear.dataset.role = "clear";
              clear.addEventListener("click", function () { clearVerdict(example); });
              buttons.append(accept, reject, clear);
              const label = element("label", "note-label", "Note (saved with a verdict)");
              label.htmlFor = "note-" + example.id;
              const note = element("textarea", "note");
              note.id = "note-" + example.id;
              note.rows = 2;
              note.value = initialNote(example);
              note.addEventListener("change", function () { noteChanged(example, note.value); });
              box.append(buttons, label, note);
              return box;
            }

            function fillCard(card, example) {
              card.replaceChildren();
              card.classList.remove("placeholder");
              card.dataset.filled = "1";
              card.appendChild(cardHeader(example));
              card.appendChild(cardMeta(example));
              card.appendChild(cropFigure(example));
              card.appendChild(featureTable(example));
              const history = element("div", "history");
              history.dataset.role = "history";
              history.setAttribute("aria-live", "polite");
              card.appendChild(history);
              if (example.provenance.length > 0) {
                card.appendChild(provenanceBlock(example));
              }
              card.appendChild(controls(example));
              card.appendChild(element("p", "identity", "id " + example.id + " · fingerprint " + example.fingerprint));
              updateCard(card, example);
            }

            function appendList(box, lines) {
              const list = element("ul");
              for (const line of lines) {
                list.appendChild(element("li", null, line));
              }
              box.appendChild(list);
            }

            function renderHistory(box, example, effective) {
              box.replaceChildren();
              const stored = effective.stored;
              if (!stored || effective.source === "page") {
                return;
              }
              if (stored.verdict === "pending" && stored.previous) {
                const previous = stored.previous;
                box.appendChild(element("strong", null, "The drawing changed since your verdict."));
                box.appendChild(element("p", null, "Previous verdict: " + previous.verdict + (previous.at ? " on " + previous.at : "")
                  + (previous.note ? ". Note: " + previous.note : "") + "."));
                if (!previous.seen) {
                  box.appendChild(element("p", null, "No feature values were recorded with that verdict."));
                  return;
                }
                const lines = changesSince(previous.seen, example);
                if (lines.length === 0) {
                  box.appendChild(element("p", null, "The feature values are unchanged."));
                  return;
                }
                appendList(box, lines);
                return;
              }
              if (stored.fingerprint !== example.fingerprint) {
                box.appendChild(element("strong", null, "Your verdict was for an earlier drawing."));
                box.appendChild(element("p", null, "Earlier verdict: " + stored.verdict + (stored.at ? " on " + stored.at : "") + ". Judge this drawing again."));
                return;
              }
              if (stored.verdict === "accept" && stored.seen) {
                const lines = changesSince(stored.seen, example);
                if (lines.length > 0) {
                  box.appendChild(element("strong", null, "Values changed since your verdict."));
                  appendList(box, lines);
                }
              }
            }

            function updateCard(card, example) {
              const effective = effectiveVerdict(example, fileVerdicts, store.verdicts);
              const pill = card.querySelector("[data-role=pill]");
              pill.textContent = VERDICT_LABELS[effective.verdict];
              pill.className = "pill pill-" + effective.verdict;
              const local = store.verdicts.get(example.id);
              const overridden = effective.source === "file" && Boolean(local) && local.fingerprint === example.fingerprint;
              let origin = "No verdict yet";
              if (effective.source === "page") {
                origin = "Saved on this page";
              } else if (overridden) {
                origin = "From verdicts.json, which is newer than this page's verdict";
              } else if (effective.source === "file") {
                origin = "From verdicts.json";
              }
              pill.title = origin;
              if (card.dataset.filled !== "1") {
                return;
              }
              card.querySelector("[data-role=accept]").setAttribute("aria-pressed", String(effective.verdict === "accept"));
              card.querySelector("[data-role=reject]").setAttribute("aria-pressed", String(effective.verdict === "reject"));
              card.querySelector("[data-role=clear]").disabled = !store.verdicts.has(example.id);
              const note = card.querySelector("textarea");
              if (note !== document.activeElement) {
                note.value = initialNote(example);
              }
              renderHistory(card.querySelector("[data-role=history]"), example, effective);
            }

            function renderTally() {
              const counts = { pending: 0, accept: 0, reject: 0 };
              for (const example of examples) {
                counts[effectiveVerdict(example, fileVerdicts, store.verdicts).verdict] += 1;
              }
              document.getElementById("count-pending").textContent = counts.pending;
              document.getElementById("count-accept").textContent = counts.accept;
              document.getElementById("count-reject").textContent = counts.reject;
            }

            function describeLive(convention) {
              if (convention.kind === "categorical") {
                const parts = Object.keys(convention.counts).sort(ordinal).map(function (value) {
                  return value + " " + convention.counts[value].n;
                });
                return "'" + convention.dominant + "' " + percent(convention.share) + " (" + parts.join(", ") + ")";
              }
              if (convention.kind === "boolean") {
                return percent(convention.shareTrue) + " true";
              }
              const unit = convention.unit ? " " + convention.unit : "";
              return "p25 " + formatNumber(convention.p25) + " · p50 " + formatNumber(convention.p50) + " · p75 "
                + formatNumber(convention.p75) + " · p90 " + formatNumber(convention.p90) + unit
                + " (range " + formatNumber(convention.min) + "–" + formatNumber(convention.max) + ")";
            }

            function describeBuilt(built) {
              if (!built) {
                return "—";
              }
              const weak = built.weak ? ", weak" : "";
              if (built.kind === "categorical") {
                return "'" + built.dominant + "' " + percent(built.share) + weak;
              }
              if (built.kind === "boolean") {
                return percent(built.shareTrue) + " true" + weak;
              }
              return "p75 " + formatNumber(built.p75) + " · p90 " + formatNumber(built.p90) + weak;
            }

            function evidenceStatus(convention) {
              const reasons = [];
              if (convention.vendors < 2) {
                reasons.push("one vendor");
              }
              if (convention.n < 8) {
                reasons.push("n < 8");
              }
              if (convention.designs < 4) {
                reasons.push("designs < 4");
              }
              if (reasons.length > 0) {
                return "weak: " + reasons.join(", ");
              }
              return convention.kind === "numeric" && convention.weakTail ? "usable; p90 needs 10 designs" : "usable";
            }

            function renderConventions() {
              const accepted = acceptedIds(examples, fileVerdicts, store.verdicts);
              const live = new Map();
              for (const convention of buildConventions(examplesDoc, accepted)) {
                live.set(convention.feature, convention);
              }
              const body = document.getElementById("convention-body");
              body.replaceChildren();
              for (const definition of definitions) {
                if (definition.scoring === "informational") {
                  continue;
                }
                const convention = live.get(definition.name);
                const row = element("tr");
                const name = element("th", null, definition.name);
                name.scope = "row";
                row.appendChild(name);
                row.appendChild(element("td", null, SCORING_LABELS[definition.scoring] || definition.scoring));
                row.appendChild(element("td", "num", convention ? convention.n : 0));
                row.appendChild(element("td", "num", convention ? convention.designs : 0));
                row.appendChild(element("td", null, convention ? convention.vendors + " (largest " + percent(convention.largestVendorShare) + ")" : "—"));
                row.appendChild(element("td", null, convention ? describeLive(convention) : "no accepted example"));
                let statusClass = "status";
                if (convention) {
                  statusClass = convention.weak ? "status status-weak" : "status status-ok";
                }
                row.appendChild(element("td", statusClass, convention ? evidenceStatus(convention) : "—"));
                row.appendChild(element("td", "built", describeBuilt(builtFeatures[definition.name])));
                body.appendChild(row);
              }
              const designs = new Set();
              for (const id of accepted) {
                designs.add(examplesById.get(id).design);
              }
              document.getElementById("accepted-line").textContent = accepted.size + " accepted examples from " + designs.size + " designs.";
            }

            function refreshNow() {
              renderTally();
              renderConventions();
              renderStore();
              for (const entry of cards) {
                const example = examplesById.get(entry[0]);
                if (example) {
                  updateCard(entry[1], example);
                }
              }
            }

            function refreshAll() {
              if (refreshQueued) {
                return;
              }
              refreshQueued = true;
              window.requestAnimationFrame(function () {
                refreshQueued = false;
                refreshNow();
              });
            }

            function runGoldenCheck() {
              const cases = (data.golden && data.golden.cases) || [];
              const failures = checkGolden(cases);
              const status = document.getElementById("golden-status");
              if (failures.length === 0) {
                status.textContent = "Arithmetic check: all " + cases.length + " golden cases agree with the builder.";
                return;
              }
              const first = failures[0];
              const more = failures.length > 1 ? " and " + (failures.length - 1) + " more" : "";
              const banner = document.getElementById("golden-banner");
              banner.textContent = "Do not trust the live convention table: this page's quantile arithmetic disagrees with the builder on golden case '"
                + first.name + "' (expected " + first.expected + ", got " + first.actual + ")" + more + ".";
              banner.hidden = false;
              status.textContent = "Arithmetic check failed.";
            }

            function exportText() {
              return exportDocuments(store.verdicts);
            }

            function copyVerdicts() {
              const text = exportText();
              const count = store.verdicts.size;
              const showFallback = function () {
                exportBox.hidden = false;
                exportArea.value = text;
                exportArea.focus();
                exportArea.select();
              };
              try {
                if (!navigator.clipboard || !navigator.clipboard.writeText) {
                  showFallback();
                  return;
                }
                navigator.clipboard.writeText(text).then(function () {
                  exportBox.hidden = true;
                  copyButton.textContent = "Copied " + count + (count === 1 ? " verdict" : " verdicts");
                  window.setTimeout(renderStore, 2500);
                }, showFallback);
              } catch (error) {
                showFallback();
              }
            }
          }
        })();
        """;

    /// <summary>
    /// The script runs as one function. It first defines its pure helpers. Where no document
    /// exists, such as in a plain JavaScript engine, it publishes them as
    /// globalThis.PatternReportMath and stops, so the arithmetic and merge rules can run outside a
    /// page. In a page, it loads browser storage, builds the filters, lists the cards, refreshes
    /// the counts and conventions, runs the golden check, then tries the shared store. Cards start
    /// as placeholders and fill when an IntersectionObserver sees them within 800 px, or all at
    /// once when there is no observer. Later refreshes are coalesced into one per animation frame.
    /// </summary>
    private static readonly string PageScript = ScriptSource.ReplaceLineEndings("\n");
}
