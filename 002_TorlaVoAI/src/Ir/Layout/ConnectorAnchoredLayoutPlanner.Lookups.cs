namespace TorlaVo.AI.Ir.Layout;

public sealed partial class ConnectorAnchoredLayoutPlanner {
    /// <summary>
    /// The indexes a support part's owner is looked up in: the block instances whose IC pins sit
    /// on each net, the nets that reach a connector, and the semantic owner devices by net.
    /// </summary>
    private struct OwnerLookup {
        internal Dictionary<string, List<string>> icPinInstancesByNet;
        internal HashSet<string> connectorNets;
        internal Dictionary<string, List<(string Instance, DesignPart Device)>> semanticDevicesByNet;
    }

    /// <summary>The design a channel fill order is dry-run on.</summary>
    private struct FillOrderTrial {
        internal BoardDesign design;
    }
}
