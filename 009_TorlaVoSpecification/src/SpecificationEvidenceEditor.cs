/*
 * Gathers one evidence capture from a specification snapshot: the exact bytes of a source file, a
 * title, a locator, a statement, an outcome and the linked specification objects. BOM comparison,
 * BOM/CAD comparison and supporting-input editors run alongside it. Every local edit and every
 * property change from those editors goes through Updated, which drops the cached prepared input
 * and re-raises each derived flag. A comparison can be compared or used only while the capture and
 * the other editors are unchanged. Using one fills the capture fields and link choices from its
 * prepared evidence.
 */
using System.Text;
using TorlaVo.Core.Design;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Verification;

namespace TorlaVo.Specification;

public sealed class SpecificationEvidenceEditor : SpecificationViewForm
{
    public IReadOnlyList<string> Outcomes { get; } =
        SpecificationEvidence.Outcomes;
    private byte[]? _source;
    /// <summary>
    /// Cached result of PrepareCapture, cleared by Updated on any edit so a stale review time or
    /// stale content is never reused.
    /// </summary>
    private SpecificationEvidenceInput? _prepared;
    private readonly string[] _originalLinks;
    private string _title = "";
    private string _locator = "";
    private string _statement = "";
    /// <summary>
    /// The starting outcome; HasCaptureChanges treats any other value as an edit.
    /// </summary>
    private string _outcome = "Inconclusive";
    private string _fileName = "";
    public SpecificationEvidenceEditor(SpecificationSnapshot snapshot)
    {
        Snapshot = snapshot;
        IReadOnlyList<SpecificationNode> choices =
            new SpecificationNavigation(snapshot).Nodes.Where(node => node.Kind
                is "module" or "requirement" or "question").ToArray();
        // The baseline link set is the one module with no parent; First throws if the snapshot has
        // no such module.
        _originalLinks = [
            snapshot.Root.LogicalDesignGraph.Modules.First(
                module => module.ParentModuleId is null).Id.ToString()
        ];
        Links = new(_originalLinks, choices);
        Links.PropertyChanged += (_, _) => Updated();
        Records = SpecificationEvidence.Read(snapshot);
        Bom = new(snapshot);
        Bom.PropertyChanged += (_, _) => Updated();
        BomCad = new(snapshot);
        BomCad.PropertyChanged += (_, _) => Updated();
        SupportingInputs = new(snapshot);
        SupportingInputs.PropertyChanged += (_, _) => Updated();
    }
    public SpecificationSnapshot Snapshot { get; }
    public SpecificationBomComparisonForm Bom { get; }
    public SpecificationBomCadForm BomCad { get; }
    public SpecificationSupportingInputEditor SupportingInputs { get; }
    public SpecificationObjectLinksEditor Links { get; }
    public IReadOnlyList<SpecificationEvidenceView> Records { get; }
    public string Title
    {
        get => _title;
        set
        {
            Set(ref _title, value);
            Updated();
        }
    }
    public string Locator
    {
        get => _locator;
        set
        {
            Set(ref _locator, value);
            Updated();
        }
    }
    public string Statement
    {
        get => _statement;
        set
        {
            Set(ref _statement, value);
            Updated();
        }
    }
    /// <summary>
    /// A null assignment is ignored, so the outcome always keeps a value.
    /// </summary>
    public string? Outcome
    {
        get => _outcome;
        set
        {
            if (value is null) return;
            Set(ref _outcome, value);
            Updated();
        }
    }
    /// <summary>
    /// The links count as changed when their built list differs from the baseline in content or
    /// order.
    /// </summary>
    public bool HasCaptureChanges => _source is not null ||
        Title.Length > 0 || Locator.Length > 0 || Statement.Length > 0 ||
        Outcome != "Inconclusive" || !Links.Build().SequenceEqual(_originalLinks);
    public bool HasChanges => HasCaptureChanges || Bom.HasChanges ||
        BomCad.HasChanges || SupportingInputs.HasChanges;
    /// <summary>
    /// The BOM editor is left out of its own gate, so pending BOM input still permits a comparison,
    /// while edits anywhere else block it.
    /// </summary>
    public bool CanCompareBom => !HasCaptureChanges &&
        !SupportingInputs.HasChanges && !BomCad.HasChanges && Bom.CanCompare;
    public bool CanUseBom => !HasCaptureChanges &&
        !SupportingInputs.HasChanges && !BomCad.HasChanges && Bom.CanUse;
    public bool CanCompareBomCad => !HasCaptureChanges &&
        !SupportingInputs.HasChanges && !Bom.HasChanges && BomCad.CanCompare;
    public bool CanUseBomCad => !HasCaptureChanges &&
        !SupportingInputs.HasChanges && !Bom.HasChanges && BomCad.CanUse;
    public void UseBomCadComparison()
    {
        if (!CanUseBomCad) throw new InvalidOperationException(
            "Finish other source changes and review the BOM/CAD comparison first.");
        var input = BomCad.PrepareEvidence();
        // SetSource throws on an empty or oversized source before any field below is overwritten.
        SetSource(input.FileName, input.Content);
        Title = input.Title;
        Locator = input.Locator;
        Statement = input.Statement;
        Outcome = input.Outcome;
        // Every choice is reset, not just added to: a choice stays included only if its object
        // id's string form appears in RelatedObjectIds under an ordinal match.
        foreach (var choice in Links.Choices)
            choice.Include = input.RelatedObjectIds.Contains(
                choice.Node.Selection.ObjectId.ToString(), StringComparer.Ordinal);
    }
    public void UseBomComparison()
    {
        if (!CanUseBom) throw new InvalidOperationException(
            "Finish the existing evidence capture and review the BOM comparison first.");
        var input = Bom.PrepareEvidence();
        SetSource(input.FileName, input.Content);
        Title = input.Title;
        Locator = input.Locator;
        Statement = input.Statement;
        Outcome = input.Outcome;
        foreach (var choice in Links.Choices)
            choice.Include = input.RelatedObjectIds.Contains(
                choice.Node.Selection.ObjectId.ToString(), StringComparer.Ordinal);
    }
    /// <summary>
    /// At least one link must be built. Title, locator and statement must each hold a
    /// non-whitespace character.
    /// </summary>
    public bool CanCapture => _source is not null &&
        !string.IsNullOrWhiteSpace(Title) && !string.IsNullOrWhiteSpace(Locator) &&
        !string.IsNullOrWhiteSpace(Statement) && Links.Build().Count > 0;
    public string SourceLabel => _source is null
        ? "Choose the exact source file to retain. PDFs up to 16 MiB; other sources up to 8 MiB."
        : $"{_fileName} · {_source.Length:N0} bytes · exact copy retained on capture";
    /// <summary>
    /// Only these text extensions get a preview, made by decoding at most the first 8000 bytes as
    /// UTF-8. The extension check ignores case.
    /// </summary>
    public string SourcePreview =>
        _source is not null && Path.GetExtension(_fileName).ToLowerInvariant()
        is ".txt" or ".md" or ".csv" or ".json"
            ? Encoding.UTF8.GetString(_source.AsSpan(
                0, Math.Min(_source.Length, 8000)))
            : "PDF and image sources retain their original bytes. Review the " +
              "source in its viewer before recording your interpretation.";
    public void SetSource(string fileName, byte[] content)
    {
        if (content.Length < 1 ||
            content.Length > SpecificationEvidence.SourceByteLimit(fileName)) throw new ArgumentException(
            "Choose a nonempty source. PDFs up to 16 MiB; other sources up to 8 MiB.");
        _fileName = fileName;
        // Holding a private copy means later changes to the caller's array cannot alter what gets
        // retained.
        _source = content.ToArray();
        Updated();
        Changed(nameof(SourceLabel));
        Changed(nameof(SourcePreview));
    }
    /// <summary>
    /// Content is copied again, so the returned input and this editor never share one array.
    /// </summary>
    public SpecificationEvidenceInput Build(CanonicalInstant reviewedAt) =>
        new(Title, Locator, Statement, Outcome, Links.Build(), _fileName,
            _source?.ToArray() ?? throw new InvalidOperationException(
                "Choose a source file before recording evidence."), reviewedAt);
    /// <summary>
    /// The first call fixes the review time. Repeated calls return the same timestamp until an edit
    /// clears the cache, and each caller receives its own copy of the content.
    /// </summary>
    public SpecificationEvidenceInput PrepareCapture() =>
        (_prepared ??= Build(new CanonicalInstant(DateTimeOffset.UtcNow))) with
        { Content = _prepared.Content.ToArray() };
    public static Task<byte[]> ReadSourceAsync(Stream stream,
        CancellationToken cancellationToken = default) =>
        ReadSourceAsync(stream, "", cancellationToken);
    public static async Task<byte[]> ReadSourceAsync(Stream stream,
        string fileName, CancellationToken cancellationToken = default)
    {
        using var buffer = new MemoryStream();
        var bytes = new byte[8192];
        while (true)
        {
            var count = await stream.ReadAsync(bytes, cancellationToken);
            if (count == 0) break;
            // The limit is compared against the buffer length minus the new count. For example,
            // with a limit of 8388608, a buffer of 8388000 and a count of 700, 8388000 > 8387908
            // triggers the throw.
            if (buffer.Length > SpecificationEvidence.SourceByteLimit(fileName) - count)
                throw new InvalidDataException(
                    "The source exceeds its capture limit. PDFs up to 16 MiB; other sources up to 8 MiB.");
            await buffer.WriteAsync(bytes.AsMemory(0, count), cancellationToken);
        }
        // A stream that yields no bytes is rejected here rather than returned as an empty array.
        return buffer.Length == 0
            ? throw new InvalidDataException("The source file is empty.")
            : buffer.ToArray();
    }
    /// <summary>
    /// Every public flag depends on the capture and sub-editor state, so each one is re-announced
    /// after any change.
    /// </summary>
    private void Updated()
    {
        _prepared = null;
        Changed(nameof(HasChanges));
        Changed(nameof(CanCapture));
        Changed(nameof(HasCaptureChanges));
        Changed(nameof(CanCompareBom));
        Changed(nameof(CanUseBom));
        Changed(nameof(CanCompareBomCad));
        Changed(nameof(CanUseBomCad));
    }
}
