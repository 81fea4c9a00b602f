/*
 * Reads a frozen specification run plan from a git repository, checks a prepared design setup
 * against it, and freezes the result as an immutable launch snapshot. Every public Capture entry
 * point reads the run plan and then funnels through CaptureCore, which does all validation and
 * calls the private constructor. The constructor derives the display lists of parts, nets and
 * no-connects, and stores the configuration as JSON. Hosted and resume captures then set the
 * serialized hosted request and resume facts on the finished instance. CaptureHostedRequest
 * dispatches to CaptureHosted or CaptureResume, and may replace that request with a v2 envelope.
 */
using System.Text.Json;
using LibGit2Sharp;
using TorlaVo.AI.Ir.Synthesis;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.Git.Specification;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>Supported preparation of one immutable run plan.</summary>
public sealed class SpecificationLaunchPreparation
{
    /// <summary>
    /// Kept as serialized JSON so that Configuration() returns a freshly deserialized object on
    /// each call, and callers cannot change the captured setup.
    /// </summary>
    private readonly string _configuration;
    /// <summary>
    /// Copied with ToArray, so later writes to the caller's array do not reach the captured
    /// evidence.
    /// </summary>
    private readonly byte[]? _preparationEvidence;
    /// <summary>
    /// Empty for local captures; only the hosted, resume and hosted-request paths assign it, after
    /// the constructor returns.
    /// </summary>
    private byte[] _hostedRequest = [];

    private SpecificationLaunchPreparation(
        string project, string workflow, SpecificationRunPlanView plan,
        DesignSpec configuration, byte[]? preparationEvidence,
        SpecificationElectricalGeneration? electrical = null, string? projectCommit = null, Guid? activation = null)
    {
        ProjectDirectory = Path.GetFullPath(project);
        WorkflowId = workflow;
        Plan = plan;
        // The explicit commit passed by hosted and resume captures is handed through; local
        // captures pass null.
        ProjectCommit = SpecificationExecutionWorkspace.ProjectCommit(project, plan, projectCommit);
        // Local captures pass no activation, so each of them gets a new identity.
        ActivationId = activation ?? Guid.NewGuid();
        _configuration = JsonSerializer.Serialize(configuration);
        _preparationEvidence = preparationEvidence?.ToArray();
        // This extraction always supplies Nets, but it supplies Parts only when no accepted
        // electrical generation is given; otherwise Parts are re-extracted from the electrical
        // configuration.
        var extraction = SpecPartExtractor.Extract(configuration);
        Electrical = electrical;
        Parts = Array.AsReadOnly((electrical is null ? extraction : SpecPartExtractor.Extract(electrical.Configuration())).Parts.ToArray());
        // Nets sharing a name under ordinal comparison are merged into one line; e.g. two "VCC"
        // nets with pins U1.1 and C1.1 render as "VCC · U1.1 ↔ C1.1".
        Nets = Array.AsReadOnly(extraction.Nets
            .GroupBy(net => net.Name, StringComparer.Ordinal)
            .Select(group => group.Key + " · " + string.Join(" ↔ ", group.SelectMany(net => net.Pins).Distinct()
                .Select(pin => pin.RefDes + "." + pin.Pin)))
            .ToArray());
        // No-connects come from the baseline snapshot rather than the configuration, formatted as
        // "reference.number · reason".
        NoConnects = Array.AsReadOnly(SpecificationElectricalPartView.Read(plan.Baseline.Snapshot)
            .SelectMany(part => part.Pins.Where(pin => pin.IsNoConnect)
                .Select(pin => part.Reference + "." + pin.Number + " · " + pin.NoConnectReason))
            .ToArray());
        BoardFamily = configuration.BoardFamily;
        PowerSource = configuration.PowerSource;
        AssemblyStyle = configuration.AssemblyStyle;
    }

