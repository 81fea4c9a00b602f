/*
 * Forks a saved version of one specification workflow's draft into a new, empty destination
 * workflow. The fork is a single Git commit and is idempotent per operation id. ForkVersion first
 * returns any matching receipt. It then checks that the source tip, saved hash and package still
 * agree and that the destination has no retained refs or files. It builds a tree from the source
 * tip plus the checkpoint files and an origin record, and publishes the draft ref and receipt ref
 * together. ReadVersionForkOrigin later re-proves that the destination descends from the recorded
 * source revision.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using LibGit2Sharp;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Catalog;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Mutations;
using TorlaVo.Core.Design.Queries;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Specification.Mutations;
using TorlaVo.Core.Specification.Queries;
using Serilog;
using TorlaVo.Specification;

namespace TorlaVo.Git.Specification;

public sealed partial class SpecificationGitRepository
{
	/// <summary>
	/// These three fields are static, so they are shared by every instance and workflow in the
	/// process; snapshot keys compare ordinally.
	/// </summary>
	private static readonly object s_snapshotLock=new();
	private static readonly Dictionary<string,TorlaVo.Specification.SpecificationSnapshot> s_snapshots=new(StringComparer.Ordinal);
	private static readonly Queue<string> s_snapshotOrder=new();
	public SpecificationCheckpoint ForkVersion(TorlaVo.Specification.SpecificationVersionFork request,Guid operationId)
	{
		// Validation happens before the repository is opened, so malformed requests never touch
		// Git.
		request.Validate();
		ValidateOperation(operationId);
		if(request.TargetWorkflow!=_workflowId)
			throw new ArgumentException("Open the destination workflow before creating its branch.");
		using var repository=OpenRepository();
		// A receipt already stored under this operation id and request hash means the fork ran
		// before, and its checkpoint is returned unchanged.
		var result=ReadVersionForkReceipt(repository,request,operationId);
		if(result is not null)
			return result;
		string source="refs/heads/spec-drafts/"+request.SourceWorkflow;
		// The tip seen by the caller must still be current, otherwise the saved version may no
		// longer be reachable from the draft they chose.
		if(DirectTarget(repository,source)!=request.ExpectedSourceTip)
			throw new InvalidOperationException("The source draft changed. Refresh before continuing from its saved version.");
		// Any draft, operation, baseline or revision ref, or any baseline tag under this workflow
		// name, counts as retained work; a fork only ever creates a workflow from nothing.
		if(DirectTarget(repository,DraftRef) is not null||repository.Refs.Any(item=>item.CanonicalName==DraftRef||item.CanonicalName=="refs/spec-operations/"+_workflowId||item.CanonicalName=="refs/spec-baselines/"+_workflowId||item.CanonicalName=="refs/spec-revisions/"+_workflowId)||ReferenceNames(repository,["refs/tags/spec-baselines/"+_workflowId+"/"]).Length!=0)
			throw new InvalidOperationException("That workflow already has retained work. Choose a new workflow name.");
		RequireUnselectedBranch();
		var sourceRepository=new SpecificationGitRepository(_projectDirectory,request.SourceWorkflow,_isBare,_actorName,_actorEmail);
		var sourceSnapshot=sourceRepository.Read(request.SourceCommit);
		var sourceTip=sourceRepository.Read(request.ExpectedSourceTip);
		// The hash recorded by the caller must match the commit, and the package id at that commit
		// must equal the one at the tip, so the version belongs to the same specification.
		if(sourceSnapshot.RevisionHash!=request.SourceHash||sourceSnapshot.Root.PackageId!=sourceTip.Root.PackageId)
			throw new InvalidDataException("The saved version does not match the selected specification.");
		// Reading the baseline through the source workflow fails early if the named baseline
		// cannot be read, before anything is written.
		if(request.Baseline is { } fullBaseline)
			sourceRepository.ReadBaseline(fullBaseline);
		sourceSnapshot.RequireUnqualifiedDraft();
		var files=CheckpointFiles(sourceSnapshot);
		var expectedSourceTip=RequireCommit(repository,request.ExpectedSourceTip);
		var sourceCommit=RequireCommit(repository,request.SourceCommit);
		// The new tree starts from the source tip, so the destination's prefix or origin file
		// already existing there would be silently overwritten.
		if(expectedSourceTip.Tree[_prefix.TrimEnd('/')] is not null||expectedSourceTip.Tree[VersionForkPath] is not null)
			throw new InvalidOperationException("The destination already has saved files. Choose a new workflow name.");
		var tree=TreeDefinition.From(expectedSourceTip.Tree);
		// Only a repository with a working tree consults ignore rules; bare repositories skip the
		// check.
		if(!_isBare&&repository.Ignore.IsPathIgnored(".torlavo/design-workflows/.gitattributes"))
			throw new InvalidOperationException("Required specification Git attributes are ignored by Git: .torlavo/design-workflows/.gitattributes. Update the project's ignore policy explicitly.");
		SpecificationGitAttributes.AddToTree(repository,tree,expectedSourceTip.Tree);
		foreach(var (path,content)in files)
			IncludeBlob(repository,tree,_prefix+path,content);
		IncludeBlob(repository,tree,VersionForkPath,CanonicalDesignJson.SerializeToUtf8Bytes(new TorlaVo.Specification.SpecificationVersionForkOrigin("torlavo.specification.version-fork.v1",operationId,request)));
		var signature=Signature(repository);
		// When the saved version is the tip itself the commit has one parent. Otherwise the source
		// commit is added as a second parent so it stays reachable from the new draft.
		var draft=repository.ObjectDatabase.CreateCommit(signature,signature,$"Continue {request.SourceWorkflow} at {request.SourceCommit} as {_workflowId}",repository.ObjectDatabase.CreateTree(tree),expectedSourceTip.Sha==sourceCommit.Sha?[expectedSourceTip]:[expectedSourceTip,sourceCommit],false);
		// The checkpoint reports the source revision and hash, because the destination content is
		// a copy of that saved version.
		result=new SpecificationCheckpoint(draft.Sha,expectedSourceTip.Sha,sourceSnapshot.Root.Revision,sourceSnapshot.RevisionHash,false);
		var receipt=CreateReceipt(repository,new(ForkHash(request),result,null),draft);
		string baselineRef=request.Baseline is null?"":$"verify refs/tags/{request.Baseline.TagName} {request.Baseline.TagObjectId}\n";
		// In git update-ref --stdin syntax, verify requires the source draft and any baseline tag
		// to still hold the checked objects. Create requires the draft and operation refs to be
		// absent.
		Publish($"verify {source} {request.ExpectedSourceTip}\n{baselineRef}create {DraftRef} {draft.Sha}\ncreate {OperationRef(operationId)} {receipt.Sha}\n");
		return result;
	}
	private string VersionForkPath=>".torlavo/specification-origins/"+_workflowId+".json";
	/// <summary>
	/// The hash covers the command, the destination workflow and the whole request, so reusing an
	/// operation id with different arguments will not match its receipt.
	/// </summary>
	private ArtifactHash ForkHash(TorlaVo.Specification.SpecificationVersionFork request)=>CanonicalDesignJson.ComputeHash(new{command="version-fork",workflowId=_workflowId,request});
	public SpecificationCheckpoint ReadVersionForkReceipt(TorlaVo.Specification.SpecificationVersionFork request,Guid operationId)
	{
		request.Validate();
		ValidateOperation(operationId);
		using var repository=OpenRepository();
		return ReadVersionForkReceipt(repository,request,operationId);
	}
	private SpecificationCheckpoint ReadVersionForkReceipt(Repository repository,TorlaVo.Specification.SpecificationVersionFork request,Guid operationId)
	{
		// A null receipt means no prior fork under this operation id; callers treat that as "not
		// done yet".
		var receipt=ReadReceipt(repository,OperationRef(operationId),ForkHash(request));
		if(receipt is null)
			return null;
		var result=receipt.Checkpoint??throw new InvalidDataException("The fork receipt has no checkpoint.");
		var snapshot=Read(RequireCommit(repository,result.CommitId));
		var origin=ReadVersionForkOrigin(result.CommitId);
		// Besides the hashes, the stored origin file must equal one rebuilt from the same schema,
		// operation id and request, tying the receipt to this exact fork.
		if(snapshot.RevisionHash!=request.SourceHash||result.RevisionHash!=snapshot.RevisionHash||result.Revision!=snapshot.Root.Revision||origin!=new TorlaVo.Specification.SpecificationVersionForkOrigin("torlavo.specification.version-fork.v1",operationId,request))
			throw new InvalidDataException("The fork receipt does not match its retained source.");
		return result;
	}
	public TorlaVo.Specification.SpecificationVersionForkOrigin ReadVersionForkOrigin(string commitId)
	{
		using var repository=OpenRepository();
		var entry=RequireCommit(repository,commitId).Tree[VersionForkPath];
		// A commit without an origin file is simply not a fork, so null is returned rather than an
		// error.
		if(entry?.Target is not Blob blob)
			return null;
		// The origin holds only the request and ids, so anything over 16,384 bytes is rejected
		// before reading.
		if(blob.Size>16_384)
			throw new InvalidDataException("The saved-version origin is too large.");
		using var reader=new StreamReader(blob.GetContentStream());
		var origin=CanonicalDesignJson.Deserialize<TorlaVo.Specification.SpecificationVersionForkOrigin>(reader.ReadToEnd());
		origin.Source.Validate();
		if(origin.Schema!="torlavo.specification.version-fork.v1"||origin.Source.TargetWorkflow!=_workflowId||origin.OperationId==Guid.Empty)
			throw new InvalidDataException("Unsupported saved-version origin.");
		var source=new SpecificationGitRepository(_projectDirectory,origin.Source.SourceWorkflow,_isBare,null,null).Read(origin.Source.SourceCommit);
		var destination=Read(RequireCommit(repository,commitId));
		// The destination may have advanced since the fork, so only a source revision greater than
		// the destination's is impossible.
		if(source.RevisionHash!=origin.Source.SourceHash||source.Root.PackageId!=destination.Root.PackageId||source.Root.Revision>destination.Root.Revision)
			throw new InvalidDataException("The saved-version origin does not match its retained specification.");
		// With equal revisions the destination root itself is compared. Otherwise the single
		// predecessor with the source revision is used; for example, source 3 and destination 5
		// select history entry 3. Single throws if none or several exist.
		if(!CanonicalDesignJson.Serialize(source.Root.Revision==destination.Root.Revision?destination.Root:destination.GetPredecessorHistory().Single(root=>root.Revision==source.Root.Revision)).Equals(CanonicalDesignJson.Serialize(source.Root),StringComparison.Ordinal))
			throw new InvalidDataException("The saved-version origin is not part of this workflow's domain lineage.");
		return origin;
	}
	private sealed record CatalogRef(string Name,string Target);
	/// <summary>
	/// The request hash is what ReadVersionForkReceipt matches; forks store a checkpoint and no
	/// baseline.
	/// </summary>
	private sealed record OperationReceipt(ArtifactHash RequestHash,SpecificationCheckpoint Checkpoint,TorlaVo.Specification.SpecificationBaselineIdentity Baseline,string SchemaId="torlavo.specification.operation-receipt",string SchemaVersion="v1");
	/// <summary>Successive new research chapters rewrite these paths. Cache immutable blob identities only;
	/// never bytes, request payloads, provider identities, scratch state, or graph-sized mutable data.</summary>
	private readonly record struct ResearchBoundary(long Sequence,int ResponsesUsed,bool IsComplete,string RequestHash,string ChapterHash)
	{
		public long Sequence{get;init;}=Sequence;
		public int ResponsesUsed{get;init;}=ResponsesUsed;
		public bool IsComplete{get;init;}=IsComplete;
		public string RequestHash{get;init;}=RequestHash;
		public string ChapterHash{get;init;}=ChapterHash;
		/// <summary>
		/// The chapter hash uses default JsonSerializer output, not the canonical serializer, so it
		/// is only comparable with hashes built the same way.
		/// </summary>
		public static ResearchBoundary From(TorlaVo.Specification.SpecificationResearchCheckpoint checkpoint)=>new(checkpoint.Sequence,checkpoint.ResponsesUsed,checkpoint.IsComplete,checkpoint.Request.ContentHash,ArtifactHash.Compute(JsonSerializer.SerializeToUtf8Bytes(checkpoint.Record.Chapter)).ToString());
	}
	private sealed class ResearchReadContext
	{
		/// <summary>
		/// The cache is keyed by blob SHA, which is immutable, so a hit never needs revalidation.
		/// </summary>
		private const int MaximumBoundaries=4_096;
		private readonly Dictionary<string,ResearchBoundary> _boundaries=new();
		private readonly Queue<string> _order=new();
		public Dictionary<TorlaVo.Specification.SpecificationRunPlanIdentity,TorlaVo.Specification.SpecificationRunPlanView> Plans{get;}=new();
		public ResearchBoundary ReadBoundary(Commit commit,string path,TorlaVo.Specification.SpecificationResearchCheckpoint selected=null)
		{
			// Blobs over 16 MiB are refused before any bytes are read.
			if(commit.Tree[path]?.Target is not Blob blob||blob.Size>16_777_216L)
				throw new InvalidDataException("The research checkpoint is missing or too large.");
			if(_boundaries.TryGetValue(blob.Id.Sha,out var cached))
				return cached;
			// A caller passing selected must pass the checkpoint stored in this blob, since its
			// boundary is cached under the blob's SHA.
			var boundary=ResearchBoundary.From(selected??TorlaVo.Specification.SpecificationResearchCheckpoint.Read(BlobBytes(blob)));
			// Eviction is first-in-first-out: hits do not refresh entries, so the 4,097th distinct
			// blob evicts the first one added.
			if(_boundaries.Count==MaximumBoundaries)
				_boundaries.Remove(_order.Dequeue());
			_boundaries.Add(blob.Id.Sha,boundary);
			_order.Enqueue(blob.Id.Sha);
			return boundary;
		}
	}
	[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
	private sealed partial record ResearchMetadata(string Schema,TorlaVo.Specification.SpecificationResearchRequest Request,long Sequence,string State,JsonElement Record,IReadOnlyList<TorlaVo.Specification.SpecificationCircuitLookup> PendingReads,int ResponsesUsed,bool FocusedFunctionUpdate=false);
}
