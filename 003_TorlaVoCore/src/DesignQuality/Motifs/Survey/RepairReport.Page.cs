/*
 * Holds the fixed parts of a self-contained HTML repair report: a stylesheet, the body markup and
 * a browser script, plus compact JSON writer options and small lookup tables. Each text block has
 * its line endings normalised to "\n", so it comes out the same whatever line endings the source
 * file was saved with. The markup gives empty containers and element ids, and the script fills
 * them in. The script expects an element with id repair-data holding JSON: the motif, the
 * examples, the sheets, the summary, the calibration and the verdicts merged from a file.
 * Reviewers accept or reject each repair. Their verdicts are kept in browser storage when it works
 * and in memory otherwise, and are exported as a sorted JSON array.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TorlaVo.Core.DesignQuality.Motifs.Survey;

public static partial class RepairReport
{
    /// <summary>
    /// The light palette is the default set of custom properties. The dark palette applies under a
    /// dark system preference unless the root has data-theme="light", and data-theme="dark" forces
    /// it, so the two dark blocks carry the same values and must change together. --paper stays
    /// white in every palette because drawings are shown on it. [hidden] uses !important so that
    /// elements with their own display rule, such as .sheet-view and .export-fallback, still hide.
    /// The script builds pill-&lt;status&gt; and pill-&lt;outcome&gt; class names from the data, so
    /// a new status or outcome needs a matching pill rule here.
    /// </summary>
    private static readonly string Styles = """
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
        .page { max-width: 1440px; margin-inline: auto; display: grid; grid-template-columns: minmax(0, 1fr); gap: 20px; }
        h1, h2, h3, h4 { margin: 0; line-height: 1.25; text-wrap: balance; }
        h1 { font-size: 1.75rem; letter-spacing: -0.01em; }
        h2 { font-size: 1.125rem; }
        h3 { font-size: 1rem; font-family: var(--font-mono); font-weight: 600; overflow-wrap: anywhere; }
        h4 { font-size: 0.875rem; }
        .eyebrow { margin: 0 0 4px; font-size: 0.75rem; font-weight: 600; letter-spacing: 0.08em; text-transform: uppercase; color: var(--muted); }
        .lede { margin: 6px 0 0; max-width: 70ch; color: var(--muted); }
        .masthead { display: flex; flex-wrap: wrap; align-items: flex-end; justify-content: space-between; gap: 16px; padding-bottom: 16px; border-bottom: 1px solid var(--line); }
        .tally { display: flex; flex-wrap: wrap; gap: 8px; margin: 0; }
        .tally div { min-width: 5.5rem; padding: 8px 12px; border: 1px solid var(--line); border-radius: 6px; background: var(--surface); }
        .tally dt { font-size: 0.75rem; font-weight: 600; letter-spacing: 0.06em; text-transform: uppercase; color: var(--muted); }
        .tally dd { margin: 0; font-size: 1.375rem; font-weight: 700; font-variant-numeric: tabular-nums; }
        .banner { margin: 0; padding: 12px 16px; border-radius: 6px; font-weight: 600; }
        .banner-warn { background: var(--warn-soft); color: var(--warn); border: 1px solid var(--warn); }
        .panel { display: grid; gap: 8px; min-width: 0; padding: 16px; border: 1px solid var(--line); border-radius: 6px; background: var(--surface); }
        .summary-grid { display: grid; grid-template-columns: repeat(auto-fit, minmax(min(100%, 420px), 1fr)); gap: 16px; }
        .hint { margin: 0; font-size: 0.875rem; color: var(--muted); }
        .table-wrap { overflow-x: auto; }
        table { width: 100%; border-collapse: collapse; font-variant-numeric: tabular-nums; }
        th, td { padding: 6px 10px; text-align: left; vertical-align: top; border-bottom: 1px solid var(--line); }
        thead th { font-size: 0.75rem; font-weight: 600; letter-spacing: 0.06em; text-transform: uppercase; white-space: nowrap; color: var(--muted); }
        tbody th { font-family: var(--font-mono); font-weight: 500; }
        td.reason { overflow-wrap: anywhere; }
        .rules-cell { font-size: 0.75rem; color: var(--muted); overflow-wrap: anywhere; }
        .num { text-align: right; white-space: nowrap; }
        .status-weak { color: var(--pending); }
        .status-ok { color: var(--accept); }
        .status-bad { color: var(--reject); }
        .filters { display: grid; gap: 10px; }
        .sheet-table-wrap { max-height: 420px; overflow: auto; }
        .sheet-path { font-family: var(--font-mono); font-size: 0.8125rem; overflow-wrap: anywhere; }
        .sheet-view { position: fixed; inset: 0; z-index: 50; display: flex; flex-direction: column; gap: 8px; padding: 12px 16px; background: var(--ground); }
        .sheet-view-head { display: flex; flex-wrap: wrap; align-items: center; gap: 8px 12px; }
        .sheet-view-head h2 { flex: 1 1 18rem; font-family: var(--font-mono); font-size: 0.9375rem; overflow-wrap: anywhere; }
        .sheet-canvas { flex: 1 1 auto; min-height: 0; overflow: auto; border: 1px solid var(--line); border-radius: 6px; background: var(--paper); }
        .sheet-canvas img { display: block; width: 100%; height: auto; }
        .sheet-canvas.zoomed img { width: auto; max-width: none; }
        .filter-group { display: grid; gap: 4px; min-width: 0; }
        .filter-label { font-size: 0.75rem; font-weight: 600; letter-spacing: 0.04em; text-transform: uppercase; color: var(--muted); }
        .chips { display: flex; flex-wrap: wrap; gap: 6px; }
        .chip-btn { max-width: 100%; padding: 2px 10px; font: inherit; font-size: 0.8125rem; color: var(--ink); background: var(--surface); border: 1px solid var(--line-strong); border-radius: 999px; cursor: pointer; overflow-wrap: anywhere; text-align: left; }
        .chip-btn[aria-pressed="true"] { color: var(--on-accent); background: var(--accent); border-color: var(--accent); }
        .chip-count { margin-left: 6px; font-variant-numeric: tabular-nums; opacity: 0.75; }
        .toolbar { position: sticky; top: env(safe-area-inset-top, 0px); z-index: 2; display: flex; flex-wrap: wrap; align-items: center; gap: 12px; padding-block: 10px; background: var(--ground); border-bottom: 1px solid var(--line); }
        textarea { font: inherit; color: var(--ink); background: var(--surface); border: 1px solid var(--line-strong); border-radius: 4px; }
        .btn { padding: 6px 14px; font: inherit; font-size: 0.875rem; font-weight: 600; color: var(--ink); background: var(--surface); border: 1px solid var(--line-strong); border-radius: 4px; cursor: pointer; }
        .btn:hover { border-color: var(--ink); }
        .btn:disabled { opacity: 0.5; cursor: default; }
        .btn-primary { margin-left: auto; color: var(--on-accent); background: var(--accent); border-color: var(--accent); }
        .btn-accept[aria-pressed="true"] { color: var(--surface); background: var(--accept); border-color: var(--accept); }
        .btn-reject[aria-pressed="true"] { color: var(--surface); background: var(--reject); border-color: var(--reject); }
        .sheet-view .btn[aria-pressed="true"] { color: var(--on-accent); background: var(--accent); border-color: var(--accent); }
        :focus-visible { outline: 2px solid var(--focus); outline-offset: 2px; }
        .store-line, .shown { margin: 0; font-size: 0.875rem; color: var(--muted); }
        .export-fallback { display: grid; gap: 6px; }
        .export-fallback textarea { width: 100%; padding: 8px; font-family: var(--font-mono); font-size: 0.8125rem; }
        .cards { display: grid; grid-template-columns: repeat(auto-fill, minmax(min(100%, 640px), 1fr)); gap: 16px; align-items: start; }
        .card { display: grid; gap: 12px; min-width: 0; padding: 16px; border: 1px solid var(--line); border-radius: 6px; background: var(--surface); }
        .placeholder { min-height: 16rem; align-content: start; }
        .card-head { display: flex; justify-content: space-between; align-items: baseline; gap: 12px; min-width: 0; }
        .pill { flex: none; padding: 2px 8px; font-size: 0.6875rem; font-weight: 700; letter-spacing: 0.08em; text-transform: uppercase; border-radius: 999px; }
        .pill-pending, .pill-unjudged, .pill-abstained { color: var(--pending); background: var(--pending-soft); }
        .pill-owner-call { color: var(--pending); background: transparent; border: 1px solid currentColor; }
        .pill-accept, .pill-applied { color: var(--accept); background: var(--accept-soft); }
        .pill-reject { color: var(--reject); background: var(--reject-soft); }
        .pill-blemish, .pill-proposal { color: var(--warn); background: var(--warn-soft); }
        .meta { display: grid; grid-template-columns: max-content minmax(0, 1fr); gap: 2px 12px; margin: 0; font-size: 0.875rem; }
        .meta dt { color: var(--muted); }
        .meta dd { margin: 0; overflow-wrap: anywhere; }
        .chip { display: inline-block; margin-right: 4px; padding: 0 6px; font-size: 0.75rem; font-weight: 600; color: var(--warn); background: var(--warn-soft); border-radius: 4px; }
        .pair { display: grid; grid-template-columns: repeat(auto-fit, minmax(min(100%, 260px), 1fr)); gap: 10px; }
        .crop { display: grid; gap: 4px; min-width: 0; margin: 0; }
        .crop svg { display: block; width: 100%; height: auto; max-height: 420px; background: var(--paper); border: 1px solid var(--line); border-radius: 4px; }
        .crop figcaption { font-size: 0.8125rem; font-weight: 600; color: var(--muted); }
        .crop-missing { padding: 16px; background: var(--surface-sunk); border: 1px dashed var(--line-strong); border-radius: 4px; }
        .outline { fill: none; stroke: var(--alert); stroke-width: 0.4; stroke-dasharray: 1.5 1; }
        .outline-proposal { stroke-dasharray: 0.5 0.8; }
        details summary { font-size: 0.875rem; color: var(--muted); cursor: pointer; }
        .findings { display: grid; grid-template-columns: repeat(auto-fit, minmax(min(100%, 260px), 1fr)); gap: 8px; margin-top: 6px; }
        .findings ul { margin: 4px 0 0; padding-left: 18px; font-size: 0.8125rem; overflow-wrap: anywhere; }
        .findings code { font-family: var(--font-mono); font-size: 0.8125rem; }
        .repairs { display: grid; gap: 10px; }
        .repair { display: grid; gap: 6px; min-width: 0; padding: 10px 12px; background: var(--surface-sunk); border-radius: 4px; }
        .repair-head { display: flex; flex-wrap: wrap; justify-content: space-between; align-items: baseline; gap: 8px; min-width: 0; }
        .repair-title { margin: 0; font-family: var(--font-mono); font-size: 0.8125rem; font-weight: 600; overflow-wrap: anywhere; }
        .repair p { margin: 0; font-size: 0.875rem; overflow-wrap: anywhere; }
        .controls { display: grid; gap: 6px; }
        .buttons { display: flex; flex-wrap: wrap; align-items: center; gap: 8px; }
        .note-label { font-size: 0.75rem; font-weight: 600; letter-spacing: 0.04em; text-transform: uppercase; color: var(--muted); }
        .note { width: 100%; padding: 6px 8px; resize: vertical; }
        .identity { margin: 0; font-family: var(--font-mono); font-size: 0.75rem; color: var(--muted); overflow-wrap: anywhere; }
        .empty { color: var(--muted); }
        .pager { display: flex; flex-wrap: wrap; align-items: center; gap: 8px; }
        .pager-bottom { justify-content: center; padding-block: 8px; }
        .pager-label { font-size: 0.875rem; color: var(--muted); }
        .pager-select { font: inherit; font-size: 0.875rem; color: var(--ink); background: var(--surface); border: 1px solid var(--line-strong); border-radius: 4px; padding: 4px 6px; }
        @media (max-width: 640px) {
          .btn-primary { margin-left: 0; }
          .tally { width: 100%; }
          .tally div { flex: 1; min-width: 0; }
        }
        @media (prefers-reduced-motion: reduce) {
          html { scroll-behavior: auto; }
        }
        """.ReplaceLineEndings("\n");

    /// <summary>
    /// Static skeleton whose ids and data-pager attributes are the hooks the script looks up.
    /// Renaming one here leaves getElementById returning null or querySelectorAll finding nothing.
    /// The tally numbers start at 0 and the table bodies start empty until the script fills them.
    /// Both pager navs carry data-pager and are redrawn together on every page change. The sheet
    /// viewer is a hidden modal that the script opens when the URL hash names a known sheet. Its
    /// After button starts pressed, which matches the picture the script shows first. The export
    /// fallback stays hidden until writing to the clipboard is unavailable or fails.
    /// </summary>
    private static readonly string PageMarkup = """
        <div class="page">
        <header class="masthead">
          <div>
            <p class="eyebrow" id="eyebrow">Layout pattern library · static repair</p>
            <h1 id="page-heading">Repairs, before and after</h1>
            <p class="lede" id="run-line">Loading the repair run.</p>
            <p class="lede">Accept a repair when the after drawing is what you would have drawn. Reject it, with a note, when it is not.</p>
          </div>
          <dl class="tally">
            <div><dt>Examples</dt><dd id="count-examples">0</dd></div>
            <div><dt>Repaired</dt><dd id="count-repaired">0</dd></div>
            <div><dt>Reviewed</dt><dd id="count-reviewed">0</dd></div>
          </dl>
        </header>
        <noscript><p class="banner banner-warn">This report needs JavaScript to list the examples and record repair verdicts.</p></noscript>
        <p class="banner banner-warn" id="calibration-banner" role="status" hidden></p>
        <div class="summary-grid">
          <section class="panel" aria-labelledby="calibration-heading">
            <h2 id="calibration-heading">Calibration against your verdicts</h2>
            <div class="table-wrap">
              <table>
                <thead><tr><th scope="col">Theme</th><th scope="col" class="num">Labelled</th><th scope="col" class="num">Caught</th><th scope="col" class="num">Recall</th><th scope="col" class="num">False alarms</th><th scope="col">Gate</th></tr></thead>
                <tbody id="calibration-body"></tbody>
              </table>
            </div>
            <p class="hint">Recall is caught / labelled (rejects and blemishes carrying the theme). False alarms are clean accepts a finding hit. A theme is gated from 10 labelled examples: recall at least 0.85, false-alarm rate at most 0.10.</p>
          </section>
          <section class="panel" aria-labelledby="kinds-heading">
            <h2 id="kinds-heading">Repairs by kind and outcome</h2>
            <p class="hint" id="sheets-line"></p>
            <div class="table-wrap">
              <table>
                <thead><tr><th scope="col">Kind</th><th scope="col" class="num">Applied</th><th scope="col" class="num">Abstained</th><th scope="col" class="num">Proposal</th><th scope="col" class="num">Total</th></tr></thead>
                <tbody id="kind-body"></tbody>
              </table>
            </div>
          </section>
          <section class="panel" aria-labelledby="reasons-heading">
            <h2 id="reasons-heading">Top abstention reasons</h2>
            <div class="table-wrap">
              <table>
                <thead><tr><th scope="col" class="num">Count</th><th scope="col">Reason</th></tr></thead>
                <tbody id="reason-body"></tbody>
              </table>
            </div>
          </section>
          <section class="panel" aria-labelledby="sheets-heading">
            <h2 id="sheets-heading">Sheets</h2>
            <p class="hint">Each repaired sheet as a whole: open it to judge the finished drawing, before or after.</p>
            <div class="table-wrap sheet-table-wrap">
              <table>
                <thead><tr><th scope="col">Sheet</th><th scope="col" class="num">Findings</th><th scope="col" class="num">Applied</th><th scope="col" class="num">Abstained</th><th scope="col">View</th></tr></thead>
                <tbody id="sheet-body"></tbody>
              </table>
            </div>
          </section>
          <section class="panel" aria-labelledby="ai-heading">
            <h2 id="ai-heading">AI arm</h2>
            <p class="hint" id="ai-line"></p>
            <div class="table-wrap">
              <table>
                <thead><tr><th scope="col">Route</th><th scope="col" class="num">Findings</th><th scope="col" class="num">Calls</th><th scope="col" class="num">Tokens in</th><th scope="col" class="num">Tokens out</th></tr></thead>
                <tbody id="route-body"></tbody>
              </table>
            </div>
            <p class="hint" id="ladder-line"></p>
          </section>
        </div>
        <section class="panel" aria-labelledby="filters-heading">
          <h2 id="filters-heading">Filters</h2>
          <p class="hint">Chips in one group widen the match; groups narrow it.</p>
          <div class="filters" id="filters"></div>
        </section>
        <section class="toolbar" aria-label="Pages and export">
          <p class="shown" id="shown-count"></p>
          <nav class="pager" aria-label="Pages" data-pager="top"></nav>
          <button type="button" class="btn" id="clear-filters">Clear filters</button>
          <button type="button" class="btn btn-primary" id="copy-repair-verdicts">Copy repair verdicts</button>
        </section>
        <p class="store-line" id="store-status" role="status"></p>
        <div class="export-fallback" id="export-fallback" hidden>
          <label for="export-text">The clipboard is blocked here. Select all of this text and copy it:</label>
          <textarea id="export-text" rows="8" readonly></textarea>
        </div>
        <main id="examples" class="cards" aria-label="Examples"></main>
        <nav class="pager pager-bottom" aria-label="Pages" data-pager="bottom"></nav>
        </div>
        <div class="sheet-view" id="sheet-view" role="dialog" aria-modal="true" aria-labelledby="sheet-view-title" hidden>
          <div class="sheet-view-head">
            <h2 id="sheet-view-title"></h2>
            <p class="hint" id="sheet-view-counts"></p>
            <div class="buttons" role="group" aria-label="Picture">
              <button type="button" class="btn" id="sheet-view-before" aria-pressed="false">Before</button>
              <button type="button" class="btn" id="sheet-view-after" aria-pressed="true">After</button>
              <button type="button" class="btn" id="sheet-view-zoom" aria-pressed="false">Zoom 2×</button>
              <button type="button" class="btn btn-primary" id="sheet-view-close">Close</button>
            </div>
          </div>
          <div class="sheet-canvas" id="sheet-view-canvas"><p class="hint" id="sheet-view-missing" hidden>No picture of this sheet.</p><img id="sheet-view-img" alt=""></div>
        </div>
        """.ReplaceLineEndings("\n");

    /// <summary>
    /// Without a document, the script only publishes its pure helpers as
    /// globalThis.RepairReportMath. Verdicts are keyed "exampleId|fingerprint". A page verdict
    /// beats the file's when the file has none or the page's instant is later. boot loads browser
    /// storage before drawing anything, so the first cards already show saved verdicts. Filter
    /// chips widen the match within a group (OR) and narrow it across groups (AND). pageSlice
    /// clamps the page: 45 examples at size 20, asked for page 5, give 3 pages and items 41 to 45.
    /// Several clicks within one animation frame lead to a single refresh.
    /// </summary>
    private static readonly string PageScript = """
        (function () {
          "use strict";

          const SVG_NS = "http://www.w3.org/2000/svg";
          const OWNER_LABELS = { reject: "Rejected", blemish: "Blemish", unjudged: "Unjudged", accept: "Clean accept" };
          const OUTCOME_LABELS = { applied: "Repaired", abstained: "Abstained", proposal: "Proposal", clean: "Clean" };
          const REVIEW_LABELS = { none: "Unreviewed", accept: "Accepted", reject: "Rejected" };
          const INSTANT = /^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(?:\.[0-9]{1,7})?(?:Z|[+-][0-9]{2}:[0-9]{2})$/;

          function ordinal(a, b) {
            if (a < b) {
              return -1;
            }
            return a > b ? 1 : 0;
          }

          function isInstant(text) {
            return typeof text === "string" && INSTANT.test(text) && !Number.isNaN(Date.parse(text));
          }

          function verdictKey(exampleId, fingerprint) {
            return exampleId + "|" + fingerprint;
          }

          // A stored, merged or exported repair verdict survives only as a valid export document for this motif.
          function sanitizeRepairVerdict(body, motif) {
            if (!body || typeof body !== "object") {
              return null;
            }
            if (body.motif !== motif || typeof body.exampleId !== "string" || body.exampleId.length === 0
              || typeof body.repairFingerprint !== "string" || body.repairFingerprint.length === 0) {
              return null;
            }
            if ((body.verdict !== "accept" && body.verdict !== "reject") || !isInstant(body.at)) {
              return null;
            }
            return {
              motif: motif,
              exampleId: body.exampleId,
              repairFingerprint: body.repairFingerprint,
              verdict: body.verdict,
              note: typeof body.note === "string" ? body.note : "",
              at: body.at
            };
          }

          // repair-verdicts.json ({ verdicts: { "exampleId|fingerprint": { verdict, note, at } } }) or an export array.
          function fileRepairVerdicts(source, motif) {
            const result = new Map();
            if (Array.isArray(source)) {
              for (const item of source) {
                const body = sanitizeRepairVerdict(item, motif);
                if (body) {
                  result.set(verdictKey(body.exampleId, body.repairFingerprint), body);
                }
              }
              return result;
            }
            const verdicts = source && typeof source === "object" && source.verdicts && typeof source.verdicts === "object"
              ? source.verdicts : {};
            for (const key of Object.keys(verdicts)) {
              const split = key.indexOf("|");
              if (split <= 0) {
                continue;
              }
              const stored = verdicts[key] || {};
              const body = sanitizeRepairVerdict({
                motif: motif,
                exampleId: key.slice(0, split),
                repairFingerprint: key.slice(split + 1),
                verdict: stored.verdict,
                note: stored.note,
                at: stored.at
              }, motif);
              if (body) {
                result.set(key, body);
              }
            }
            return result;
          }

          // A page verdict stands over the merged file's when the file has none or the page's is a later instant.
          function effectiveRepairVerdict(key, fileVerdicts, pageVerdicts) {
            const page = pageVerdicts.get(key);
            const file = fileVerdicts.get(key);
            if (page && (!file || Date.parse(page.at) > Date.parse(file.at))) {
              return { verdict: page.verdict, note: page.note, source: "page" };
            }
            if (file) {
              return { verdict: file.verdict, note: file.note, source: "file" };
            }
            return { verdict: "none", note: "", source: "none" };
          }

          // Browser storage read, every access inside try/catch: a throwing storage means memory mode for the session.
          function readSavedRepairVerdicts(storage, key, motif) {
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
                const body = sanitizeRepairVerdict(saved[id], motif);
                if (body && verdictKey(body.exampleId, body.repairFingerprint) === id) {
                  result.verdicts.set(id, body);
                }
              }
            } catch (error) {
              result.message = "Verdicts saved earlier in this browser could not be read and were ignored.";
            }
            return result;
          }

          // Browser storage write; false when the storage refused.
          function writeSavedRepairVerdicts(storage, key, verdicts) {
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

          // Copy repair verdicts: the page's verdicts as one JSON array ordered by (exampleId, repairFingerprint).
          function exportRepairVerdicts(pageVerdicts) {
            const documents = Array.from(pageVerdicts.values()).sort(function (a, b) {
              const byExample = ordinal(a.exampleId, b.exampleId);
              return byExample !== 0 ? byExample : ordinal(a.repairFingerprint, b.repairFingerprint);
            });
            return JSON.stringify(documents, null, 2) + "\n";
          }

          // The page of a filtered list: the clamped page number, the page count and the page's items.
          function pageSlice(items, page, size) {
            const pages = Math.max(1, Math.ceil(items.length / size));
            const current = Math.min(Math.max(1, page), pages);
            return { page: current, pages: pages, items: items.slice((current - 1) * size, current * size) };
          }

          const api = {
            sanitizeRepairVerdict: sanitizeRepairVerdict,
            fileRepairVerdicts: fileRepairVerdicts,
            effectiveRepairVerdict: effectiveRepairVerdict,
            readSavedRepairVerdicts: readSavedRepairVerdicts,
            writeSavedRepairVerdicts: writeSavedRepairVerdicts,
            exportRepairVerdicts: exportRepairVerdicts,
            pageSlice: pageSlice
          };

          if (typeof document === "undefined") {
            globalThis.RepairReportMath = api;
            return;
          }

          boot();

          function boot() {
            const data = JSON.parse(document.getElementById("repair-data").textContent);
            const motif = data.motif;
            const storageKey = data.storageKey;
            const pageSize = data.pageSize;
            const summary = data.summary;
            const examples = data.examples;
            const fileVerdicts = fileRepairVerdicts(data.repairVerdicts, motif);
            const store = { mode: "memory", verdicts: new Map(), storage: null, message: "" };
            const drafts = new Map();
            const filters = new Map();
            const copyButton = document.getElementById("copy-repair-verdicts");
            const exportBox = document.getElementById("export-fallback");
            const exportArea = document.getElementById("export-text");
            const pictures = typeof IntersectionObserver === "function"
              ? new IntersectionObserver(onPicturesVisible, { rootMargin: "600px 0px" })
              : null;
            let shown = examples;
            let page = 1;
            let refreshQueued = false;

            for (const example of examples) {
              example.facets = facetsOf(example);
            }

            const sheetsByKey = new Map();
            for (const sheet of data.sheets) {
              sheetsByKey.set(sheet.key, sheet);
            }
            const viewer = { sheet: null, which: "after", zoomed: false };

            document.getElementById("eyebrow").textContent = "Layout pattern library · " + data.motifTitle + " · static repair";
            document.getElementById("page-heading").textContent = data.motifTitle + " repairs, before and after";
            loadLocal(); renderSummary(); renderSheets(); initViewer(); initFilters(); applyFilters(); refreshNow();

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

            function nowStamp() {
              return new Date().toISOString().replace(/\.\d{3}Z$/, "Z");
            }

            function formatRate(value) {
              return value === null || value === undefined ? "—" : (Math.round(value * 1000) / 1000).toFixed(3);
            }

            function facetsOf(example) {
              const outcomes = new Set(example.repairs.map(function (repair) { return repair.outcome; }));
              if (example.repairs.length === 0) {
                outcomes.add("clean");
              }
              const routes = new Set();
              for (const repair of example.repairs) {
                routes.add(repair.ai ? repair.ai.route : "no AI");
              }
              const rules = new Set();
              for (const finding of example.findingsBefore) {
                rules.add(finding.ruleId);
              }
              return {
                theme: example.themes.length > 0 ? example.themes.slice() : ["unthemed"],
                rule: Array.from(rules),
                outcome: Array.from(outcomes),
                verdict: [example.status],
                route: Array.from(routes),
                renderer: [example.renderer || "none"]
              };
            }

            function row(cells) {
              const tr = element("tr");
              for (const cell of cells) {
                const node = element(cell.head ? "th" : "td", cell.className || null, cell.text);
                if (cell.head) {
                  node.scope = "row";
                }
                tr.appendChild(node);
              }
              return tr;
            }

            function renderCalibration() {
              const body = document.getElementById("calibration-body");
              if (!Array.isArray(data.calibration)) {
                const banner = document.getElementById("calibration-banner");
                banner.textContent = "No calibration.json: run corpus calibrate first. The calibration table is empty.";
                banner.hidden = false;
                return;
              }
              for (const theme of data.calibration) {
                let gate = "ungated (under 10 labelled)";
                let gateClass = "status-weak";
                if (theme.gated) {
                  gate = theme.meetsTarget ? "meets" : "misses";
                  gateClass = theme.meetsTarget ? "status-ok" : "status-bad";
                }
                const tr = element("tr");
                const head = element("th", null, theme.theme + " " + (data.themeNames[theme.theme] || ""));
                head.scope = "row";
                head.appendChild(element("div", "rules-cell", (theme.rules || []).join(", ")));
                tr.appendChild(head);
                tr.appendChild(element("td", "num", theme.labelled));
                tr.appendChild(element("td", "num", theme.caught));
                tr.appendChild(element("td", "num", formatRate(theme.recall)));
                tr.appendChild(element("td", "num", theme.falseAlarms + " / " + theme.cleanAccepts + " (" + formatRate(theme.falseAlarmRate) + ")"));
                tr.appendChild(element("td", gateClass, gate));
                body.appendChild(tr);
              }
            }

            function renderSummary() {
              document.getElementById("run-line").textContent = examples.length + " examples on " + summary.sheets
                + " repaired sheets; " + summary.records + " repair records.";
              renderCalibration();
              const kinds = document.getElementById("kind-body");
              for (const kind of summary.kinds) {
                kinds.appendChild(row([{ head: true, text: kind.kind }, { className: "num", text: kind.applied },
                  { className: "num", text: kind.abstained }, { className: "num", text: kind.proposal }, { className: "num", text: kind.total }]));
              }
              if (summary.kinds.length === 0) {
                kinds.appendChild(row([{ text: "No repair records." }, { text: "" }, { text: "" }, { text: "" }, { text: "" }]));
              }
              const renderers = Object.keys(summary.renderers).map(function (name) { return name + " " + summary.renderers[name]; }).join(", ");
              document.getElementById("sheets-line").textContent = summary.sheets + " sheets repaired, " + summary.skipped + " skipped, "
                + summary.written + " copies written, " + summary.roundTripDirty + " round-trip dirty. Findings "
                + summary.findingsBefore + " → " + summary.findingsAfter + ". Pictures: " + (renderers || "none") + ".";
              const reasons = document.getElementById("reason-body");
              for (const reason of summary.reasons) {
                reasons.appendChild(row([{ className: "num", text: reason.count }, { className: "reason", text: reason.summary }]));
              }
              if (summary.reasons.length === 0) {
                reasons.appendChild(row([{ className: "num", text: 0 }, { text: "No abstentions." }]));
              }
              const ai = summary.ai;
              document.getElementById("ai-line").textContent = "Mode " + ai.mode + " · primary route " + (ai.primaryRoute || "—")
                + " · escalation route " + (ai.escalationRoute || "—") + " · primary tokens " + ai.primarySpentTokens + " of " + ai.primaryBudgetTokens
                + " · escalation tokens " + ai.escalationSpentTokens + " of " + ai.escalationBudgetTokens
                + " · calls sent " + ai.liveCalls + ", answered from recordings " + ai.recordedCalls + ".";
              const routes = document.getElementById("route-body");
              for (const route of ai.routes) {
                routes.appendChild(row([{ head: true, text: route.route }, { className: "num", text: route.findings }, { className: "num", text: route.calls },
                  { className: "num", text: route.inputTokens }, { className: "num", text: route.outputTokens }]));
              }
              if (ai.routes.length === 0) {
                routes.appendChild(row([{ text: "No AI calls in this run." }, { text: "" }, { text: "" }, { text: "" }, { text: "" }]));
              }
              document.getElementById("ladder-line").textContent = "Primary-route solo successes " + ai.soloSuccesses + " · escalations "
                + ai.escalations + " · escalation successes " + ai.escalationSuccesses
                + ". Calls and tokens are totals over every attempt for a finding, filed under the route that produced its result.";
            }

            function sheetHref(key) {
              return "#sheet-" + key;
            }

            function sheetCounts(sheet) {
              return "Findings " + sheet.findingsBefore + " → " + sheet.findingsAfter + " · applied " + sheet.applied
                + " · abstained " + sheet.abstained + (sheet.proposal ? " · proposals " + sheet.proposal : "")
                + " · " + sheet.examples + (sheet.examples === 1 ? " example" : " examples");
            }

            function renderSheets() {
              const body = document.getElementById("sheet-body");
              for (const sheet of data.sheets) {
                const tr = element("tr");
                const head = element("th", "sheet-path", sheet.path);
                head.scope = "row";
                tr.appendChild(head);
                tr.appendChild(element("td", "num", sheet.findingsBefore + " → " + sheet.findingsAfter));
                tr.appendChild(element("td", "num", sheet.applied));
                tr.appendChild(element("td", "num", sheet.abstained));
                const view = element("td");
                const link = element("a", null, "Open");
                link.href = sheetHref(sheet.key);
                view.appendChild(link);
                tr.appendChild(view);
                body.appendChild(tr);
              }
              if (data.sheets.length === 0) {
                body.appendChild(row([{ text: "No repaired sheet." }, { text: "" }, { text: "" }, { text: "" }, { text: "" }]));
              }
            }

            // The whole-sheet view: opened by #sheet-<key16>, its picture loaded only when shown (allow-listed paths).
            function initViewer() {
              document.getElementById("sheet-view-before").addEventListener("click", function () { showPicture("before"); });
              document.getElementById("sheet-view-after").addEventListener("click", function () { showPicture("after"); });
              document.getElementById("sheet-view-zoom").addEventListener("click", function () {
                viewer.zoomed = !viewer.zoomed;
                showPicture(viewer.which);
              });
              document.getElementById("sheet-view-close").addEventListener("click", closeViewer);
              document.addEventListener("keydown", function (event) {
                if (event.key === "Escape" && viewer.sheet) {
                  closeViewer();
                }
              });
              window.addEventListener("hashchange", route);
              route();
            }

            function route() {
              const match = /^#sheet-([0-9a-f]{16})$/.exec(window.location.hash);
              const sheet = match ? sheetsByKey.get(match[1]) : null;
              if (!sheet) {
                hideViewer();
                return;
              }
              viewer.sheet = sheet;
              document.getElementById("sheet-view-title").textContent = sheet.path;
              document.getElementById("sheet-view-counts").textContent = sheetCounts(sheet);
              document.getElementById("sheet-view").hidden = false;
              document.body.style.overflow = "hidden";
              showPicture("after");
              document.getElementById("sheet-view-close").focus();
            }

            function showPicture(which) {
              const sheet = viewer.sheet;
              if (!sheet) {
                return;
              }
              viewer.which = which;
              const href = which === "before" ? sheet.before : sheet.after;
              const image = document.getElementById("sheet-view-img");
              document.getElementById("sheet-view-before").setAttribute("aria-pressed", String(which === "before"));
              document.getElementById("sheet-view-after").setAttribute("aria-pressed", String(which === "after"));
              document.getElementById("sheet-view-zoom").setAttribute("aria-pressed", String(viewer.zoomed));
              document.getElementById("sheet-view-canvas").classList.toggle("zoomed", viewer.zoomed);
              image.style.width = viewer.zoomed && sheet.widthMm ? (sheet.widthMm * 7.56) + "px" : "";
              document.getElementById("sheet-view-missing").hidden = Boolean(href);
              image.hidden = !href;
              image.alt = (which === "before" ? "Before" : "After") + " drawing of the whole sheet " + sheet.path;
              if (href && image.getAttribute("src") !== href) {
                image.setAttribute("src", href);
              }
            }

            function hideViewer() {
              viewer.sheet = null;
              document.getElementById("sheet-view").hidden = true;
              document.body.style.overflow = "";
            }

            function closeViewer() {
              if (/^#sheet-/.test(window.location.hash)) {
                window.history.replaceState(null, "", window.location.pathname + window.location.search);
              }
              hideViewer();
            }

            function initFilters() {
              const groups = [
                { key: "theme", label: "Theme", name: function (value) { return data.themeNames[value] ? value + " " + data.themeNames[value] : value; } },
                { key: "rule", label: "Rule (findings before)" },
                { key: "outcome", label: "Outcome", name: function (value) { return OUTCOME_LABELS[value] || value; } },
                { key: "verdict", label: "Owner verdict", name: function (value) { return OWNER_LABELS[value] || value; } },
                { key: "route", label: "AI route" },
                { key: "renderer", label: "Renderer" }
              ];
              const box = document.getElementById("filters");
              for (const group of groups) {
                const counts = new Map();
                for (const example of examples) {
                  for (const value of example.facets[group.key]) {
                    counts.set(value, (counts.get(value) || 0) + 1);
                  }
                }
                if (counts.size === 0) {
                  continue;
                }
                filters.set(group.key, new Set());
                const wrap = element("div", "filter-group");
                wrap.appendChild(element("span", "filter-label", group.label));
                const chips = element("div", "chips");
                for (const value of Array.from(counts.keys()).sort(ordinal)) {
                  chips.appendChild(filterChip(group, value, counts.get(value)));
                }
                wrap.appendChild(chips);
                box.appendChild(wrap);
              }
              document.getElementById("clear-filters").addEventListener("click", function () {
                for (const selected of filters.values()) {
                  selected.clear();
                }
                for (const chip of box.querySelectorAll(".chip-btn")) {
                  chip.setAttribute("aria-pressed", "false");
                }
                applyFilters();
              });
              copyButton.addEventListener("click", copyVerdicts);
            }

            function filterChip(group, value, count) {
              const chip = element("button", "chip-btn", group.name ? group.name(value) : value);
              chip.type = "button";
              chip.setAttribute("aria-pressed", "false");
              chip.appendChild(element("span", "chip-count", count));
              chip.addEventListener("click", function () {
                const selected = filters.get(group.key);
                if (selected.has(value)) {
                  selected.delete(value);
                } else {
                  selected.add(value);
                }
                chip.setAttribute("aria-pressed", String(selected.has(value)));
                applyFilters();
              });
              return chip;
            }

            function matches(example) {
              for (const entry of filters) {
                const selected = entry[1];
                if (selected.size > 0 && !example.facets[entry[0]].some(function (value) { return selected.has(value); })) {
                  return false;
                }
              }
              return true;
            }

            function applyFilters() {
              shown = examples.filter(matches);
              page = 1;
              renderPage();
            }

            function goTo(target) {
              page = target;
              renderPage();
              document.getElementById("examples").scrollIntoView({ block: "start" });
            }

            function renderPager(nav, slice) {
              nav.replaceChildren();
              const previous = element("button", "btn", "Previous");
              previous.type = "button";
              previous.disabled = slice.page <= 1;
              previous.addEventListener("click", function () { goTo(slice.page - 1); });
              const next = element("button", "btn", "Next");
              next.type = "button";
              next.disabled = slice.page >= slice.pages;
              next.addEventListener("click", function () { goTo(slice.page + 1); });
              const label = element("label", "pager-label", "Page ");
              const select = element("select", "pager-select");
              for (let index = 1; index <= slice.pages; index++) {
                const option = element("option", null, index + " of " + slice.pages);
                option.value = String(index);
                option.selected = index === slice.page;
                select.appendChild(option);
              }
              select.addEventListener("change", function () { goTo(Number(select.value)); });
              label.appendChild(select);
              nav.append(previous, label, next);
            }

            function renderPage() {
              const slice = pageSlice(shown, page, pageSize);
              page = slice.page;
              const list = document.getElementById("examples");
              if (pictures) {
                pictures.disconnect();
              }
              list.replaceChildren();
              for (const example of slice.items) {
                list.appendChild(card(example));
              }
              if (shown.length === 0) {
                list.appendChild(element("p", "empty", "No example matches these filters."));
              }
              for (const nav of document.querySelectorAll("[data-pager]")) {
                renderPager(nav, slice);
              }
              const first = shown.length === 0 ? 0 : (slice.page - 1) * pageSize + 1;
              const last = Math.min(shown.length, slice.page * pageSize);
              document.getElementById("shown-count").textContent = (shown.length === examples.length
                ? "All " + examples.length + " examples"
                : shown.length + " of " + examples.length + " examples") + (shown.length === 0 ? "." : "; showing " + first + "–" + last + ".");
            }

            function cardHeader(example) {
              const head = element("header", "card-head");
              head.appendChild(element("h3", null, example.anchor + " / " + example.qualifier));
              head.appendChild(element("span", "pill pill-" + example.status, OWNER_LABELS[example.status] || example.status));
              return head;
            }

            function addMeta(list, term, value) {
              list.appendChild(element("dt", null, term));
              const description = element("dd", null, value);
              list.appendChild(description);
              return description;
            }

            function ownerNote(example) {
              if (example.note) {
                return example.note;
              }
              return example.status === "unjudged" ? "not judged" : "no note";
            }

            function cardMeta(example) {
              const list = element("dl", "meta");
              addMeta(list, "Design", example.design);
              addMeta(list, "Sheet", example.path);
              addMeta(list, "Owner note", ownerNote(example));
              const themes = addMeta(list, "Themes", example.themes.length === 0 ? "none" : null);
              for (const theme of example.themes) {
                themes.appendChild(element("span", "chip", theme + " " + (data.themeNames[theme] || "")));
              }
              if (example.sheetState === "skipped") {
                addMeta(list, "Repair run", "sheet skipped: " + example.skipReason);
                return list;
              }
              if (example.sheetState === "missing") {
                addMeta(list, "Repair run", "sheet not in repairs.json");
                return list;
              }
              const renderer = addMeta(list, "Pictures", null);
              if (example.renderer === "torlavo") {
                renderer.appendChild(element("span", "chip", "TorlaVo render"));
                renderer.appendChild(document.createTextNode(" kicad-cli could not draw this sheet."));
              } else {
                renderer.textContent = example.renderer || "not exported";
              }
              if (example.sheetState === "roundTripDirty") {
                addMeta(list, "Round trip", "not clean: repaired in memory only, no copy written");
              }
              const sheet = sheetsByKey.get(example.sheet);
              if (sheet) {
                const whole = addMeta(list, "Whole sheet", null);
                const link = element("a", null, "Open the whole sheet");
                link.href = sheetHref(sheet.key);
                whole.appendChild(link);
                whole.appendChild(document.createTextNode(" " + sheetCounts(sheet)));
              }
              return list;
            }

            function outlines(svg, example) {
              for (const repair of example.repairs) {
                if (repair.outcome !== "applied" && repair.outcome !== "proposal") {
                  continue;
                }
                for (const changed of repair.changedMm || []) {
                  const rect = document.createElementNS(SVG_NS, "rect");
                  rect.setAttribute("class", repair.outcome === "proposal" ? "outline outline-proposal" : "outline");
                  rect.setAttribute("x", String(changed.x - 0.5));
                  rect.setAttribute("y", String(changed.y - 0.5));
                  rect.setAttribute("width", String(changed.w + 1));
                  rect.setAttribute("height", String(changed.h + 1));
                  svg.appendChild(rect);
                }
              }
            }

            function onPicturesVisible(entries) {
              for (const entry of entries) {
                if (entry.isIntersecting) {
                  pictures.unobserve(entry.target);
                  loadPicture(entry.target);
                }
              }
            }

            function loadPicture(svg) {
              const image = svg.querySelector("image");
              if (image && !image.getAttribute("href")) {
                image.setAttribute("href", svg.dataset.href);
              }
            }

            function cropFigure(example, which) {
              const figure = element("figure", "crop");
              const href = which === "after" ? example.after : example.before;
              const caption = which === "after" ? "After" : "Before";
              if (!example.viewBox || !href || !example.widthMm) {
                figure.classList.add("crop-missing");
                figure.appendChild(element("p", "hint", caption + ": no picture."));
                return figure;
              }
              const box = example.viewBox;
              const svg = document.createElementNS(SVG_NS, "svg");
              svg.setAttribute("viewBox", box.join(" "));
              svg.setAttribute("role", "img");
              svg.setAttribute("aria-label", caption + " drawing of " + example.anchor + " on " + example.qualifier);
              svg.style.aspectRatio = box[2] + " / " + box[3];
              svg.dataset.href = href;
              const image = document.createElementNS(SVG_NS, "image");
              image.setAttribute("x", "0");
              image.setAttribute("y", "0");
              image.setAttribute("width", String(example.widthMm));
              image.setAttribute("height", String(example.heightMm));
              svg.appendChild(image);
              if (which === "after") {
                outlines(svg, example);
              }
              figure.appendChild(element("figcaption", null, caption));
              figure.appendChild(svg);
              if (pictures) {
                pictures.observe(svg);
              } else {
                loadPicture(svg);
              }
              return figure;
            }

            function findingList(title, list) {
              const box = element("div");
              box.appendChild(element("h4", null, title + " (" + list.length + ")"));
              if (list.length === 0) {
                box.appendChild(element("p", "hint", "none"));
                return box;
              }
              const ul = element("ul");
              for (const finding of list) {
                const li = element("li");
                li.appendChild(element("code", null, finding.ruleId));
                li.appendChild(document.createTextNode(" " + finding.subject + ": " + finding.description));
                ul.appendChild(li);
              }
              box.appendChild(ul);
              return box;
            }

            function findingsBlock(example) {
              const details = element("details");
              details.appendChild(element("summary", null, "Findings in this window: " + example.findingsBefore.length + " before → "
                + example.findingsAfter.length + " after"));
              const grid = element("div", "findings");
              grid.append(findingList("Before", example.findingsBefore), findingList("After", example.findingsAfter));
              details.appendChild(grid);
              return details;
            }

            function repairBlock(example, repair) {
              const key = verdictKey(example.id, repair.fingerprint);
              const box = element("div", "repair");
              box.dataset.key = key;
              const head = element("div", "repair-head");
              head.appendChild(element("p", "repair-title", repair.kind + " · " + repair.ruleId + " · " + repair.subject));
              head.appendChild(element("span", "pill pill-" + repair.outcome, OUTCOME_LABELS[repair.outcome] || repair.outcome));
              if (repair.ownerCall) {
                head.appendChild(element("span", "pill pill-owner-call", "Owner call"));
              }
              box.appendChild(head);
              box.appendChild(element("p", null, repair.summary));
              if (repair.ai && repair.ai.attempts === 0) {
                box.appendChild(element("p", "hint", "AI route " + repair.ai.route + " · answered in the same call as the IC's other findings"
                  + " (its attempts and tokens are counted on the first of them)" + (repair.ai.escalated ? " · escalated" : "")));
              } else if (repair.ai) {
                box.appendChild(element("p", "hint", "AI route " + repair.ai.route + " · " + repair.ai.attempts
                  + (repair.ai.attempts === 1 ? " attempt" : " attempts") + " · tokens " + repair.ai.inputTokens + " in, "
                  + repair.ai.outputTokens + " out" + (repair.ai.escalated ? " · escalated" : "")));
              }
              box.appendChild(element("p", "identity", "repair fingerprint " + repair.fingerprint));
              box.appendChild(controls(example, repair, key));
              return box;
            }

            function noteId(example, repair) {
              return "note-" + example.id + "-" + repair.fingerprint;
            }

            function controls(example, repair, key) {
              const box = element("div", "controls");
              const buttons = element("div", "buttons");
              const accept = element("button", "btn btn-accept", "Accept");
              accept.type = "button";
              accept.dataset.role = "accept";
              accept.addEventListener("click", function () { setVerdict(example, repair, key, "accept"); });
              const reject = element("button", "btn btn-reject", "Reject");
              reject.type = "button";
              reject.dataset.role = "reject";
              reject.addEventListener("click", function () { setVerdict(example, repair, key, "reject"); });
              const clear = element("button", "btn", "Clear");
              clear.type = "button";
              clear.dataset.role = "clear";
              clear.addEventListener("click", function () { clearVerdict(key); });
              const state = element("span", "pill pill-pending", REVIEW_LABELS.none);
              state.dataset.role = "review";
              buttons.append(accept, reject, clear, state);
              const label = element("label", "note-label", "Note (saved with a verdict)");
              label.htmlFor = noteId(example, repair);
              const note = element("textarea", "note");
              note.id = noteId(example, repair);
              note.rows = 2;
              note.value = initialNote(key);
              note.addEventListener("change", function () { noteChanged(key, note.value); });
              box.append(buttons, label, note);
              return box;
            }

            function card(example) {
              const node = element("article", "card");
              node.dataset.id = example.id;
              node.appendChild(cardHeader(example));
              node.appendChild(cardMeta(example));
              if (example.sheetState === "ok" || example.sheetState === "roundTripDirty") {
                const pair = element("div", "pair");
                pair.append(cropFigure(example, "before"), cropFigure(example, "after"));
                node.appendChild(pair);
                if (example.viewBox) {
                  node.appendChild(element("p", "hint", "Window " + example.viewBox[2] + " × " + example.viewBox[3] + " mm at ("
                    + example.viewBox[0] + ", " + example.viewBox[1] + ")" + (example.clamped ? ", cut to 120 mm around the supply pin." : ".")
                    + " Dashed boxes mark what a repair changed."));
                }
                node.appendChild(findingsBlock(example));
                const list = element("section", "repairs");
                list.setAttribute("aria-label", "Repairs");
                if (example.repairs.length === 0) {
                  list.appendChild(element("p", "hint", "No repair record in this window."));
                }
                for (const repair of example.repairs) {
                  list.appendChild(repairBlock(example, repair));
                }
                node.appendChild(list);
              }
              node.appendChild(element("p", "identity", "id " + example.id + " · fingerprint " + example.fingerprint));
              updateCard(node);
              return node;
            }

            function updateCard(node) {
              for (const box of node.querySelectorAll(".repair")) {
                const key = box.dataset.key;
                const effective = effectiveRepairVerdict(key, fileVerdicts, store.verdicts);
                box.querySelector("[data-role=accept]").setAttribute("aria-pressed", String(effective.verdict === "accept"));
                box.querySelector("[data-role=reject]").setAttribute("aria-pressed", String(effective.verdict === "reject"));
                box.querySelector("[data-role=clear]").disabled = !store.verdicts.has(key);
                const state = box.querySelector("[data-role=review]");
                state.textContent = REVIEW_LABELS[effective.verdict] + (effective.source === "file" ? " (merged)" : "");
                state.className = "pill " + (effective.verdict === "none" ? "pill-pending" : "pill-" + effective.verdict);
                const note = box.querySelector("textarea");
                if (note !== document.activeElement) {
                  note.value = initialNote(key);
                }
              }
            }

            function initialNote(key) {
              const effective = effectiveRepairVerdict(key, fileVerdicts, store.verdicts);
              if (effective.source === "page") {
                return effective.note;
              }
              if (drafts.has(key)) {
                return drafts.get(key);
              }
              return effective.note || "";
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
              const loaded = readSavedRepairVerdicts(storage, storageKey, motif);
              store.storage = storage;
              store.mode = loaded.mode;
              store.verdicts = loaded.verdicts;
              store.message = loaded.message;
            }

            function saveLocal() {
              if (store.mode !== "local") {
                return;
              }
              if (!writeSavedRepairVerdicts(store.storage, storageKey, store.verdicts)) {
                store.mode = "memory";
                store.message = "This browser refused to save verdicts.";
              }
            }

            function setVerdict(example, repair, key, verdict) {
              const noteInput = document.getElementById(noteId(example, repair));
              const note = noteInput ? noteInput.value : initialNote(key);
              store.verdicts.set(key, {
                motif: motif,
                exampleId: example.id,
                repairFingerprint: repair.fingerprint,
                verdict: verdict,
                note: note,
                at: nowStamp()
              });
              drafts.delete(key);
              saveLocal();
              refreshAll();
            }

            function clearVerdict(key) {
              if (!store.verdicts.has(key)) {
                return;
              }
              store.verdicts.delete(key);
              saveLocal();
              refreshAll();
            }

            function noteChanged(key, value) {
              const current = store.verdicts.get(key);
              if (current && effectiveRepairVerdict(key, fileVerdicts, store.verdicts).source === "page") {
                if (current.note !== value) {
                  store.verdicts.set(key, Object.assign({}, current, { note: value, at: nowStamp() }));
                  saveLocal();
                  refreshAll();
                }
                return;
              }
              drafts.set(key, value);
            }

            function renderStore() {
              const texts = {
                local: "Verdicts save in this browser as you click. Use Copy repair verdicts to hand them over.",
                memory: "Verdicts last only while this tab is open. Use Copy repair verdicts before closing."
              };
              const status = document.getElementById("store-status");
              status.textContent = store.message ? store.message + " " + texts[store.mode] : texts[store.mode];
              copyButton.textContent = store.verdicts.size > 0 ? "Copy repair verdicts (" + store.verdicts.size + ")" : "Copy repair verdicts";
            }

            function renderTally() {
              let repaired = 0;
              let reviewed = 0;
              for (const example of examples) {
                if (example.repairs.some(function (repair) { return repair.outcome === "applied"; })) {
                  repaired += 1;
                }
                for (const repair of example.repairs) {
                  if (effectiveRepairVerdict(verdictKey(example.id, repair.fingerprint), fileVerdicts, store.verdicts).verdict !== "none") {
                    reviewed += 1;
                  }
                }
              }
              document.getElementById("count-examples").textContent = examples.length;
              document.getElementById("count-repaired").textContent = repaired;
              document.getElementById("count-reviewed").textContent = reviewed;
            }

            function refreshNow() {
              renderTally();
              renderStore();
              for (const node of document.querySelectorAll("#examples .card")) {
                updateCard(node);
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

            function copyVerdicts() {
              const text = exportRepairVerdicts(store.verdicts);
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
        """.ReplaceLineEndings("\n");

    private static readonly JsonWriterOptions CompactOptions = new JsonWriterOptions
    {
        Indented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Pairs each theme code with a readable name, six entries in a fixed order from T1 to T6. The
    /// page script looks theme names up by code in data.themeNames. Where a code has no name, the
    /// filter chip shows the bare code, and the card chips and calibration rows show the code
    /// followed by an empty name.
    /// </summary>
    private static readonly (string Theme, string Name)[] ThemeNames =
    [
        ("T1", "Text on a part"),
        ("T2", "Ground not pointing down"),
        ("T3", "Text on text"),
        ("T4", "Decoupling cap island"),
        ("T5", "Non-orthogonal wire"),
        ("T6", "Text on a wire")
    ];

    /// <summary>
    /// The three repair outcomes, in the same order as the Applied, Abstained and Proposal columns
    /// of the kinds table in the markup. The page script also labels an example "clean" when it has
    /// no repairs, but only as a filter facet, so that value is not in this list.
    /// </summary>
    private static readonly string[] Outcomes = ["applied", "abstained", "proposal"];

    /// <summary>
    /// The four token fields of the AI summary, covering the primary and escalation routes. The
    /// page script reads fields of these names from summary.ai and prints each spent count beside
    /// its budget, for example "primary tokens 1200 of 5000".
    /// </summary>
    private static readonly string[] AiTokenFields =
    [
        "primaryBudgetTokens",
        "primarySpentTokens",
        "escalationBudgetTokens",
        "escalationSpentTokens"
    ];

    /// <summary>
    /// The two call-count fields of the AI summary. The page script reads liveCalls as "calls sent"
    /// and recordedCalls as "answered from recordings" in the AI arm line.
    /// </summary>
    private static readonly string[] AiCallFields = ["liveCalls", "recordedCalls"];
}