    /// <summary>One accepted intent owns this immutable reviewed preparation across retained attempts.</summary>
    public Guid ActivationId { get; }
    /// <summary>Full project commit identity of the run.</summary>
    public string ProjectCommit { get; }
    public string ProjectDirectory { get; }
    public string WorkflowId { get; }
    public SpecificationRunPlanView Plan { get; }
    public string BoardFamily { get; }
    public string PowerSource { get; }
    public string AssemblyStyle { get; }
    public IReadOnlyList<SynthesisPart> Parts { get; }
    public IReadOnlyList<string> Nets { get; }
    public IReadOnlyList<string> NoConnects { get; }
    /// <summary>
    /// Slicing the commit to eight characters needs ProjectCommit to be at least that long; the
    /// resume summary is appended only for resumed preparations.
    /// </summary>
    public string Summary => Parts.Count + " selected parts · " + Nets.Count + " declared nets · project commit "
        + ProjectCommit[..8] + (Resume == null ? "" : " · " + Resume.Summary);
    internal DesignSpec Configuration()
        => JsonSerializer.Deserialize<DesignSpec>(_configuration)!;
    /// <summary>
    /// Absent evidence is exposed as empty memory rather than null.
    /// </summary>
    internal ReadOnlyMemory<byte> PreparationEvidence => _preparationEvidence is null ? ReadOnlyMemory<byte>.Empty : _preparationEvidence;
    internal ReadOnlyMemory<byte> HostedRequest => _hostedRequest;
    internal SpecificationElectricalGeneration? Electrical { get; }

    /// <summary>True when the captured setup comes from the source's accepted electrical intent.</summary>
    public bool UsesAcceptedElectricalIntent => Electrical is not null;

    /// <summary>Capture the accepted electrical setup of the frozen specification.</summary>
    public static SpecificationLaunchPreparation CaptureFromSpecification(string project, string workflow, SpecificationRunPlanIdentity plan)
    {
        // Reads from a working repository and insists on accepted electrical intent. The prepared
        // spec is that intent's own configuration, so the hash comparison in CaptureCore matches.
        var repository = new SpecificationGitRepository(project, workflow);
        var source = repository.ReadRunPlan(plan);
        var electrical = SpecificationElectricalGeneration.Create(source.Baseline.Snapshot)
            ?? throw new InvalidOperationException("Accept the circuit's electrical intent and freeze that successor before capturing its generation setup.");
        return Capture(project, workflow, plan, new DesignWorkflow { ProjectPath = project, Spec = electrical.Configuration() });
    }

    /// <summary>Capture the frozen source, complete design setup, and retained AI evidence after an explicit provider request.</summary>
    public static SpecificationLaunchPreparation Capture(string project, string workflow, SpecificationRunPlanIdentity plan, DesignWorkflow prepared, byte[]? preparationEvidence = null)
    {
        var repo = new SpecificationGitRepository(project, workflow);
        var source = repo.ReadRunPlan(plan);
        return CaptureCore(project, workflow, source, prepared, preparationEvidence);
    }

