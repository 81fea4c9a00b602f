/*
 * Data models carried between the design workflow's stages: mechanical and physical-stackup
 * contracts, the design spec that embeds both, and the result records of the schematic,
 * pin-allocation and stage-gate steps. The two contract classes and their nested keepout,
 * height-region and stackup-layer classes reject any JSON member that has no matching property.
 * Each contract also carries a schema id and version that default to its v1 constants. The
 * remaining classes hold settable properties with string, list and enum defaults, so a new
 * instance starts with empty values rather than nulls.
 */
using TorlaVo.AI.Ir.Synthesis.Packaging;
using TorlaVo.Core.Model.Constraints;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model;
using System.Text.Json.Serialization;
using TorlaVo.Specification.Definitions;

namespace TorlaVo.AI.Models.Workflow
{
    /// <summary>
    /// Disallow makes System.Text.Json throw when the input has a property with no matching member
    /// here, so a misspelled or unexpected field fails deserialization instead of being dropped.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed class MechanicalKeepout
    {
        public string Id { get; set; } = string.Empty;
        public List<MechanicalPoint> Polygon { get; set; } = new();
        public List<string> Layers { get; set; } = new();
        public bool NoFootprints { get; set; }
        public bool NoTracks { get; set; }
        public bool NoVias { get; set; }
        public bool NoPads { get; set; }
        public bool NoCopperPour { get; set; }
        /// <summary>
        /// Evidence ids start as an empty list, so a keepout built in code or read from JSON
        /// without this field has no evidence references rather than a null list.
        /// </summary>
        public List<string> EvidenceIds { get; set; } = new();
    }

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed class MechanicalHeightRegion
    {
        public string Id { get; set; } = string.Empty;
        public List<MechanicalPoint> Polygon { get; set; } = new();
        /// <summary>
        /// The string enum converter reads and writes the side as its enum member name rather than
        /// its numeric value.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public BoardSide Side { get; set; }
        public double MaximumHeightMm { get; set; }
        public List<string> EvidenceIds { get; set; } = new();
    }

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed class MechanicalDesignContract
    {
        /// <summary>
        /// A new contract carries these v1 values; a deserialized one keeps them unless the JSON
        /// supplies its own SchemaId and SchemaVersion, which then replace them.
        /// </summary>
        public const string V1SchemaId = "torlavo.mechanical-design";
        public const int V1SchemaVersion = 1;
        public string SchemaId { get; set; } = V1SchemaId;
        public int SchemaVersion { get; set; } = V1SchemaVersion;
        public MechanicalUnits Units { get; set; }
        public MechanicalProductMode ProductMode { get; set; }
        public MechanicalDatum Datum { get; set; } = new();
        /// <summary>
        /// When the JSON omits a tolerance, it stays at 0.01 mm.
        /// </summary>
        public double GeometryToleranceMm { get; set; } = 0.01;
        public List<MechanicalOutlineContour> Outline { get; set; } = new();
        public List<MechanicalAnchor> Anchors { get; set; } = new();
        public List<MechanicalHole> Holes { get; set; } = new();
        public List<MechanicalKeepout> Keepouts { get; set; } = new();
        public List<MechanicalHeightRegion> HeightRegions { get; set; } = new();
        public List<MechanicalEvidence> Evidence { get; set; } = new();
    }
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed class PhysicalStackupLayer
    {
        public PhysicalStackupLayerKind Kind { get; set; }
        /// <summary>
        /// Board layer and copper role are nullable, so a layer can leave either unset; when
        /// present, each is written as its enum name.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public LayerId? BoardLayer { get; set; }
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public LayerRole? CopperRole { get; set; }
        public string? PlaneNetName { get; set; }
        public double ThicknessMm { get; set; }
        public bool ThicknessLocked { get; set; }
        public string? Material { get; set; }
        public double? EpsilonR { get; set; }
        public double? LossTangent { get; set; }
        public string? Color { get; set; }
        public List<string> EvidenceIds { get; set; } = new();
    }

    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed class PhysicalStackupDesignContract
    {
        public const string V1SchemaId = "torlavo.physical-stackup";
        public const int V1SchemaVersion = 1;
        public string SchemaId { get; set; } = V1SchemaId;
        public int SchemaVersion { get; set; } = V1SchemaVersion;
        public PhysicalStackupUnits Units { get; set; }
        public List<PhysicalStackupLayer> Layers { get; set; } = new();
        public double BoardThicknessMm { get; set; }
        public string? CopperFinish { get; set; }
        /// <summary>
        /// Nullable flags keep "not stated" (null) apart from an explicit true or false.
        /// </summary>
        public bool? DielectricConstraints { get; set; }
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public BoardEdgeConnectorConstraint? EdgeConnectorConstraint { get; set; }
        public bool? EdgePlating { get; set; }
        public List<string> EvidenceIds { get; set; } = new();
        /// <summary>
        /// The contract holds both its own EvidenceIds list and a list of evidence records.
        /// </summary>
        public List<PhysicalStackupEvidence> Evidence { get; set; } = new();
    }
    /// <summary>
    /// Unlike the contract classes above, this class and the ones after it have no Disallow
    /// attribute, so unknown JSON members are not rejected by an attribute here.
    /// </summary>
    public class PinDefinition
    {
        public string Name { get; set; } = string.Empty;
        public List<PinFunction> Capabilities { get; set; } = new();
        public string DefaultNetName { get; set; } = string.Empty;
    }

