/*
 * Builds a training dataset from one archived loop run, written as the loop itself writes it. The
 * run consists of an iteration report with one round and a call transcript recorded through
 * LlmTranscriptRecorder. DatasetBuildRunner.Run reads the run folder and writes specialist,
 * planner and preference-pair files plus a manifest. The test checks three things: the positively
 * measured finding is kept as approved, the negatively measured one becomes a corrected record
 * with its measurement as the rejection reason, and the planner's agenda keeps only the repair
 * that measured better.
 */
using System.Text.Json;
using TorlaVo.AI.Quality.Orchestration;
using TorlaVo.AI.Telemetry;
using TorlaVo.AI.Training;
using Xunit;

namespace TorlaVo.Tests.AI;

public class LoopDatasetTests
{
    /// <summary>
    /// An archived loop run (iteration report and call transcript as the loop writes them) becomes
    /// training data: the finding whose repair measured better is kept, the one that measured worse
    /// yields a corrected record and a preference pair, and the manifest is published.
    /// </summary>
    [Fact]
    public async Task An_archived_loop_run_becomes_governed_training_records_and_a_published_manifest()
    {
        string root = Directory.CreateTempSubdirectory("torlavo-dataset-").FullName;
        try
        {
            string runDir = Path.Combine(root, "run-1");
            var decouple = new RepairAgendaItem(RepairAction.AddDecoupling, "U1", "U1 has no bypass capacitor");
            var pour = new RepairAgendaItem(RepairAction.SetZoneConnection, "GND:solid", "solid GND pads");
            // Round 1 carries two power_integrity findings and an agenda holding both repairs. The
            // outcomes measure the decoupling repair at +0.4 and the zone-connection repair at
            // -0.2. Those signs decide which finding is kept and which is corrected.
            var round = new IterationRound(
                1, 70, 80, 72, 80,
                [
                    new SpecialistFinding("power_integrity", "warning", "U1", "U1 has no bypass capacitor", RepairAction.AddDecoupling, 0.8),
                    new SpecialistFinding("power_integrity", "warning", "GND:solid", "thermal reliefs starve GND", RepairAction.SetZoneConnection, 0.4),
                ],
                new RepairAgenda([decouple, pour], []),
                [new RepairOutcome(decouple, true, "appended", 0.4), new RepairOutcome(pour, true, "appended", -0.2)],
                Reverted: false);
            await IterationReportWriter.WriteAsync(runDir, "run-1", new IterationResult([round], "max-rounds", 72, 80));

            var recorder = new LlmTranscriptRecorder(Path.Combine(runDir, "llm-calls.jsonl"), "run-1");
            // The wrapped fake model answers the specialist prompt with a one-warning JSON array
            // and any other prompt with an empty items-and-notes object. Each call goes through
            // the recorder created on llm-calls.jsonl inside the run folder.
            Func<string, CancellationToken, Task<string>> model = recorder.Wrap((prompt, _) => Task.FromResult(
                prompt.StartsWith("review", StringComparison.Ordinal) ? "[{\"severity\":\"warning\"}]" : "{\"items\":[],\"notes\":[]}"));
            // The outer scope sets round 1 for both calls, and each inner scope names the stage.
            // The specialist call also names power_integrity, matching the specialist id on the
            // round's findings.
            using (LlmCallContext.Begin(round: 1))
            {
                using (LlmCallContext.Begin(stage: "specialist", specialistId: "power_integrity"))
                {
                    await model("review the power integrity", CancellationToken.None);
                }

                using (LlmCallContext.Begin(stage: "planner-synthesize"))
                {
                    await model("synthesize the agenda", CancellationToken.None);
                }
            }

            // The fixed instant and the reviewer name feed the manifest. The dataset id asserted
            // below is built from that instant's day and a sequence number.
            DatasetBuildOutcome outcome = DatasetBuildRunner.Run(
                [runDir], Path.Combine(root, "out"), Path.Combine(root, "manifests"),
                new DateTimeOffset(2026, 12, 13, 12, 0, 0, TimeSpan.Zero), "reviewer");

            Assert.Empty(outcome.ValidationErrors);
            Assert.True(outcome.ManifestPublished);
            Assert.Equal("DS-20261213-001", outcome.Manifest.DatasetId);
            Assert.True(File.Exists(outcome.ManifestPath));

            string[] specialist = File.ReadAllLines(Path.Combine(root, "out", DatasetBuildRunner.SpecialistFileName));
            Assert.Equal(2, specialist.Length);
            PcbaLlmRecord kept = JsonSerializer.Deserialize<PcbaLlmRecord>(specialist[0], PcbaLlmRecord.SerializerOptions)!;
            Assert.Equal("measured-positive", kept.Metadata.Provenance);
            Assert.Equal("approved", kept.Metadata.ApprovalStatus);
            Assert.Contains("U1 has no bypass capacitor", kept.Messages[^1].Content);
            Assert.DoesNotContain("thermal reliefs", kept.Messages[^1].Content);
            PcbaLlmRecord corrected = JsonSerializer.Deserialize<PcbaLlmRecord>(specialist[1], PcbaLlmRecord.SerializerOptions)!;
            Assert.Equal("measured-corrected", corrected.Metadata.Provenance);
            Assert.Contains("SetZoneConnection GND:solid: measured -0.20 mean DQA", Assert.Single(corrected.Metadata.RejectionReason!));

            string[] planner = File.ReadAllLines(Path.Combine(root, "out", DatasetBuildRunner.PlannerFileName));
            string agenda = JsonSerializer.Deserialize<PcbaLlmRecord>(Assert.Single(planner), PcbaLlmRecord.SerializerOptions)!.Messages[^1].Content;
            Assert.Contains("\"AddDecoupling\"", agenda);
            Assert.DoesNotContain("SetZoneConnection", agenda);
            Assert.Equal(2, File.ReadAllLines(Path.Combine(root, "out", DatasetBuildRunner.PreferencePairsFileName)).Length);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
