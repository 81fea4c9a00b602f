/*
 * Drives one divider design through preparation, a single retained plan attempt and the retained
 * build core, then parses the produced schematic bytes to check they read back to the prepared
 * root sheet. The steps depend on each other in order. PrepareAsync yields the composition
 * request. Its first seed is bound to a candidate, planned, evaluated and wrapped into an attempt.
 * Only an attempt whose evaluation can be retained reaches the input binding, whose issued request
 * drives the build. A second binding given a concrete readability-metric authority must be
 * refused.
 */
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.IO;
using TorlaVo.Core.Library;
using Xunit;

using static TorlaVo.Tests.AI.DebianSymbols;

namespace TorlaVo.Tests.AI;

public class SchematicRetainedBuildTests
{
    [Fact]
    public async Task A_retained_divider_attempt_builds_into_exact_bytes_that_read_back_and_a_concrete_authority_is_refused()
    {
        // A GUID-named directory keeps runs apart; the finally block deletes it with everything
        // the library helper and the build wrote into it.
        var project = Path.Combine(Path.GetTempPath(), "torlavo-retained-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(project);
        try
        {
            var library = await DebianSymbols.LibraryAsync(project, "Device", "power");

            var design = new BoardDesign { Title = "Divider" };
            // Both resistors share VOUT, so +5V, VOUT and GND form a two-part divider, with each
            // tuple mapping a pin number to its net.
            design.Parts.Add(Part("R1", "10k", "Device:R", ("1", "+5V"), ("2", "VOUT")));
            design.Parts.Add(Part("R2", "10k", "Device:R", ("1", "VOUT"), ("2", "GND")));
            design.Nets.UnionWith(["+5V", "VOUT", "GND"]);
            design.PowerNets.AddRange(["+5V", "GND"]);

            // One retained attempt, composed from the preparation's own request as the finalist
            // frontier composes it: bind, plan, evaluate plan integrity.
            var runtime = SchematicCompilerBuildRuntime.CaptureControlled(
                TimeProvider.System, SchematicCompiler.LoadSymbolsWithCancellationAsync);
            var preparation = await SchematicCompiler.PrepareAsync(design, project, "divider.kicad_sch", library, runtime);
            var composition = preparation.CompositionRequest;
            var seed = composition.Seeds[0];
            // The candidate takes the seed's intent id and the compatibility choice vector; the
            // planner below is also run with CreateCompatibility, keeping the planned layout and
            // the candidate on the same choice.
            var candidate = new SchematicPlanFrontierCandidate(
                seed.IntentCandidateId, seed, SchematicPlanChoiceVector.Compatibility, true);
            var attemptRequest = composition.Bind(candidate);
            var built = ConnectorAnchoredLayoutPlannerProductionAdapter.Execute(
                SchematicProductionPlannerRequest.CreateCompatibility(), preparation.Design.CreateCanonicalDesign(),
                composition.Geometry, seed.PlanningIntent?.Value);
            var evaluation = new FoundationSchematicPlanCandidateEvaluator(composition.ExecutionPolicy.Evaluation)
                .Evaluate(attemptRequest, built.RequirePlan(), CancellationToken.None);
            // The blockers are joined into the failure message, so a refused evaluation says why
            // it could not be retained.
            Assert.True(evaluation.CanRetain, string.Join("; ", evaluation.Blockers));
            var signature = SchematicLayoutPlanSemanticSignature.Create(built.RequirePlan());
            var attempt = new SchematicPlanCompositionAttempt(0, attemptRequest, candidate, built, signature, signature,
                seed.PostprocessContext.StableIdentity, SchematicPlanCompositionAttemptDisposition.Retained, null, evaluation);

            var binding = SchematicRetainedBuildInputBindingPreparation.TryCreate(preparation, attempt);
            Assert.Equal(SchematicRetainedBuildBindingFailure.None, binding.Failure);
            var result = SchematicRetainedBuildCore.Build(binding.Binding!.IssueRequest());

            Assert.True(result.Disposition == SchematicRetainedBuildDisposition.BuiltUnsealed, result.Detail);
            var artifact = result.Artifact!;
            // The exact bytes are decoded as UTF-8 and parsed independently, so the checks compare
            // the artifact's own read-back report against a fresh parse.
            var read = KicadSchParser.Parse(System.Text.Encoding.UTF8.GetString(artifact.ExactBytes.AsSpan()));
            Assert.Equal(preparation.RootSheetUuid, read.Uuid);
            Assert.Equal(2, artifact.ReadBack.SymbolsPlaced);
            Assert.Equal(artifact.ReadBack.SymbolCount, read.Symbols.Count);
            Assert.True(artifact.ReadBack.CanonicalRoundTripExact);
            // The artifact's authority must carry the binding's stable identity, tying the output
            // to the input binding that produced it.
            Assert.Equal(binding.Binding.StableIdentity, artifact.Authority.InputBindingIdentity);

            // A bound metric identity is not a WP6A placeholder set: the binding refuses it.
            var concrete = SchematicRetainedBuildInputBindingPreparation.TryCreate(preparation, attempt,
                SchematicRetainedBuildAuthorityBindings.CreateConcreteForTest(SchematicRetainedBuildIdentitySlotKind.ReadabilityMetric));
            Assert.Equal(SchematicRetainedBuildBindingFailure.AuthorityIdentityMismatch, concrete.Failure);
            Assert.Null(concrete.Binding);
        }
        finally
        {
            Directory.Delete(project, true);
        }
    }
}