    /// <summary>Capture a hosted run from the bare repository and revalidate the exact immutable source.</summary>
    public static SpecificationLaunchPreparation CaptureHosted(string repository, string workflow,
        SpecificationRunPlanIdentity plan, string projectCommit, Guid activation)
    {
        // The activation must be supplied by the hosted caller; Guid.Empty is rejected instead of
        // generating one.
        if (activation == Guid.Empty) throw new ArgumentException("A hosted activation identity is required.");
        ArgumentException.ThrowIfNullOrWhiteSpace(projectCommit);
        var source = SpecificationGitRepository.OpenBare(repository, workflow).ReadRunPlan(plan);
        var electrical = SpecificationElectricalGeneration.Create(source.Baseline.Snapshot)
            ?? throw new InvalidOperationException("Accept the circuit and its retained libraries in the frozen specification before hosted execution.");
        // The repository path is used as both project and ProjectPath, so the project check in
        // CaptureCore passes.
        var preparation = CaptureCore(repository, workflow, source,
            new DesignWorkflow { ProjectPath = repository, Spec = electrical.Configuration() },
            preparationEvidence: null, projectCommit: projectCommit, activation: activation);
        // The v1 request uses the commit after the constructor has resolved it, with no resume
        // source and no layout profile.
        preparation._hostedRequest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Schema = "torlavo.specification.hosted-request.v1",
            Request = new SpecificationHostedRunRequest(activation, plan, preparation.ProjectCommit, null, null)
        });
        return preparation;
    }

    private static SpecificationLaunchPreparation CaptureCore(string project, string workflow,
        SpecificationRunPlanView source, DesignWorkflow prepared, byte[]? preparationEvidence,
        string? projectCommit = null, Guid? activation = null)
    {
        // A workflow already bound to a frozen run input hash cannot seed another run.
        if (prepared.SpecificationRunInputHash is not null)
            throw new InvalidOperationException("Prepare the design setup in an editable AI workflow before starting another frozen run.");
        // Paths are compared after trailing separators are trimmed, and case-insensitively on
        // Windows; e.g. "C:\Proj\" and "c:\proj" match there.
        if (!string.IsNullOrWhiteSpace(prepared.ProjectPath))
        {
            var view = Path.GetFullPath(prepared.ProjectPath)
                .TrimEnd(Path.DirectorySeparatorChar);
            var expected = Path.GetFullPath(project).TrimEnd(Path.DirectorySeparatorChar);
            if (!string.Equals(view, expected, OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                throw new InvalidOperationException("The prepared design belongs to another project. Open this project in AI chat first.");
        }
        var preparation = SpecificationPreparation.Inspect(source.Baseline.Snapshot);
        // Any plan that goes past the schematic stage needs component positions bound for board
        // placement.
        if (source.Plan.RequestedThrough != "schematic")
            SpecificationComponentPositionBinding.RequireForStage(source.Baseline.Snapshot, WorkflowStage.BoardPlacement);
        if (preparation.HasBlockingGaps)
            throw new InvalidOperationException("Review Design preparation before launching: " + preparation.BlockingSummary + ". Freeze and select the corrected source.");
        // The JSON round-trip detaches the configuration from prepared.Spec, so the Archetype
        // assignment below leaves the caller's object unchanged.
        var configuration = JsonSerializer.Deserialize<DesignSpec>(JsonSerializer.Serialize(prepared.Spec))!;
        // When the source has accepted electrical intent, the prepared configuration must hash the
        // same as that intent's configuration.
        var acceptedElectrical = SpecificationElectricalGeneration.Create(source.Baseline.Snapshot);
        if (acceptedElectrical is not null
            && SpecificationRunBinding.ConfigurationHash(configuration)
            != SpecificationRunBinding.ConfigurationHash(acceptedElectrical.Configuration()))
            throw new InvalidOperationException("This source has accepted electrical intent. Capture its frozen circuit setup; a separate preparation cannot replace its parts or connections.");
        // Validation only.
        var (complete, missing) = DesignSpecService.CheckCompleteness(new DesignWorkflow { Spec = configuration });
        if (!complete) throw new InvalidOperationException("Complete the prepared design setup: " + string.Join(", ", missing));
        var extraction = SpecPartExtractor.Extract(configuration);
        // The run needs at least one part and one net, and no blocks.
        if (extraction.Parts.Count == 0 || extraction.Nets.Count == 0 || extraction.Blocks.Count != 0)
            throw new InvalidOperationException("Prepare the selected parts and explicit connections before launching this custom-board run.");
        // Only the synthesized design family is launched here.
        configuration.Archetype = DesignArchetype.Synthesized;
        // The evidence is capped at 8 × 1024 × 1024 = 8,388,608 bytes; null evidence skips the
        // check.
        if (preparationEvidence is not null && preparationEvidence.Length > 8 * 1024 * 1024)
            throw new InvalidDataException("The retained circuit conversation is too large.");
        // Passing acceptedElectrical makes the constructor take Parts from the accepted intent
        // whenever it exists.
        return new(
            project,
            workflow,
            source,
            configuration,
            preparationEvidence,
            acceptedElectrical,
            projectCommit,
            activation);
    }

    /// <summary>Engine-reviewed continuation facts; null launches a new run.</summary>
    public SpecificationExecutionResumeReview? Resume { get; private set; }
    /// <summary>The committed execution a resumed preparation continues, if any.</summary>
    internal SpecificationExecutionIdentity? ResumeFrom { get; private set; }
    /// <summary>Accept only an engine-computed continuation and capture its fresh setup from the exact reviewed phase commit.</summary>
    public static SpecificationLaunchPreparation CaptureResume(string project, string workflow,
        SpecificationRunPlanIdentity plan, SpecificationExecutionIdentity previous, Guid attempt)
    {
        ArgumentNullException.ThrowIfNull(previous);
        // The previous workflow id must parse as a 32-digit "N" Guid; other forms are refused for
        // resuming.
        if (!Guid.TryParseExact(previous.WorkflowId, "N", out _))
            throw new ArgumentException("This older execution identity requires a new reviewed run.");
        // The new attempt must be non-empty and must differ from the execution it continues.
        if (attempt == Guid.Empty || previous.WorkflowId == attempt.ToString("N"))
            throw new ArgumentException("Review a new attempt identity when continuing retained work.");
        // The raw LibGit2Sharp repository is opened only to tell bare from working repositories,
        // and is disposed when the method ends.
        using var raw = new Repository(project);
        var repository = raw.Info.IsBare ? SpecificationGitRepository.OpenBare(project, workflow) : new SpecificationGitRepository(project, workflow);
        var source = repository.ReadRunPlan(plan);
        // Whether resuming is allowed comes from the stored execution's review; a refusal throws
        // with that review's summary.
        var review = repository.ReadExecution(plan, previous).Resume;
        if (!review.CanResume) throw new InvalidOperationException(review.Summary);
        var electrical = SpecificationElectricalGeneration.Create(source.Baseline.Snapshot)
            ?? throw new InvalidOperationException("This older run has no accepted circuit source. Prepare a reviewed run from its specification.");
        // The previous execution's commit becomes ProjectCommit, and the attempt becomes
        // ActivationId.
        var preparation = CaptureCore(project, workflow, source,
            new DesignWorkflow { ProjectPath = project, Spec = electrical.Configuration() },
            preparationEvidence: null, projectCommit: previous.CommitId, activation: attempt);
        // The constructor takes no resume data, so these are set afterwards; from here on Summary
        // includes the review summary.
        preparation.Resume = review;
        preparation.ResumeFrom = previous;
        // Unlike a fresh hosted request, this v1 request names the previous execution as its
        // resume source.
        preparation._hostedRequest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Schema = "torlavo.specification.hosted-request.v1",
            Request = new SpecificationHostedRunRequest(attempt, plan, previous.CommitId, previous, null)
        });
        return preparation;
    }

    /// <summary>Resolve a hosted run request into a new or resumed preparation; a layout profile is validated and retained.</summary>
    public static SpecificationLaunchPreparation CaptureHostedRequest(string project, string workflow, SpecificationHostedRunRequest request)
    {
        // The layout profile is validated before any repository is read.
        request.LayoutProfile?.Validate();
        // A resume must target the exact commit that the previous execution recorded.
        if (request.ResumeFrom is not null && request.ProjectCommit != request.ResumeFrom.CommitId)
            throw new ArgumentException("Resume from the exact reviewed execution commit.");
        var preparation = request.ResumeFrom is null
            ? CaptureHosted(project, workflow, request.Plan, request.ProjectCommit, request.ActivationId)
            : CaptureResume(project, workflow, request.Plan, request.ResumeFrom, request.ActivationId);
        // A layout profile makes the whole incoming request replace the v1 request under the v2
        // schema; without one, the v1 request stays.
        if (request.LayoutProfile is not null)
            preparation._hostedRequest = JsonSerializer.SerializeToUtf8Bytes(new
            {
                Schema = "torlavo.specification.hosted-request.v2",
                Request = request
            });
        return preparation;
    }
}
