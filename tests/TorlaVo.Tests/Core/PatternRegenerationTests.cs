/*
 * Runs the survey regeneration in a temporary folder. It writes an examples file and a stored
 * verdicts file, runs with two exported verdicts, then reads back the rewritten verdicts, the
 * built conventions and the HTML report. The checks cover how newer and older exports merge, how a
 * changed fingerprint resets a verdict, and that only accepted examples feed the numeric ranges.
 */
using TorlaVo.Core.DesignQuality.Motifs.Survey;
using Xunit;

namespace TorlaVo.Tests.Core;

public class PatternRegenerationTests
{
    /// <summary>
    /// Each example carries one numeric feature, legIn, so it adds a single value to the
    /// conventions.
    /// </summary>
    static ExampleRecord Example(string id, string fingerprint, string design, string vendor, double legIn) =>
        new(id, fingerprint, design, vendor, "main", "main.kicad_sch", "U1", "VDD", "clear", true, false, [],
            [new("legIn", new FeatureValue(legIn))], [], []);

    [Fact]
    public void Run_merges_newer_exports_repends_changed_drawings_and_builds_conventions_from_accepted_examples()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var examples = new ExamplesDocument("ic-supply", 3, new BuiltFrom(3, 4, ["corpus"]),
                [new FeatureDefinition("legIn", "numeric", "mm", "lowerIsBetter", "always")],
                [Example("a", "fa", "d1", "v1", 1.0), Example("b", "fb2", "d2", "v2", 2.0), Example("c", "fc", "d3", "v1", 9.0)]);
            File.WriteAllText(Path.Combine(dir, "examples.json"), ExamplesJson.Serialize(examples));
            // The stored verdict for b has fingerprint fb1, but b's current record has fb2, so its
            // drawing changed after it was judged.
            var stored = new Dictionary<string, StoredVerdict>
            {
                ["a"] = new("fa", "reject", "", "2026-01-02T00:00:00Z", null, null),
                ["b"] = new("fb1", "accept", "old drawing", "2026-01-01T00:00:00Z", null, null),
                ["c"] = new("fc", "accept", "", "2026-01-05T00:00:00Z", null, null),
            };
            File.WriteAllText(Path.Combine(dir, "verdicts.json"), VerdictsJson.Serialize(new VerdictsDocument("ic-supply", stored)));

            var result = PatternRegeneration.Run(dir,
            [
                new("ic-supply", "a", "fa", "accept", "good", "2026-01-03T00:00:00Z"),  // later than the stored reject
                new("ic-supply", "c", "fc", "reject", "", "2026-01-04T00:00:00Z"),      // older than the stored accept
            ]);

            var verdicts = VerdictsJson.Parse(File.ReadAllText(Path.Combine(dir, "verdicts.json"))).Verdicts;
            Assert.Equal("accept", verdicts["a"].Verdict);
            // Example b turns pending and keeps its old accept as Previous. Example a takes the
            // later export, and c keeps its newer stored accept.
            Assert.Equal("pending", verdicts["b"].Verdict);
            Assert.Equal("accept", verdicts["b"].Previous!.Verdict);
            Assert.Equal("accept", verdicts["c"].Verdict);
            var legIn = result.Conventions.Features["legIn"];
            // Only a (1.0) and c (9.0) are accepted, so b's 2.0 is left out of the range.
            Assert.Equal(["a", "c"], legIn.Evidence);
            Assert.Equal((1.0, 9.0), (legIn.Min, legIn.Max));
            Assert.True(legIn.Weak);
            // The hash is taken over the verdicts file as Run rewrote it.
            Assert.Equal(PatternJson.Sha256Hex(File.ReadAllText(Path.Combine(dir, "verdicts.json"))), result.Conventions.VerdictsSha256);
            Assert.Contains("IC Supply Judging", File.ReadAllText(Path.Combine(dir, "report.html")));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
