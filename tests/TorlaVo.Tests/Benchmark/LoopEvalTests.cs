/*
 * Builds a two-entry loop-eval corpus on disk, runs LoopEvalCliRunner over it with a fake model,
 * and checks the JSON and Markdown reports it writes. WriteEntry lays out one entry folder: a
 * prompt, a recorded spec.json, and the reference schematic and board copied from the test's
 * Divider data. The fake model answers every role with an empty item list. The test checks that
 * each entry is judged on its own: the entry with an empty power source fails alone, and the other
 * is still scored.
 */
using System.Text.Json;
using TorlaVo.AI.Benchmark;
using Xunit;

namespace TorlaVo.Tests.Benchmark;

public class LoopEvalTests
{
    /// <summary>Writes one round-trip corpus entry: prompt, recorded spec and the Divider reference pair.</summary>
    internal static void WriteEntry(string root, string id, string powerSource)
    {
        // CreateDirectory also creates the corpus root on the first call. The report's entry ids
        // match these folder names.
        var dir = Directory.CreateDirectory(Path.Combine(root, id)).FullName;
        var data = Path.Combine(AppContext.BaseDirectory, "Data", "Divider");
        // With an empty power source the prompt ends in "powered from ." and spec.json records
        // "PowerSource": "".
        File.WriteAllText(Path.Combine(dir, "prompt.md"), "A small Module board with a UART header, powered from " + powerSource + ".");
        // The $$ raw string makes {{powerSource}} the only interpolation hole, so the JSON's
        // single braces stay literal.
        File.WriteAllText(Path.Combine(dir, "spec.json"), $$"""
            { "BoardFamily": "Module", "StackingHeaderChoice": "none", "PowerSource": "{{powerSource}}",
              "AssemblyStyle": "Top-only", "Interfaces": ["UART"] }
            """);
        // File.Copy without overwrite throws if the entry already exists, so each id can be
        // written only once per corpus.
        File.Copy(Path.Combine(data, "Divider.kicad_sch"), Path.Combine(dir, "reference.kicad_sch"));
        File.Copy(Path.Combine(data, "Divider.kicad_pcb"), Path.Combine(dir, "reference.kicad_pcb"));
    }

    [Fact]
    public async Task Loop_eval_scores_every_entry_of_a_written_corpus_and_writes_both_reports()
    {
        var root = Directory.CreateTempSubdirectory("torlavo-loop-eval-").FullName;
        try
        {
            var corpus = Path.Combine(root, "corpus");
            WriteEntry(corpus, "a-usb", "USB-C");
            // A recording without its power source is incomplete: its entry is dropped, the other still scored.
            WriteEntry(corpus, "b-unpowered", "");
            var output = Path.Combine(root, "out");
            var roles = new List<string>();
            // The first item of Parse's tuple is discarded, and options is used with ! on the
            // assumption that these arguments parse.
            var (_, options) = LoopEvalCliRunner.Parse(["--route", "pcb-assist-lite", "-o", output], TextWriter.Null, TextWriter.Null);

            // The factory is called with a role name and returns the completion function for that
            // role. The lock guards roles in case several roles complete at once.
            var exit = await LoopEvalCliRunner.RunAsync(options!, role => (prompt, _) =>
            {
                lock (roles) roles.Add(role);
                return Task.FromResult("{\"items\": []}");
            }, null, null, "run-1", TextWriter.Null, TextWriter.Null, corpus);

            // The exit code is 0 even though one entry failed.
            Assert.Equal(0, exit);
            using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "loop-eval-report.json")));
            var entries = report.RootElement.GetProperty("entries").EnumerateArray().ToList();
            Assert.Equal(["a-usb", "b-unpowered"], entries.Select(e => e.GetProperty("id").GetString()));
            Assert.False(entries[0].GetProperty("failed").GetBoolean());
            Assert.True(entries[0].GetProperty("beforeMean").GetDouble() > 0);
            Assert.True(entries[0].GetProperty("calls").GetInt32() > 0);
            Assert.Contains("planner", roles);
            Assert.Contains("PowerSource", entries[1].GetProperty("failureReason").GetString());
            Assert.Equal(["b-unpowered"], report.RootElement.GetProperty("failedEntryIds").EnumerateArray().Select(e => e.GetString()));
            // The failed entry still reports a per-entry budget of 250,000.
            Assert.Equal(250_000, entries[1].GetProperty("perEntryBudget").GetInt64());
            var markdown = File.ReadAllText(Path.Combine(output, LoopEvalCliRunner.MarkdownReportFileName));
            // "1/2" counts succeeded entries over all entries.
            Assert.Contains("Route `pcb-assist-lite` · 1/2 entries succeeded", markdown);
            Assert.Contains("- `b-unpowered`:", markdown);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
