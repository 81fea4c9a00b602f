/*
 * Wraps an intake model so that one request produces a durable sequence of checkpoints. A started
 * checkpoint is saved before the model is called, and then either a stopped checkpoint with a
 * cause or a completed checkpoint with the response is saved. Every save must return a receipt
 * that matches the conversation, the checkpoint's content hash and the source content; the receipt
 * then becomes `Latest`. While a save is pending or has failed, its checkpoint stays in
 * `Unconfirmed`.
 */
namespace TorlaVo.Specification;

/// <summary>Persists the exact ordered intent of each model call, including its boundary-validated result or stop cause. Each instance executes at most one request.</summary>
public sealed class SpecificationRecordingIntakeModel(
	ISpecificationIntakeModel model,
	SpecificationSnapshot source,
	Guid conversationId,
	SpecificationIntakeCheckpointView? previous,
	Func<SpecificationIntakeCheckpoint, string?, CancellationToken, Task<SpecificationIntakeCheckpointView>> save) : ISpecificationIntakeModel
{
	/// <summary>
	/// Set to 1 atomically on the first call, so any later or concurrent call throws.
	/// </summary>
	private int _started;
	public SpecificationIntakeCheckpointView? Latest { get; private set; } = previous;
	/// <summary>
	/// Remains set when a save throws, so the caller can see which checkpoint may or may not have
	/// been stored.
	/// </summary>
	public SpecificationIntakeCheckpoint? Unconfirmed { get; private set; }

	public async Task<SpecificationModelResponse> CompleteAsync(SpecificationIntakeRequest request, CancellationToken cancellationToken = default)
	{
		if (Interlocked.Exchange(ref _started, 1) != 0)
			throw new InvalidOperationException("A saved interview request may be executed only once. Resume its saved conversation for another question.");
		cancellationToken.ThrowIfCancellationRequested();

		// Captured before the first save, because `SaveAsync` replaces `Latest`.
		var predecessor = Latest;
		var checkpoint = SpecificationIntakeCheckpoint.Start(conversationId, Guid.NewGuid(), request, predecessor?.Checkpoint);
		// Validation runs before anything is written, so an invalid request or a broken successor
		// chain leaves persistence untouched.
		checkpoint.Validate(source);
		if (predecessor is not null)
			checkpoint.ValidateSuccessor(predecessor.Checkpoint, source, predecessor.Source);
		// If this save fails, the model is never called.
		await SaveAsync(checkpoint, cancellationToken).ConfigureAwait(false);
		SpecificationModelResponse response;
		try
		{
			cancellationToken.ThrowIfCancellationRequested();
			response = await model.CompleteAsync(request, cancellationToken).ConfigureAwait(false);
			// A reply that fails validation surfaces here as `InvalidDataException`, which is then
			// recorded as an invalid response.
			SpecificationIntake.ReadReply(source, request, response);
		}
		catch (Exception error) when (error is not OutOfMemoryException)
		{
			var cause = error is OperationCanceledException ? "cancelled" :
				error is InvalidDataException ? "invalid-response" : "provider-error";
			// A fresh 10-second token is used because the caller's token may already be cancelled,
			// which would otherwise prevent the stop record from being written. If that save
			// fails, its persistence exception replaces the original error.
			using var retention = new CancellationTokenSource(TimeSpan.FromSeconds(10));
			await SaveAsync(checkpoint.Stop(cause), retention.Token).ConfigureAwait(false);
			throw;
		}

		// The completion save also ignores the caller's token, so a response that has already been
		// received is still recorded.
		using var completion = new CancellationTokenSource(TimeSpan.FromSeconds(10));
		await SaveAsync(checkpoint.Complete(response), completion.Token).ConfigureAwait(false);
		return response;
	}

	private async Task SaveAsync(SpecificationIntakeCheckpoint checkpoint, CancellationToken token)
	{
		Unconfirmed = checkpoint;
		try
		{
			// Passes the commit id of the last confirmed save, or null if nothing has been
			// confirmed yet.
			var saved = await save(checkpoint, Latest?.Identity.CommitId, token).ConfigureAwait(false);
			saved.Checkpoint.Validate(saved.Source);
			if (saved.Identity.ConversationId != conversationId ||
				saved.Checkpoint.ContentHash != checkpoint.ContentHash ||
			!source.HasSameContent(saved.Source))
			throw new InvalidDataException("The saved interview receipt does not match this question and source.");
			Latest = saved;
			Unconfirmed = null;
		}
		catch (Exception error) when (error is not OutOfMemoryException)
		{
			// Every failure, including a timeout and a mismatched receipt, is reported as this
			// exception carrying the unconfirmed checkpoint.
			throw new SpecificationIntakePersistenceException(checkpoint, error);
		}
	}
}

/// <summary>A durable ledger checkpoint could not be accepted by persistence. The caller's bounded request is deliberately retained as an unconfirmed boundary; never retry until the newest durable state has been reopened.</summary>
public sealed class SpecificationIntakePersistenceException(SpecificationIntakeCheckpoint checkpoint, Exception innerException) :
	IOException("The interview save could not be confirmed. Open saved conversations before retrying; the request may already be recorded. Your specification draft is unchanged.", innerException)
{
	public SpecificationIntakeCheckpoint Checkpoint { get; } = checkpoint;
}
