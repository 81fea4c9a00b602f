namespace TorlaVo.AI.Knowledge;

// The shapes of the three embedded knowledge files KnowledgeCatalog loads (snake_case JSON):
// knowledge.manifest.json, knowledge.bundle.json and dqa-binding-map.json.

/// <summary>The manifest: which bundle version is approved and the SHA-256 of its exact bytes.</summary>
internal sealed class KnowledgeManifest
{
    public string KnowledgeVersion { get; set; } = string.Empty;
    public string BundleSha256 { get; set; } = string.Empty;
}

/// <summary>The approved knowledge library: its records and the checklists that cite them.</summary>
internal sealed class KnowledgeBundle
{
    public string KnowledgeVersion { get; set; } = string.Empty;
    public List<KnowledgeRecord> Records { get; set; } = [];
    public List<KnowledgeChecklist> Checklists { get; set; } = [];
}

/// <summary>One knowledge rule: its statement, severity, sources, where it applies and who may cite it.</summary>
internal sealed class KnowledgeRecord
{
    public string KnowledgeId { get; set; } = string.Empty;
    public string Statement { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public int RetrievalPriority { get; set; }
    public List<string> LifecycleStages { get; set; } = [];
    public List<KnowledgeSource> Sources { get; set; } = [];
    public KnowledgeApplicability Applicability { get; set; } = new();
    public KnowledgeDownstream Downstream { get; set; } = new();
    public KnowledgeApproval Approval { get; set; } = new();
}

internal sealed class KnowledgeSource
{
    public string SourceId { get; set; } = string.Empty;
    public string Locator { get; set; } = string.Empty;
}

internal sealed class KnowledgeApplicability
{
    public List<string> RequiredContext { get; set; } = [];
    public List<string> Conditions { get; set; } = [];
}

internal sealed class KnowledgeDownstream
{
    public List<string> SpecialistIds { get; set; } = [];
}

internal sealed class KnowledgeApproval
{
    public string Status { get; set; } = string.Empty;
}

internal sealed class KnowledgeChecklist
{
    public string ChecklistId { get; set; } = string.Empty;
    public List<KnowledgeChecklistItem> Items { get; set; } = [];
}

internal sealed class KnowledgeChecklistItem
{
    public string ItemId { get; set; } = string.Empty;
    public string Question { get; set; } = string.Empty;
    public string BlockingLevel { get; set; } = string.Empty;
    public List<string> KnowledgeIds { get; set; } = [];
}

/// <summary>Which knowledge records each enabled DQA rule rests on, tied to one bundle's hash.</summary>
internal sealed class DqaBindingMap
{
    public string BundleSha256 { get; set; } = string.Empty;
    public int ExpectedEnabledCount { get; set; }
    public List<DqaBinding> Bindings { get; set; } = [];
}

internal sealed class DqaBinding
{
    public string DqaRuleId { get; set; } = string.Empty;
    public List<string> KnowledgeIds { get; set; } = [];
}
