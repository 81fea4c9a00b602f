namespace TorlaVo.AI.Design.Verification;

/// <summary>Identifiers of the mandatory stage checkers.</summary>
public static class MandatoryStageCheckerIds
{
    /// <summary>Requirements-versus-contract checker.</summary>
    public const string RequirementsContract = "torlavo.requirements-contract";

    /// <summary>Architecture-versus-contract checker.</summary>
    public const string ArchitectureContract = "torlavo.architecture-contract";

    /// <summary>Grounded pinmux checker.</summary>
    public const string GroundedPinmux = "torlavo.grounded-pinmux";

    /// <summary>Grounded components checker.</summary>
    public const string GroundedComponents = "torlavo.grounded-components";

    /// <summary>Grounded implementation-asset checker.</summary>
    public const string GroundedAssets = "torlavo.grounded-assets";

    /// <summary>Grounded schematic-materialization checker.</summary>
    public const string GroundedMaterialization = "torlavo.grounded-materialization";

    /// <summary>Hierarchy and schematic ERC checker.</summary>
    public const string HierarchyErc = "torlavo.hierarchy-erc";

    /// <summary>Schematic DQA checker.</summary>
    public const string SchematicDqa = "torlavo.schematic-dqa";

    /// <summary>Generation-mode checker.</summary>
    public const string GenerationMode = "torlavo.generation-mode";

    /// <summary>Cross-source semantic reference checker.</summary>
    public const string CrossReference = "torlavo.cross-reference";

    /// <summary>Board setup checker.</summary>
    public const string BoardSetup = "torlavo.board-setup";

    /// <summary>Placement constraint checker.</summary>
    public const string PlacementConstraints = "torlavo.placement-constraints";

    /// <summary>DRC checker.</summary>
    public const string Drc = "torlavo.drc";

    /// <summary>Connectivity checker.</summary>
    public const string Connectivity = "torlavo.connectivity";

    /// <summary>KiCad production oracle.</summary>
    public const string ProductionOracle = "kicad.production-oracle";

    /// <summary>Binary artifact-integrity checker.</summary>
    public const string ArtifactIntegrity = "torlavo.artifacts";
}
