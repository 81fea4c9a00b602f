/*
 * Loads a recorded schematic qualification review from an execution artifact and then serves the
 * candidate drawings it lists. Read accepts the file only if it matches this exact execution and
 * saved plan. The review may sit at the workflow-level path or under one numbered layout round.
 * Read then parses the JSON, rejects duplicate properties, deserializes it and validates it
 * against the plan. The instance keeps the review directory so that Sheets can find each candidate
 * sheet's generation artifact. ReadDrawing accepts only a sheet view that Sheets produced, then
 * checks the drawing's bytes, its hash and its symbol identities before returning the parsed
 * drawing.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.IO;

namespace TorlaVo.Specification;

/// <summary>A recorded, execution-specific KiCad qualification review.</summary>
public sealed class SpecificationSchematicReview
{
    /// <summary>
    /// Under this schema every candidate sheet must carry a content hash; the legacy schema lets
    /// the hash be missing.
    /// </summary>
    public const string Schema = "torlavo.specification.schematic-qualification-review.v2";
    public const string LegacySchema = "torlavo.specification.schematic-qualification-review.v1";
    /// <summary>
    /// A 4 MiB cap, checked in Read before any parsing is attempted.
    /// </summary>
    private const int MaximumBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Only Read constructs instances, and it does so after every path and content check has
    /// passed.
    /// </summary>
    private SpecificationSchematicReview(
        SpecificationSchematicReviewDocument document,
        SpecificationExecutionView execution,
        string directory,
        int? layoutRound)
    {
        Document = document;
        Execution = execution;
        Directory = directory;
        LayoutRound = layoutRound;
    }

    public SpecificationSchematicReviewDocument Document { get; }

    public SpecificationExecutionView Execution { get; }

    public int? LayoutRound { get; }

    /// <summary>
    /// The review's own directory, ending in a slash; Sheets prefixes candidate sheet paths with
    /// it.
    /// </summary>
    private string Directory { get; }

    public static string LayoutRoundPath(string workflowId, int round)
    {
        // Keeps the same 1 to 12 range that LayoutRoundFromPath accepts, so both methods agree on
        // valid round paths.
        if (round is < 1 or > 12)
            throw new ArgumentOutOfRangeException(nameof(round));
        return $".torlavo/design-workflows/{workflowId}/schematic-layout-rounds/{round.ToString(CultureInfo.InvariantCulture)}/schematic-review/schematic-qualification.json";
    }

    internal static int? LayoutRoundFromPath(string path)
    {
        // A valid path has exactly seven segments: ".torlavo", "design-workflows", a workflow id,
        // "schematic-layout-rounds", the round, "schematic-review" and the file name.
        var segments = path.Split('/');
        if (segments.Length != 7 || segments[0] != ".torlavo" ||
            segments[1] != "design-workflows" || segments[2].Length == 0 ||
            segments[2] is "." or ".." ||
            segments[3] != "schematic-layout-rounds" ||
            segments[5] != "schematic-review" ||
            segments[6] != "schematic-qualification.json")
            return null;
        // NumberStyles.None rejects signs and whitespace, and the round-trip comparison rejects
        // leading zeros: "03" parses to 3, but "3" differs from "03", so the method returns null.
        if (!int.TryParse(
            segments[4],
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var round) || round is < 1 or > 12 ||
            segments[4] != round.ToString(CultureInfo.InvariantCulture))
            return null;
        return round;
    }

    public static SpecificationSchematicReview Read(
        SpecificationExecutionArtifactBytes file,
        SpecificationExecutionView execution,
        SpecificationRunPlanView plan)
    {
        file.Verify();
        // This is the default location, used when the file path is not a layout-round path.
        var workflowDirectory = ".torlavo/design-workflows/" + execution.Identity.WorkflowId + "/schematic-review/";
        // The workflow id segment is not compared here, but the path is rebuilt from the
        // execution's own id, so a round path belonging to another workflow fails the equality
        // check below.
        var layoutRound = LayoutRoundFromPath(file.Path);
        if (layoutRound is { } requestedLayoutRound)
        {
            var path = LayoutRoundPath(execution.Identity.WorkflowId, requestedLayoutRound);
            const string filename = "schematic-qualification.json";
            // Drops the trailing file name but keeps its slash, so round 3 yields
            // ".torlavo/design-workflows/{id}/schematic-layout-rounds/3/schematic-review/", and
            // the path check below then rebuilds the full file path from it.
            workflowDirectory = path[..^filename.Length];
        }
        // The artifact must also be listed in the execution as a schematic review with the same
        // path, blob and size, so the bytes cannot come from a different file.
        if (file.Content.Length > MaximumBytes || file.Execution != execution.Identity ||
            execution.Plan != plan.Identity ||
            file.Path != workflowDirectory + "schematic-qualification.json" ||
            !execution.Artifacts.Any(artifact => artifact.IsSchematicReview &&
                artifact.Path == file.Path && artifact.BlobId == file.BlobId &&
                artifact.Size == file.Content.Length))
            throw new InvalidDataException("Choose the qualification review from this exact execution and saved plan.");
        try
        {
            using var document = JsonDocument.Parse(file.Content, new JsonDocumentOptions { MaxDepth = 24 });
            // This runs before deserialization, so a repeated property name makes the whole review
            // fail instead of being resolved by the deserializer.
            RequireUniqueProperties(document.RootElement);
            var value = JsonSerializer.Deserialize<SpecificationSchematicReviewDocument>(document.RootElement, JsonOptions) ??
                throw new InvalidDataException("The recorded review is empty.");
            // Validate throws InvalidDataException itself, and the catch filter below lets that
            // exception pass through without rewrapping.
            Validate(value, plan);
            return new SpecificationSchematicReview(
                value,
                execution,
                workflowDirectory,
                layoutRound is { } round ? round : null);
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            throw new InvalidDataException("The recorded schematic review is malformed.", exception);
        }
    }

    /// <summary>
    /// Each recorded sheet is paired with the SchematicGeneration artifact at Directory + candidate
    /// directory + "/" + relative path, for example
    /// ".../schematic-review/candidate-1/main.kicad_sch". SingleOrDefault leaves the artifact null
    /// when it is missing and throws when it matches more than once.
    /// </summary>
    public IReadOnlyList<SpecificationCandidateSheetView> Sheets(SpecificationCandidateFiles candidate)
    {
        // Membership uses the candidate type's equality against the recorded drawings.
        if (!Document.Drawings.Contains(candidate))
            throw new InvalidOperationException("Select a recorded candidate.");
        return candidate.Files.Select(sheet => new SpecificationCandidateSheetView(
            sheet,
            Execution.Artifacts.SingleOrDefault(artifact => artifact.Stage == "SchematicGeneration" &&
                artifact.Path == Directory + candidate.Directory + "/" + sheet.RelativePath)))
            .ToArray();
    }

    /// <summary>Reads one drawing from the Git commit that this review records.</summary>
    public SpecificationCandidateDrawing ReadDrawing(
        SpecificationCandidateFiles candidate,
        SpecificationCandidateSheetView sheet,
        SpecificationExecutionArtifactBytes file)
    {
        file.Verify();
        // Sheets is recomputed here, so the sheet view must equal a current one, and the file's
        // execution, path, blob and size must match that sheet's artifact.
        if (!Sheets(candidate).Contains(sheet) || !sheet.IsAvailable ||
            file.Execution != Execution.Identity || file.Path != sheet.Artifact!.Path ||
            file.BlobId != sheet.Artifact.BlobId || file.Content.Length != sheet.Artifact.Size)
            throw new InvalidDataException("The drawing differs from the selected candidate and Git commit.");
        // The hash is checked only when one was recorded; legacy reviews may lack it.
        if (sheet.Sheet.ContentHash is { } recordedDrawingHash &&
            ArtifactHash.Parse(recordedDrawingHash) != file.ContentHash)
            throw new InvalidDataException("This drawing changed after the candidate checks were recorded. Open the original run commit to inspect the checked drawing.");
        var parsed = KicadSchParser.Parse(Encoding.UTF8.GetString(file.Content));
        var symbols = parsed.Symbols
            .Select(static symbol => new SpecificationCandidateSymbol(symbol.Reference, symbol.Id, symbol.Value))
            .ToArray();
        // Both lists are ordered by Id, which Validate makes unique per sheet, and compared by
        // element equality, so the counts and every symbol must match.
        if (symbols.Length != sheet.Sheet.Symbols.Count ||
            !symbols.OrderBy(static symbol => symbol.Id)
                .SequenceEqual(sheet.Sheet.Symbols.OrderBy(static symbol => symbol.Id)))
            throw new InvalidDataException("The saved drawing's symbol identities disagree with its recorded candidate inventory.");
        return new SpecificationCandidateDrawing(file, parsed);
    }

    private static void Validate(SpecificationSchematicReviewDocument value, SpecificationRunPlanView plan)
    {
        // The review must have been produced from the plan's source revision, and each collection
        // must exist and stay within its count limit.
        if ((value.SchemaId != Schema && value.SchemaId != LegacySchema) ||
            value.SourceRevision != plan.Plan.SourceRevisionHash.ToString() ||
            string.IsNullOrWhiteSpace(value.InputIdentity) || string.IsNullOrWhiteSpace(value.EngineIdentity) ||
            string.IsNullOrWhiteSpace(value.Status) ||
            value.Issues is null || value.Candidates is null || value.Drawings is null ||
            value.Readability is null || value.Candidates.Count > 64 ||
            value.Drawings.Count > 64 || value.Issues.Count > 4096 ||
            value.Readability.Count > 4096 ||
            value.SelectionFindings is { Count: > 4096 } ||
            value.SelectionFindings?.Any(string.IsNullOrWhiteSpace) == true)
            throw new InvalidDataException("The recorded review disagrees with its frozen source or exceeds supported limits.");
        // Candidate directories must be "candidate-" followed by 1 to 14 ASCII digits; for
        // example, "candidate-7" has length 11 and passes. Candidate ids, directories, sheet paths
        // within a candidate, and symbol ids within a sheet must all be distinct.
        if (value.Issues.Any(issue => issue is null || string.IsNullOrWhiteSpace(issue.Code) ||
                issue.Diagnostic is null) ||
            value.Candidates.Any(candidate => candidate is null ||
                candidate.Gates?.Count > 256 ||
                candidate.Gates?.Any(gate => gate is null || string.IsNullOrWhiteSpace(gate.Gate) ||
                    string.IsNullOrWhiteSpace(gate.Status)) == true) ||
            value.Readability.Any(string.IsNullOrWhiteSpace) ||
            value.Drawings.Any(candidate => candidate is null || string.IsNullOrWhiteSpace(candidate.CandidateId) ||
                candidate.Directory is null || !candidate.Directory.StartsWith("candidate-", StringComparison.Ordinal) ||
                candidate.Directory.Length is < 11 or > 24 ||
                !candidate.Directory[10..].All(char.IsAsciiDigit) ||
                candidate.Files is null || candidate.Files.Count > 128 ||
                candidate.Warnings?.Any(warning => warning is null) == true ||
                candidate.Files.Any(file => file is null || !SafeSheet(file.RelativePath) ||
                    value.SchemaId == Schema && file.ContentHash is null ||
                    (file.ContentHash is not null && !ArtifactHash.TryParse(file.ContentHash, out _)) ||
                    file.Symbols is null || file.Symbols.Count > 20000 ||
                    file.Symbols.Any(symbol => symbol is null || symbol.Id == Guid.Empty ||
                        string.IsNullOrWhiteSpace(symbol.Reference) || symbol.Value is null) ||
                    file.Symbols.Select(static symbol => symbol.Id).Distinct().Count() != file.Symbols.Count) ||
                candidate.Files.Select(static file => file.RelativePath).Distinct(StringComparer.Ordinal).Count() != candidate.Files.Count) ||
            value.Drawings.Select(static candidate => candidate.CandidateId).Distinct(StringComparer.Ordinal).Count() != value.Drawings.Count ||
            value.Drawings.Select(static candidate => candidate.Directory).Distinct(StringComparer.Ordinal).Count() != value.Drawings.Count)
            throw new InvalidDataException("The recorded candidate inventory is incomplete or ambiguous.");
        // Further checks on the attention data run only after the inventory itself is known to be
        // well-formed.
        SpecificationCandidateAttention.Validate(value);
    }

    /// <summary>
    /// Accepts only relative ".kicad_sch" paths with non-empty segments and no "." or "..". A
    /// leading slash or "a//b.kicad_sch" produces an empty segment and is rejected.
    /// </summary>
    private static bool SafeSheet(string? path)
    {
        return path is { Length: > 0 and <= 1024 } &&
            path.EndsWith(".kicad_sch", StringComparison.OrdinalIgnoreCase) &&
            path.All(static character => !char.IsControl(character)) &&
            !path.Contains('\\') && !path.Contains(':') &&
            path.Split('/').All(static segment => segment.Length > 0 && segment is not "." and not "..");
    }

    /// <summary>
    /// Recurses through objects and arrays so that duplicates are found at any depth; the depth is
    /// already limited to 24 when the JSON is parsed.
    /// </summary>
    private static void RequireUniqueProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new InvalidDataException("The recorded review contains duplicate properties.");
                RequireUniqueProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var value in element.EnumerateArray()) RequireUniqueProperties(value);
    }

    /// <summary>
    /// Missing required constructor parameters cause a JsonException, which Read reports as a
    /// malformed review.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        RespectRequiredConstructorParameters = true,
        MaxDepth = 24
    };
}
