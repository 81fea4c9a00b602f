using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorlaVo.Simulation;
using Serilog;

namespace TorlaVo.AI.Simulation
{
    /// <summary>
    /// The orchestrator for the CPU-only SPICE-stub pipeline: given the
    /// <see cref="SpiceStubRequest"/>s the elaborator reported as having no
    /// <c>Sim_Model</c> fetched, it ensures each one has a usable stub — re-using a previously-promoted
    /// catalog entry keyed by <see cref="SpiceStubSignature"/>, authoring a fresh one
    /// otherwise — and promotes newly-authored stubs into the shared <see cref="SpiceStubCatalog"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// DC-only v1: there is no verifier/fix-it-loop step here. This pipeline's
    /// output is simulated after preparation, so a stub that does not solve shows up in that
    /// run's verdict rather than being retried here.
    /// </para>
    /// </remarks>
    public static class SpiceStubPreparer
    {
        static readonly ILogger s_log = Log.Logger.ForContext("SourceContext", "SpiceStubPreparer");

        /// <summary>
        /// Prepares a <see cref="SpiceStub"/> for every request in <paramref name="unmodeledParts"/>.
        /// A failure for one part is logged and leaves that part unprepared — it cannot affect
        /// prepared output for any other part in the same call.
        /// </summary>
        /// <param name="unmodeledParts">Parts the elaborator deliberately did NOT fetch a Sim_Model for.</param>
        /// <param name="catalog">Target catalog — consulted for reuse and promoted into for fresh stubs.</param>
        /// <param name="author">LLM-backed authoring capability.</param>
        /// <param name="budget">Per-run call/attempt caps; spent and honored here.</param>
        /// <param name="projectDir">Project directory whose shareable catalog newly-promoted stubs land in.</param>
        public static async Task PrepareAsync(
            IReadOnlyList<SpiceStubRequest> unmodeledParts,
            SpiceStubCatalog catalog,
            SpiceStubAuthor author,
            SpiceStubBudget budget,
            string projectDir,
            CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(unmodeledParts);
            ArgumentNullException.ThrowIfNull(catalog);
            ArgumentNullException.ThrowIfNull(author);
            ArgumentNullException.ThrowIfNull(budget);
            ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);

            foreach (var request in unmodeledParts)
            {
                // Cancellation is checked between parts so a cancelled run stops before another
                // catalog lookup or authoring call starts.
                ct.ThrowIfCancellationRequested();
                try
                {
                    await PrepareOneAsync(request, catalog, author, budget, projectDir, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    s_log.Warning(ex, "Failed to prepare a SPICE stub for part {Reference}", request.Reference);
                }
            }
        }

        private static async Task PrepareOneAsync(
            SpiceStubRequest request,
            SpiceStubCatalog catalog,
            SpiceStubAuthor author,
            SpiceStubBudget budget,
            string projectDir,
            CancellationToken ct)
        {
            // The signature is the catalog key, so parts with equal signatures share one stub and
            // only the first one is authored.
            string signature = SpiceStubSignature.For(request);
            if (catalog.TryGet(signature, out _))
            {
                return; // reuse — no LLM call
            }
            // The budget is spent before authoring, so an authoring call that yields no stub still
            // uses up one call.
            if (!budget.TryConsumeAuthoringCall())
            {
                return; // budget exhausted — part stays unprepared
            }

            // The attempt cap is passed down, so any retries happen inside the author and not in
            // this loop.
            var result = await author.AuthorAsync(request, budget.MaxAttemptsPerPart, ct).ConfigureAwait(false);
            // A null stub means every attempt failed; nothing is saved, and a later run may try
            // again.
            if (result.Stub is not null)
            {
                // Only accepted stubs are saved, so the next part with the same signature in this
                // run is reused with no LLM call.
                await catalog.AddAcceptedAsync(projectDir, signature, result.Stub, ct).ConfigureAwait(false);
            }
        }
    }
}
