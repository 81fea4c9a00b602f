/*
 * Serializes a BoardDesign to indented JSON and reads it back, using private DTO classes that
 * mirror the domain types field by field. SaveAsync resolves the path with PathFor, creates its
 * directory, maps the design through BoardDesignDto.FromDesign, writes the file and then records
 * the path as an artifact. TryLoadAsync resolves the same path, returns null if no file is there,
 * and otherwise deserializes and rebuilds the design through ToDesign. Each DTO pairs a static
 * From* factory with a To* method, and nested data (parts, decoupling owners, provenance,
 * manufacturing implications) is mapped recursively in both directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Synthesis.Packaging;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Loads and persists a workflow's design IR. The design is written to a file
/// under .torlavo/design-workflows/{workflowId}/ and recorded as an artifact
/// of the schematic generation stage. Later stages load it back from disk.
/// </summary>
public static class BoardDesignStore
{
    /// <summary>
    /// One file name is shared by every workflow; only the workflow-id directory in PathFor tells
    /// them apart.
    /// </summary>
    private const string FileName = "synthesized-design.json";

    /// <summary>
    /// Both saving and loading use these options. Enums such as ZoneConnection, PackageFamily and
    /// SolderabilityTier are written as member names rather than integers, so the two directions
    /// must keep the same converter.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Save and load both call this pure function, so they agree on the location. The workflowId is
    /// passed to Path.Combine unchanged.
    /// </summary>
    public static string PathFor(string projectPath, string workflowId)
    {
        // A null or empty project path falls back to a TorlaVo folder under the user's
        // application data, so workflows without a project still get a stable location.
        var root = string.IsNullOrEmpty(projectPath)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorlaVo")
            : projectPath;
        // Example: project "C:\p" and workflow "w1" give
        // C:\p\.torlavo\design-workflows\w1\synthesized-design.json.
        return Path.Combine(root, ".torlavo", "design-workflows", workflowId, FileName);
    }

    /// <summary>
    /// The directory is created before writing. The artifact is recorded only after the write
    /// completes, so a cancelled or failed write leaves the workflow's artifact list unchanged.
    /// </summary>
    public static async Task SaveAsync(DesignWorkflow workflow, BoardDesign design, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        ArgumentNullException.ThrowIfNull(design);
        var path = PathFor(workflow.ProjectPath, workflow.WorkflowId);
        var dir = Path.GetDirectoryName(path);
        // GetDirectoryName can return null or empty for a bare root path, and CreateDirectory
        // would reject that, hence the guard.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var dto = BoardDesignDto.FromDesign(design);
        var json = JsonSerializer.Serialize(dto, JsonOptions);
        await File.WriteAllTextAsync(path, json, ct).ConfigureAwait(false);
        RecordArtifact(workflow, path);
    }

    /// <summary>
    /// A missing file yields null rather than an exception. A file that exists but holds malformed
    /// JSON, or decoupling-owner data that fails validation, throws instead.
    /// </summary>
    public static async Task<BoardDesign?> TryLoadAsync(DesignWorkflow workflow, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        var path = PathFor(workflow.ProjectPath, workflow.WorkflowId);
        if (!File.Exists(path)) return null;
        var json = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
        var dto = JsonSerializer.Deserialize<BoardDesignDto>(json, JsonOptions);
        // Deserialize returns null when the file's JSON is the literal null, and the
        // null-conditional call turns that into a null result.
        return dto?.ToDesign();
    }

    private static void RecordArtifact(DesignWorkflow workflow, string path)
    {
        // The per-stage list is created the first time a stage gets an artifact.
        if (!workflow.Artifacts.TryGetValue(WorkflowStage.SchematicGeneration, out var list))
        {
            list = new List<string>();
            workflow.Artifacts[WorkflowStage.SchematicGeneration] = list;
        }
        // The Contains check keeps repeated saves of the same workflow from adding the path more
        // than once. For example, saving twice leaves a single entry.
        if (!list.Contains(path)) list.Add(path);
    }

    // ---------------- DTO scaffolding ----------------

    private sealed class BoardDesignDto
    {
        public string? Title { get; set; }
        public List<DesignPartDto> Parts { get; set; } = new();
        public List<string> Nets { get; set; } = new();
        public List<string> PowerNets { get; set; } = new();
        public List<string> CenterpieceBlockInstances { get; set; } = new();
        public bool SupplyUndrivenPowerInputs { get; set; }
        public bool UsesHandAuthoredBoardAnchors { get; set; }
        public List<string> RequiredSymbolLibIds { get; set; } = new();
        public List<string> RequiredFootprintNicknames { get; set; } = new();
        public List<string> Notes { get; set; } = new();
        public List<ZoneConnectionOverrideDto> ZoneConnectionOverrides { get; set; } = new();
        public List<PlacementBiasDto> PlacementBiases { get; set; } = new();
        public ManufacturingImplicationsDto? ManufacturingImplications { get; set; }

        /// <summary>
        /// Every collection is copied into a new list, so later edits to the design do not change a
        /// DTO that is already built. The two dictionaries, ZoneConnectionOverrides and
        /// PlacementBiases, are flattened into lists of records in their enumeration order, and
        /// PlacementBiases keeps only the X and Y of each vector.
        /// </summary>
        public static BoardDesignDto FromDesign(BoardDesign design)
        {
            var dto = new BoardDesignDto
            {
                Title = design.Title,
                Parts = design.Parts.ConvertAll(DesignPartDto.FromPart),
                Nets = new List<string>(design.Nets),
                PowerNets = new List<string>(design.PowerNets),
                // Sorted for byte-stable serialization (HashSet order varies per process).
                CenterpieceBlockInstances = design.CenterpieceBlockInstances.Order(StringComparer.Ordinal).ToList(),
                SupplyUndrivenPowerInputs = design.SupplyUndrivenPowerInputs,
                UsesHandAuthoredBoardAnchors = design.UsesHandAuthoredBoardAnchors,
                RequiredSymbolLibIds = new List<string>(design.RequiredSymbolLibIds),
                RequiredFootprintNicknames = new List<string>(design.RequiredFootprintNicknames),
                Notes = new List<string>(design.Notes),
                ZoneConnectionOverrides = design.ZoneConnectionOverrides
                    .Select(kvp => new ZoneConnectionOverrideDto(kvp.Key, kvp.Value))
                    .ToList(),
                PlacementBiases = design.PlacementBiases
                    .Select(kvp => new PlacementBiasDto(kvp.Key, kvp.Value.X, kvp.Value.Y))
                    .ToList(),
                ManufacturingImplications = design.ManufacturingImplications is { } implications
                    ? ManufacturingImplicationsDto.FromImplications(implications)
                    : null,
            };
            return dto;
        }

        /// <summary>
        /// Scalars are set in the initializer. Collections are filled into the instances that
        /// BoardDesign already owns instead of being assigned, so those members need to be non-null
        /// after construction.
        /// </summary>
        public BoardDesign ToDesign()
        {
            var design = new BoardDesign
            {
                Title = Title,
                SupplyUndrivenPowerInputs = SupplyUndrivenPowerInputs,
                UsesHandAuthoredBoardAnchors = UsesHandAuthoredBoardAnchors,
            };
            design.Parts.AddRange(Parts.Select(p => p.ToPart()));
            foreach (var net in Nets) design.Nets.Add(net);
            design.PowerNets.AddRange(PowerNets);
            // UnionWith merges the persisted names into the set, so duplicates in the file
            // collapse to one entry.
            design.CenterpieceBlockInstances.UnionWith(CenterpieceBlockInstances);
            design.RequiredSymbolLibIds.AddRange(RequiredSymbolLibIds);
            design.RequiredFootprintNicknames.AddRange(RequiredFootprintNicknames);
            design.Notes.AddRange(Notes);
            // If a net appears twice in the file, the later entry overwrites the earlier one.
            foreach (var o in ZoneConnectionOverrides) design.ZoneConnectionOverrides[o.Net] = o.Connection;
            if (ManufacturingImplications is not null)
                design.ManufacturingImplications = ManufacturingImplications.ToImplications();
            // Biases are rebuilt as Vector2L from the stored longs. A duplicated RefDes keeps the
            // last value.
            foreach (var bias in PlacementBiases) design.PlacementBiases[bias.RefDes] = new Vector2L(bias.X, bias.Y);
            return design;
        }
    }

    /// <summary>Serializable shape of a requirement provenance record.</summary>
    private sealed class RequirementProvenanceDto
    {
        public string Id { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;

        public static RequirementProvenanceDto FromProvenance(RequirementProvenance provenance) => new()
        {
            Id = provenance.Id,
            Description = provenance.Description,
            Type = provenance.Type,
            Status = provenance.Status,
            Source = provenance.Source,
        };

        /// <summary>
        /// Description only has to be non-null, so an empty description passes. Id, Type, Status
        /// and Source must each contain a non-whitespace character. For example, an Id of " "
        /// throws InvalidDataException and stops the whole load.
        /// </summary>
        public RequirementProvenance ToProvenance()
        {
            if (string.IsNullOrWhiteSpace(Id) || Description is null
                || string.IsNullOrWhiteSpace(Type)
                || string.IsNullOrWhiteSpace(Status)
                || string.IsNullOrWhiteSpace(Source))
            {
                throw new InvalidDataException(
                    "Persisted decoupling-owner provenance requires a Description " +
                    "and non-empty Id, Type, Status, and Source values.");
            }

            return new RequirementProvenance(Id, Description, Type, Status, Source);
        }
    }

    /// <summary>Serializable shape of a captured local-decoupling-owner binding.</summary>
    private sealed class DecouplingOwnerBindingDto
    {
        /// <summary>
        /// Defaults to empty, which ToBinding rejects, so a binding written without an owner cannot
        /// be loaded.
        /// </summary>
        public string OwnerRefDes { get; set; } = string.Empty;
        public RequirementProvenanceDto? Provenance { get; set; }

        public static DecouplingOwnerBindingDto FromBinding(DecouplingOwnerBinding binding) => new()
        {
            OwnerRefDes = binding.OwnerRefDes,
            Provenance = RequirementProvenanceDto.FromProvenance(binding.Provenance),
        };

        /// <summary>
        /// Both a missing Provenance object and an invalid one abort loading with
        /// InvalidDataException rather than dropping the binding.
        /// </summary>
        public DecouplingOwnerBinding ToBinding()
        {
            if (string.IsNullOrWhiteSpace(OwnerRefDes) || Provenance is null)
            {
                throw new InvalidDataException(
                    "Persisted decoupling-owner binding requires an owner RefDes and provenance.");
            }

            // The owner RefDes is trimmed on load but not on save. For example, " U1 " is written
            // as is and comes back as "U1".
            return new DecouplingOwnerBinding(OwnerRefDes.Trim(), Provenance.ToProvenance());
        }
    }

    private sealed class DesignPartDto
    {
        public string RefDes { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string SymbolLibId { get; set; } = string.Empty;
        public string? SourceSymbolLibId { get; set; }
        public string FootprintLibId { get; set; } = string.Empty;
        public string BlockInstance { get; set; } = string.Empty;
        public Dictionary<string, string> PinNets { get; set; } = new();
        public bool IsAnchorConnector { get; set; }
        public string? Description { get; set; }
        public DecouplingOwnerBindingDto? DecouplingOwner { get; set; }

        /// <summary>
        /// PinNets is copied with an ordinal comparer, so the copy treats keys differing only in
        /// case as distinct pins.
        /// </summary>
        public static DesignPartDto FromPart(DesignPart part) => new()
        {
            RefDes = part.RefDes,
            Value = part.Value,
            SymbolLibId = part.SymbolLibId,
            SourceSymbolLibId = part.SourceSymbolLibId,
            FootprintLibId = part.FootprintLibId,
            BlockInstance = part.BlockInstance,
            PinNets = new Dictionary<string, string>(part.PinNets, StringComparer.Ordinal),
            IsAnchorConnector = part.IsAnchorConnector,
            Description = part.Description,
            DecouplingOwner = part.DecouplingOwner is { } owner
                ? DecouplingOwnerBindingDto.FromBinding(owner)
                : null,
        };

        /// <summary>
        /// A null DecouplingOwner stays null. A present one is validated through ToBinding, and any
        /// failure there propagates out of TryLoadAsync.
        /// </summary>
        public DesignPart ToPart()
        {
            var part = new DesignPart
            {
                RefDes = RefDes,
                Value = Value,
                SymbolLibId = SymbolLibId,
                SourceSymbolLibId = SourceSymbolLibId,
                FootprintLibId = FootprintLibId,
                BlockInstance = BlockInstance,
                IsAnchorConnector = IsAnchorConnector,
                Description = Description,
                DecouplingOwner = DecouplingOwner?.ToBinding(),
            };
            // Entries are copied into the part's existing PinNets dictionary, which uses that
            // dictionary's own comparer.
            foreach (var kvp in PinNets) part.PinNets[kvp.Key] = kvp.Value;
            return part;
        }
    }

    /// <summary>
    /// System.Text.Json builds these positional records through their constructors, matching JSON
    /// property names to parameter names, so renaming a parameter changes the persisted shape.
    /// </summary>
    private sealed record ZoneConnectionOverrideDto(string Net, ZoneConnection Connection);

    /// <summary>
    /// Stores the placement bias vector as two plain longs, which ToDesign turns back into a
    /// Vector2L.
    /// </summary>
    private sealed record PlacementBiasDto(string RefDes, long X, long Y);

    /// <summary>
    /// All five override fields are mapped one-to-one in both directions with no validation.
    /// </summary>
    private sealed record PackageOverrideDto(
        string Stage, string Condition, string FromSymbolLibId, string ToSymbolLibId, string Rationale)
    {
        public static PackageOverrideDto FromOverride(PackageOverride o) =>
            new(o.Stage, o.Condition, o.FromSymbolLibId, o.ToSymbolLibId, o.Rationale);

        public PackageOverride ToOverride() =>
            new(Stage, Condition, FromSymbolLibId, ToSymbolLibId, Rationale);
    }

    /// <summary>
    /// Captures one part's manufacturing assessment, including its package overrides, for
    /// round-tripping.
    /// </summary>
    private sealed class PartImplicationDto
    {
        public string RefDes { get; set; } = string.Empty;
        public string SymbolLibId { get; set; } = string.Empty;
        public PackageFamily Family { get; set; }
        public SolderabilityTier Tier { get; set; }
        public double AssemblyCostFactor { get; set; }
        public bool ForcesMicrovia { get; set; }
        public string Rationale { get; set; } = string.Empty;
        public List<PackageOverrideDto> Overrides { get; set; } = new();

        public static PartImplicationDto FromPart(PartImplication p) => new()
        {
            RefDes = p.RefDes,
            SymbolLibId = p.SymbolLibId,
            Family = p.Family,
            Tier = p.Tier,
            AssemblyCostFactor = p.AssemblyCostFactor,
            ForcesMicrovia = p.ForcesMicrovia,
            Rationale = p.Rationale,
            Overrides = p.Overrides.Select(PackageOverrideDto.FromOverride).ToList(),
        };

        /// <summary>
        /// Rebuilds the PartImplication through its positional constructor, so the argument order
        /// here must match that constructor.
        /// </summary>
        public PartImplication ToPart() => new(
            RefDes, SymbolLibId, Family, Tier, AssemblyCostFactor, ForcesMicrovia, Rationale,
            Overrides.Select(o => o.ToOverride()).ToList());
    }

    /// <summary>
    /// Holds the aggregate values alongside the per-part list exactly as they were computed before
    /// saving.
    /// </summary>
    private sealed class ManufacturingImplicationsDto
    {
        public List<PartImplicationDto> Parts { get; set; } = new();
        public double TotalAssemblyCostFactor { get; set; }
        public bool MicroviasRequired { get; set; }
        public SolderabilityTier HardestTier { get; set; }

        public static ManufacturingImplicationsDto FromImplications(ManufacturingImplications m) => new()
        {
            Parts = m.Parts.Select(PartImplicationDto.FromPart).ToList(),
            TotalAssemblyCostFactor = m.TotalAssemblyCostFactor,
            MicroviasRequired = m.MicroviasRequired,
            HardestTier = m.HardestTier,
        };

        /// <summary>
        /// TotalAssemblyCostFactor, MicroviasRequired and HardestTier are restored as stored, not
        /// recomputed from the part list.
        /// </summary>
        public ManufacturingImplications ToImplications() => new(
            Parts.Select(p => p.ToPart()).ToList(), TotalAssemblyCostFactor, MicroviasRequired, HardestTier);
    }
}
