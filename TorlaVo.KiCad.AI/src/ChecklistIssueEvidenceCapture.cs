/*
 * Takes a snapshot of one checklist issue: the AI review request, the check result, the chosen
 * evidence, optional design context and the issue documents. The constructor builds each part with
 * record `with` expressions through the static Copy helpers. Every list it replaces becomes a
 * fresh read-only array, and every JSON value is cloned. Whether the run or its documents are
 * still current is not stored; it is asked later through the delegates passed at construction.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using TorlaVo.KiCad.Core.Checklists;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad.AI;

/// <summary>
/// Immutable, owner-bound issue evidence. The closure values report whether
/// the owning run and its documents are still current.
/// </summary>
public sealed class ChecklistIssueEvidenceCapture
{
    /// <summary>
    /// Both delegates run again on every call to IsCurrentAsync or AreDocumentsCurrentAsync, and
    /// their answers are never cached.
    /// </summary>
    private readonly Func<CancellationToken, Task<bool>> _isCurrent;
    private readonly Func<CancellationToken, Task<bool>> _areDocumentsCurrent;

    internal ChecklistIssueEvidenceCapture(
        ChecklistRunner owner,
        Guid taskId,
        long accessRevision,
        Guid runId,
        ChecklistAiRequest review,
        CheckResult result,
        CheckEvidence evidence,
        int issueIndex,
        ChecklistIssueDesignContext? designContext,
        ChecklistIssueDocuments documents,
        Func<CancellationToken, Task<bool>> isCurrent,
        Func<CancellationToken, Task<bool>> areDocumentsCurrent)
    {
        Owner = owner;
        TaskId = taskId;
        AccessRevision = accessRevision;
        RunId = runId;
        // Each collection on the review is replaced by a copy, while scalar members carry over
        // from the `with` copy. A null UnresolvedInputs stays null instead of becoming an empty
        // list.
        Review = review with
        {
            Check = CopyCheck(review.Check),
            Context = review.Context.Clone(),
            Inputs = CopyInputs(review.Inputs),
            Sources = ReadOnly(review.Sources.Select(source => source with { })),
            KnownTargets = ReadOnly(review.KnownTargets.Select(target => target with { })),
            Fingerprint = review.Fingerprint with { },
            UnresolvedInputs = review.UnresolvedInputs is null
                ? null
                : ReadOnly(review.UnresolvedInputs)
        };
        Result = CopyResult(result);
        // A non-negative index selects from the already copied Result, so Evidence is the same
        // object as Result.Evidence[issueIndex]. For example, index 2 picks the third entry, and
        // an index past the end throws. A negative index ignores that list and copies the evidence
        // argument instead.
        Evidence = issueIndex >= 0
            ? Result.Evidence[issueIndex]
            : CopyEvidence(evidence);
        IssueIndex = issueIndex;
        // A null design context stays null. Otherwise its JSON context is cloned and its component
        // and missing-information lists are rebuilt.
        DesignContext = designContext is null
            ? null
            : designContext with
            {
                Context = designContext.Context.Clone(),
                Components = ReadOnly(designContext.Components.Select(
                    component => component with { })),
                MissingInformation = ReadOnly(designContext.MissingInformation)
            };
        Documents = CopyDocuments(documents);
        _isCurrent = isCurrent;
        _areDocumentsCurrent = areDocumentsCurrent;
    }

    public Guid TaskId { get; }
    public long AccessRevision { get; }
    public Guid RunId { get; }
    public ChecklistAiRequest Review { get; }
    public CheckResult Result { get; }
    public CheckEvidence Evidence { get; }
    public int IssueIndex { get; }
    public ChecklistIssueDesignContext? DesignContext { get; }
    public ChecklistIssueDocuments Documents { get; }
    internal ChecklistRunner Owner { get; }

    internal Task<bool> IsCurrentAsync(CancellationToken token) =>
        _isCurrent(token);

    internal Task<bool> AreDocumentsCurrentAsync(CancellationToken token) =>
        _areDocumentsCurrent(token);

    /// <summary>
    /// Copies the definition's Source only when it is present, and copies each check through
    /// CopyCheck.
    /// </summary>
    internal static ChecklistDefinition CopyDefinition(
        ChecklistDefinition definition) =>
        definition with
        {
            Source = definition.Source is null
                ? null
                : definition.Source with { },
            Checks = ReadOnly(definition.Checks.Select(CopyCheck))
        };

    internal static CheckResult CopyResult(CheckResult result) =>
        result with
        {
            Evidence = ReadOnly(result.Evidence.Select(CopyEvidence)),
            Targets = ReadOnly(result.Targets.Select(target => target with { })),
            MissingInputs = ReadOnly(result.MissingInputs),
            Assumptions = ReadOnly(result.Assumptions),
            Fingerprint = result.Fingerprint with { }
        };

    internal static CheckEvidence CopyEvidence(CheckEvidence evidence) =>
        evidence with
        {
            ItemDescriptions = ReadOnly(evidence.ItemDescriptions),
            Targets = ReadOnly(evidence.Targets.Select(target => target with { }))
        };

    /// <summary>
    /// Copies every document and each of its pages, and rebuilds the missing-information and
    /// lookup-note lists.
    /// </summary>
    internal static ChecklistIssueDocuments CopyDocuments(
        ChecklistIssueDocuments documents) =>
        new(ReadOnly(documents.Documents.Select(document => document with
        {
            Pages = ReadOnly(document.Pages.Select(page => page with { }))
        })), ReadOnly(documents.MissingInformation))
        {
            LookupNotes = ReadOnly(documents.LookupNotes)
        };

    /// <summary>
    /// Execution is copied as well so that its Parameters dictionary can be replaced. Null
    /// parameters stay null.
    /// </summary>
    private static CheckDefinition CopyCheck(CheckDefinition check) => check with
    {
        RequiredInputs = ReadOnly(check.RequiredInputs),
        Execution = check.Execution with
        {
            Parameters = check.Execution.Parameters is null
                ? null
                : CopyInputs(check.Execution.Parameters)
        }
    };

    /// <summary>
    /// Cloning each JsonElement detaches it from the JsonDocument it came from. The copy keeps
    /// working after that source document is disposed.
    /// </summary>
    private static IReadOnlyDictionary<string, JsonElement> CopyInputs(
        IReadOnlyDictionary<string, JsonElement> inputs) =>
        new ReadOnlyDictionary<string, JsonElement>(inputs.ToDictionary(
            entry => entry.Key,
            entry => entry.Value.Clone(),
            StringComparer.Ordinal));

    /// <summary>
    /// ToArray enumerates at once, so the lazy Select projections passed in run during construction
    /// rather than when the list is later read.
    /// </summary>
    private static IReadOnlyList<T> ReadOnly<T>(IEnumerable<T> values) =>
        Array.AsReadOnly(values.ToArray());
}
