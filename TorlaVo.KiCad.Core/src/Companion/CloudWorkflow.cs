/*
 * Ties a saved local companion task to a registered cloud project by getting the server to confirm
 * the task's Git reference, base commit, schematic path and schematic SHA-256.
 * LibraryProjectSourceIdentityClient checks a request locally, posts it to the project's
 * source-identity endpoint, and rejects any reply that does not echo the request and the selected
 * context. CompanionCloudProjectBindingStore works in three steps. ProposeAsync builds a binding
 * and its digest. ConfirmAsync takes that digest back with explicit review, verifies again and
 * writes the binding as JSON under a private directory. ValidateAsync reads the file back,
 * re-checks it against the current task, context and server, and returns the same digest.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorlaVo.KiCad.Core.Companion;

/// <summary>Rediscovers the registered source identity of one previously registered cloud project.</summary>
public sealed class LibraryProjectSourceIdentityClient : ILibraryProjectSourceIdentityClient
{
	/// <summary>
	/// Property names are case-sensitive, required constructor parameters are enforced and unknown
	/// properties are rejected. These options are used for both request and reply, so any extra
	/// field in the server reply fails deserialization.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
	{
		PropertyNameCaseInsensitive = false,
		RespectRequiredConstructorParameters = true,
		UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
		MaxDepth = 8,
	};

	private CloudTransport _transport;

	public LibraryProjectSourceIdentityClient(CloudTransport transport) => this._transport = transport;

	public async Task<LibraryProjectSourceIdentity> VerifyAsync(
		LibraryContext context,
		LibraryProjectSourceIdentityRequest request,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		// The context is passed to LibraryContextClient.ValidateResponse against a selection built
		// from its own account, organization and project ids, and the returned context replaces
		// it.
		context = LibraryContextClient.ValidateResponse(context, new LibraryContextSelection(
			context.AccountId,
			context.OrganizationId,
			context.ProjectId,
			null));
		// Verification needs a selected project id and the "library:prepare" capability on the
		// context.
		if (context.ProjectId is not { } project || !context.HasCapability("library:prepare")) throw new PluginException("Select the registered project and current cloud edit access before verifying its saved source.");
		// The reference must be 11 to 512 characters with no control characters, under refs/heads/
		// or refs/tags/; for example "refs/tags/v1" (12 characters) passes. The commit must be
		// exactly 40 lowercase hex characters, so an uppercase SHA is rejected.
		if (request.SourceReference is not { Length: > 10 and <= 512 } ||
			request.SourceReference.Any(char.IsControl) ||
			!(request.SourceReference.StartsWith("refs/heads/", StringComparison.Ordinal) ||
			request.SourceReference.StartsWith("refs/tags/", StringComparison.Ordinal)) ||
			request.SourceCommitSha is not { Length: 40 } ||
			request.SourceCommitSha.Any(character => !char.IsAsciiHexDigitLower(character)) ||
			!LibraryPackageValidation.SafeRelativePath(request.DesignPath) ||
			!request.DesignPath.EndsWith(".kicad_sch", StringComparison.Ordinal) ||
			!LibraryPackageValidation.Digest(request.DesignSha256))
			throw new PluginException("Select an exact registered Git reference, commit and safe schematic path/digest.", errorCode: "library_project_source_invalid");
		// The organization query is appended only when an organization is selected, and it is
		// formatted with the invariant culture.
		string organization = context.OrganizationId is { } selectedOrganization
			? "?organizationId=" + selectedOrganization.ToString(CultureInfo.InvariantCulture)
			: "";
		LibraryProjectSourceIdentity identity = await this._transport.SendAsync<LibraryProjectSourceIdentity>(
			HttpMethod.Post,
			$"/v1/library/projects/{project:D}/source-identity{organization}",
			request,
			cancellationToken,
			options: new CloudRequestOptions { RequestJsonOptions = Json, ResponseJsonOptions = Json });
		// Every request field and context id must come back unchanged, with schema version 1, a
		// non-blank owner id of at most 256 characters and a non-default verification time.
		// Otherwise the reply is rejected with the same error code as invalid input.
		if (identity is null ||
			identity.SchemaVersion != 1 ||
			identity.AccountId != context.AccountId ||
			identity.OrganizationId != context.OrganizationId ||
			identity.ProjectId != project ||
			string.IsNullOrWhiteSpace(identity.OwnerUserId) ||
			identity.OwnerUserId.Length > 256 ||
			identity.SourceReference != request.SourceReference ||
			identity.SourceCommitSha != request.SourceCommitSha ||
			identity.DesignPath != request.DesignPath ||
			identity.DesignSha256 != request.DesignSha256 ||
			identity.VerifiedAtUtc == default)
			throw new PluginException("The registered project returned a mismatched saved-source identity.", errorCode: "library_project_source_invalid");
		return identity;
	}
}

/// <summary>
/// Private mapping between one local task, selected cloud owner, registered project and its schematic identity proof.
/// </summary>
public sealed class CompanionCloudProjectBindingStore
{
	/// <summary>
	/// These options serialize both the stored file and the value hashed by Digest, so the binding
	/// digest depends on these settings.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
	{
		PropertyNameCaseInsensitive = false,
		RespectRequiredConstructorParameters = true,
		UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
		MaxDepth = 10,
	};

	/// <summary>
	/// Fully qualified private directory; each binding file in it is named after its task id.
	/// </summary>
	private readonly string _root;
	private readonly WorkspaceGit _git;

	public CompanionCloudProjectBindingStore(string privateDirectory)
	{
		// The path must be absolute, and no part of it may be a link before the directory is
		// created.
		if (!Path.IsPathFullyQualified(privateDirectory)) throw new PluginException("Task/cloud provenance needs an absolute private directory.");
		this._root = Path.GetFullPath(privateDirectory);
		CheckLinks(this._root);
		Directory.CreateDirectory(this._root);
		this._git = new(this._root);
	}

	public async Task<CompanionCloudBindingProposal> ProposeAsync(
		CompanionTaskRecord task,
		LibraryContext context,
		string endpoint,
		ILibraryProjectSourceIdentityClient client,
		string? sourceReference = null,
		CancellationToken cancellationToken = default)
	{
		// A task without a project file, or a context without a project, cannot be bound.
		if (task.ProjectFile is null || context.ProjectId is not { } projectId) throw new PluginException("Select the saved task and its registered cloud project. Publish a local-only design before associating it.");
		// Normalizing here makes the stored endpoint match the equally normalized endpoint that
		// ValidateAsync later compares against.
		endpoint = ServerUrl.Normalize(endpoint, allowInsecureLoopback: true);
		await RequireRegisteredRemoteAsync(task, endpoint, projectId, cancellationToken);
		// A blank reference falls back to the suggested default branch; any other value is
		// trimmed.
		sourceReference = string.IsNullOrWhiteSpace(sourceReference)
			? await this.SuggestSourceReferenceAsync(task, cancellationToken)
			: sourceReference.Trim();
		// Git's check-ref-format must accept the reference in the task repository, on top of the
		// prefix and length rules.
		if (!(sourceReference.StartsWith("refs/heads/", StringComparison.Ordinal) ||
			sourceReference.StartsWith("refs/tags/", StringComparison.Ordinal)) ||
			sourceReference.Length > 512 ||
			(await this._git.RunAsync(task.RepositoryPath, false, cancellationToken,
				["check-ref-format", sourceReference])).ExitCode != 0)
			throw new PluginException("Select the exact registered branch, draft branch or tag, using its full Git reference.");
		// The schematic path is the project file with a .kicad_sch extension and forward slashes,
		// e.g. "boards\amp.kicad_pro" becomes "boards/amp.kicad_sch".
		string design = Path.ChangeExtension(task.ProjectFile, ".kicad_sch").Replace('\\', '/');
		Files.Within(task.RepositoryPath, design);
		// The blob is read at BaseCommit, not from the working tree, so the digest describes
		// committed content.
		byte[] blob = await this._git.ReadBlobAsync(task.RepositoryPath, task.BaseCommit, design, cancellationToken);
		string designDigest = Convert.ToHexStringLower(SHA256.HashData(blob));
		string pointerText = System.Text.Encoding.UTF8.GetString(blob);
		// For a Git LFS pointer, the digest becomes the pointer's oid. The pointer must have
		// exactly three non-empty lines and a size of 1 to 134,217,728 bytes; for example "size
		// 2048" parses as 2048.
		if (pointerText.StartsWith("version https://git-lfs.github.com/spec/v1\n", StringComparison.Ordinal))
		{
			string[] lines = pointerText.Split('\n', StringSplitOptions.RemoveEmptyEntries);
			if (lines.Length != 3 ||
				!lines[1].StartsWith("oid sha256:", StringComparison.Ordinal) ||
				!LibraryPackageValidation.Digest(lines[1][11..]) ||
				!lines[2].StartsWith("size ", StringComparison.Ordinal) ||
				!long.TryParse(lines[2][5..], out long size) || size is < 1 or > 134_217_728)
				throw new PluginException("The registered source has an invalid or unsupported LFS identity.");
			designDigest = lines[1][11..];
		}
		LibraryProjectSourceIdentityRequest request = new(
			sourceReference,
			task.BaseCommit,
			design,
			designDigest);
		LibraryProjectSourceIdentity identity = await client.VerifyAsync(context, request, cancellationToken);
		// Schema version 1. Repository and workspace paths are stored fully qualified.
		CompanionCloudProjectBinding binding = new(
			1,
			task.Id,
			endpoint,
			Path.GetFullPath(task.RepositoryPath),
			Path.GetFullPath(task.WorkspacePath),
			task.ProjectFile,
			task.BaseCommit,
			identity);
		// The caller must return this digest unchanged to ConfirmAsync.
		return new(binding, Digest(binding));
	}

	public async Task<string> SuggestSourceReferenceAsync(CompanionTaskRecord task, CancellationToken cancellationToken = default)
	{
		// The remote's default branch is read from origin/HEAD: "refs/remotes/origin/main" becomes
		// "refs/heads/main". If Git fails or returns another form, the task's own branch is used.
		GitResult result = await this._git.RunAsync(task.RepositoryPath, false, cancellationToken, [
			"symbolic-ref", "refs/remotes/origin/HEAD"]);
		string branch = result.Output.Trim();
		return result.ExitCode == 0 && branch.StartsWith("refs/remotes/origin/", StringComparison.Ordinal)
			? "refs/heads/" + branch["refs/remotes/origin/".Length..]
			: "refs/heads/" + task.Branch;
	}

	public async Task ConfirmAsync(
		CompanionTaskRecord task,
		LibraryContext context,
		CompanionCloudBindingProposal proposal,
		ILibraryProjectSourceIdentityClient client,
		bool explicitlyReviewed,
		CancellationToken cancellationToken = default)
	{
		// Any change to the proposal after ProposeAsync changes its recomputed digest and fails
		// here.
		if (!explicitlyReviewed || proposal.BindingSha256 != Digest(proposal.Binding))
			throw new PluginException("Review the exact saved task and registered-source proof before confirming their association.");
		// Target, remote and server proof are checked again, so changes made between proposing and
		// confirming are caught before anything is written.
		RequireTarget(task, context, proposal.Binding.Endpoint, proposal.Binding);
		await this.RequireRegisteredRemoteAsync(task, proposal.Binding.Endpoint, proposal.Binding.Source.ProjectId, cancellationToken);
		LibraryProjectSourceIdentity current = await client.VerifyAsync(context, Request(proposal.Binding.Source), cancellationToken);
		RequireProof(proposal.Binding.Source, current);
		byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(proposal.Binding, Json);
		// The pending name gets a fresh GUID, so it sits beside the target without colliding with
		// another write.
		string path = this.FilePath(task.Id), pending = path + ".pending-" + Guid.NewGuid().ToString("N");
		try
		{
			// CreateNew fails if the pending file exists. WriteThrough and the disk flush make the
			// content durable before the move replaces the target.
			await using (FileStream stream = new(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
			{
				await stream.WriteAsync(bytes, cancellationToken);
				stream.Flush(flushToDisk: true);
			}
			// The target path and its ancestors are checked for links immediately before the
			// overwriting move.
			CheckLinks(path);
			File.Move(pending, path, overwrite: true);
		}
		finally { if (File.Exists(pending)) File.Delete(pending); }
	}

	/// <summary>
	/// Returns the binding digest only when the stored file still matches the task, context,
	/// endpoint, registered remote and current server proof.
	/// </summary>
	public async Task<string> ValidateAsync(CompanionTaskRecord task, LibraryContext context, string endpoint, ILibraryProjectSourceIdentityClient client, CancellationToken cancellationToken = default)
	{
		string path = this.FilePath(task.Id);
		CheckLinks(path);
		if (!File.Exists(path)) throw new PluginException("Review and confirm the saved task's registered cloud source before preparing an update.");
		await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous);
		// The stored file must be 1 to 16,384 bytes before it is read into memory.
		if (stream.Length is < 1 or > 16_384) throw new PluginException("The private task/cloud provenance is invalid.");
		byte[] bytes = new byte[checked((int)stream.Length)];
		await stream.ReadExactlyAsync(bytes, cancellationToken);

		// A JSON null or a file with unknown properties is rejected by this strict
		// deserialization.
		if (JsonSerializer.Deserialize<CompanionCloudProjectBinding>(bytes, Json) is not { } binding)
			throw new PluginException("The private task/cloud provenance is invalid.");
		// The requested endpoint is normalized the same way ProposeAsync did, so it can equal the
		// stored one.
		RequireTarget(task, context, ServerUrl.Normalize(endpoint, allowInsecureLoopback: true), binding);
		await this.RequireRegisteredRemoteAsync(task, binding.Endpoint, binding.Source.ProjectId, cancellationToken);
		LibraryProjectSourceIdentity current = await client.VerifyAsync(context, Request(binding.Source), cancellationToken);
		RequireProof(binding.Source, current);
		// With an unchanged file, this matches the digest that ProposeAsync returned.
		return Digest(binding);
	}

	/// <summary>
	/// File name is the task Guid as 32 hex digits plus ".json".
	/// </summary>
	private string FilePath(Guid task) => Path.Combine(this._root, task.ToString("N") + ".json");

	/// <summary>Bind only to a project remote registered by this plugin; never infer one from the current local Git remotes.</summary>
	private async Task RequireRegisteredRemoteAsync(CompanionTaskRecord task, string endpoint, Guid project, CancellationToken token)
	{
		// The remote URL must equal exactly endpoint + "/git/" + project id in "N" format +
		// ".git".
		string expected = endpoint + "/git/" + project.ToString("N") + ".git";
		// Remotes "origin" and "torlavo" are tried in that order; the first exact URL match
		// decides the outcome.
		foreach (string name in new[] { "origin", "torlavo" })
		{
			GitResult remote = await this._git.RunAsync(
				task.RepositoryPath,
				false,
				token,
				["config", "--get", "remote." + name + ".url"]);
			if (remote.ExitCode == 0 && remote.Output.Trim() == expected)
			{
				// Only an exact Git fast-forward of the same registered baseline may replace its source proof.
				GitResult continuity = await this._git.RunAsync(
					task.WorkspacePath,
					false,
					token,
					["merge-base", "--is-ancestor", task.BaseCommit, "HEAD"]);
				// The ancestry check runs in the workspace, and a non-zero exit means HEAD does
				// not contain BaseCommit.
				if (continuity.ExitCode != 0)
					throw new PluginException(
						"The current saved task history no longer descends from its registered baseline. Publish or review the correct registered checkout first.");
				return;
			}
		}

		// Reached when neither remote is configured with the expected URL.
		throw new PluginException(
			"This task has no connection to the selected registered project. Use Publish/create project or open its registered checkout first. No local association was created.");
	}

	/// <summary>
	/// SHA-256 of the binding serialized with the store's options, as lowercase hex.
	/// </summary>
	private static string Digest(CompanionCloudProjectBinding binding) => Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(binding, Json)));
	/// <summary>
	/// Rebuilds the verification request from a stored proof, so the server is asked about exactly
	/// the recorded reference, commit, path and digest.
	/// </summary>
	private static LibraryProjectSourceIdentityRequest Request(LibraryProjectSourceIdentity proof) => new(proof.SourceReference, proof.SourceCommitSha, proof.DesignPath, proof.DesignSha256);

	/// <summary>
	/// Compares a stored or proposed binding field by field with the current task, the selected
	/// context ids and the normalized endpoint. Paths are compared with Files.SamePath, everything
	/// else exactly.
	/// </summary>
	private static void RequireTarget(CompanionTaskRecord task, LibraryContext context, string endpoint, CompanionCloudProjectBinding binding)
	{
		if (binding.Source is not { SchemaVersion: 1 } ||
			string.IsNullOrWhiteSpace(binding.Source.OwnerUserId) ||
			!LibraryPackageValidation.Digest(binding.Source.DesignSha256) ||
			binding.Source.SourceCommitSha != task.BaseCommit ||
			binding.Source.DesignPath != Path.ChangeExtension(task.ProjectFile, ".kicad_sch")?.Replace('\\', '/') ||
			string.IsNullOrWhiteSpace(binding.RepositoryPath) ||
			string.IsNullOrWhiteSpace(binding.WorkspacePath) ||
			binding.SchemaVersion != 1 ||
			binding.TaskId != task.Id ||
			binding.Endpoint != endpoint ||
			binding.ProjectFile != task.ProjectFile ||
			binding.BaseCommit != task.BaseCommit ||
			!Files.SamePath(binding.RepositoryPath, task.RepositoryPath) ||
			!Files.SamePath(binding.WorkspacePath, task.WorkspacePath) ||
			binding.Source.AccountId != context.AccountId ||
			binding.Source.OrganizationId != context.OrganizationId ||
			binding.Source.ProjectId != context.ProjectId)
			throw new PluginException("The saved task or selected cloud account, owner, project or environment no longer matches its reviewed source proof.");
	}

	private static void RequireProof(LibraryProjectSourceIdentity expected, LibraryProjectSourceIdentity current)
	{
		// VerifiedAtUtc is copied from the current proof before record equality, so only the
		// verification time may differ between the two proofs.
		if (expected with { VerifiedAtUtc = current.VerifiedAtUtc } != current)
			throw new PluginException("Registered project ownership or source identity changed. Review its task association again.");
	}

	private static void CheckLinks(string path)
	{
		// Walks from the full path up through each parent directory to the root, rejecting the
		// path if any level is a link.
		for (string? candidate = Path.GetFullPath(path); candidate is not null; candidate = Path.GetDirectoryName(candidate))
			if (Files.IsLink(candidate)) throw new PluginException("Linked task/cloud provenance paths are unsupported.");
	}
}