    // ==========================================
    // CIRCUIT RESOLVER MODELS
    // ==========================================

    /// <summary>
    /// Represents a high-level request to allocate a pin for a specific logical network.
    /// </summary>
    public class PinAllocationRequest
    {
        public string ComponentId { get; set; } = string.Empty;
        public string RequiredFunction { get; set; } = string.Empty;
        public string? PreferredPin { get; set; }
        /// <summary>
        /// Description defaults to an empty string, so a request built without one is never null
        /// here.
        /// </summary>
        public string Description { get; set; }= string.Empty;
    }

    // ==========================================
    // SCHEMATIC GENERATOR MODELS
    // ==========================================

    public class SchematicGenerationResult
    {
        public bool Success { get; set; }
        public string SchematicPath { get; set; } = string.Empty;
        public int ComponentsPlaced { get; set; }
        public int NetLabelsGenerated { get; set; }
        public GenerationMode Mode { get; set; }
        /// <summary>
        /// The internal init accessor lets this identity be set only in object initializers inside
        /// this assembly; outside code can read it but never assign it.
        /// </summary>
        public string? PublishedQualificationIdentity { get; internal init; }
    }

    // ==========================================
    // STAGE GATE MODELS
    // ==========================================

    public class StageGateResult
    {
        /// <summary>
        /// Approved is false on a new result until it is set.
        /// </summary>
        public bool Approved { get; set; }
        public WorkflowStage Stage { get; set; }
        public List<ReviewFinding> BlockingFindings { get; set; } = new();
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Specification for board fabrication.
    /// </summary>
    public class DesignSpec
    {
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public DesignArchetype Archetype { get; set; }

        public double BoardWidthMm { get; set; }
        public double BoardHeightMm { get; set; }

        public string BoardFamily { get; set; } = string.Empty;
        public string StackingHeaderChoice { get; set; } = string.Empty;
        public string PowerSource { get; set; } = string.Empty; // e.g. "USB-C", "Battery"

        public List<string> RailAssumptions { get; set; } = new();
        public List<string> Interfaces { get; set; } = new();
        public List<string> ReservedPins { get; set; } = new();
        public string AssemblyStyle { get; set; } = string.Empty; // Top-only, 2-sided
        /// <summary>
        /// A spec that does not state a layer count defaults to 2.
        /// </summary>
        public int LayerCount { get; set; } = 2;
        /// <summary>
        /// Both contracts are optional; a spec can exist with either or both left null.
        /// </summary>
        public PhysicalStackupDesignContract? PhysicalStackupContract { get; set; }
        public MechanicalDesignContract? MechanicalContract { get; set; }
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public PackagePreference PackagePreference { get; set; }
        /// <summary>
        /// Additional requirements start as an empty list.
        /// </summary>
        public List< Requirement> AdditionalRequirements { get; set; } = new();
    }

    /// <summary>
    /// One capacitor-to-owner proof.  The decoupling family is an
    /// enumerable, behavioral grouping; it is never a noun-specific contract.
    /// </summary>
    public sealed class DecouplingOwnerRelationship
    {
        /// <summary>
        /// Each instance pairs one capacitor reference designator with one owner reference
        /// designator, so a capacitor serving several owners needs one instance per pair.
        /// </summary>
        public string CapacitorRefDes { get; set; } = string.Empty;
        public string OwnerRefDes { get; set; } = string.Empty;
    }

    public class StageApproval
    {
        public string Stage { get; set; } = string.Empty;
        /// <summary>
        /// The initializer runs at construction, so an approval deserialized from JSON without a
        /// Timestamp gets the UTC time it was read, not the time it was granted.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        public string ApprovedBy { get; set; } = string.Empty;
        public string ApprovalProviderId { get; set; } = string.Empty;
        public string AuthenticatedPrincipalId { get; set; } = string.Empty;
        public string AuthorityClass { get; set; } = string.Empty;
        /// <summary>
        /// Revision starts at 0 until it is set.
        /// </summary>
        public int Revision { get; set; }
    }
}
