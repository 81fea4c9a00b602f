using TorlaVo.Core.DesignQuality;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Component-role classification of two-pin parts by the nets on their pins, shared by the renderer
/// and the role-coverage gate. The classifier's contract is pose classification ONLY:
/// "is this part a bypass/shunt/pullup/signal-path part?" — it never decides emission or identity.
/// </summary>
public static class ComponentRoleClassifier
{
    /// <summary>
    /// Pose-level role of a part. Rail↔ground → Decoupling; grounded but off-rail → Shunt;
    /// rail↔signal → Pullup; any other two-pin part → Divider; parts without exactly two pins → null.
    /// Pure, no I/O.
    /// </summary>
    public static ComponentPoseRole? ClassifyPose(DesignPart part)
    {
        ArgumentNullException.ThrowIfNull(part);
        if (part.PinNets.Count != 2) return null;

        // Order of the checks sets precedence: ground plus rail is Decoupling before ground alone
        // is Shunt, so a ground-touching part never becomes Pullup.
        bool hasGround = part.PinNets.Values.Any(LayoutNets.IsGround);
        bool hasPositiveRail = part.PinNets.Values.Any(LayoutNets.IsPositiveRail);
        if (hasGround && hasPositiveRail) return ComponentPoseRole.Decoupling;
        if (hasGround) return ComponentPoseRole.Shunt;
        // Two pins on neither ground nor a positive rail, including two distinct signal nets, fall
        // through to Divider.
        return hasPositiveRail ? ComponentPoseRole.Pullup : ComponentPoseRole.Divider;
    }

    /// <summary>
    /// Component role for judging roster checks: the pose role folded into the judging vocabulary.
    /// Parts without exactly two pins, or with both pins on ground, stay unjudged (null). Pure, no I/O.
    /// </summary>
    public static QualityComponentRoleKind? ClassifyJudging(DesignPart part)
    {
        ArgumentNullException.ThrowIfNull(part);
        if (part.PinNets.Count != 2) return null;
        // A two-pin part with both pins on ground has no judging role.
        int groundPins = part.PinNets.Values.Count(LayoutNets.IsGround);
        // Without this check a ground-to-ground part would classify as Shunt and fold to
        // Decoupling.
        if (groundPins == 2) return null;

        // ClassifyPose cannot return null here because the pin count was already checked.
        return ClassifyPose(part) is { } pose ? FoldPoseToJudging(pose) : null;
    }

    /// <summary>
    /// The one folding of a pose-level role into the judging vocabulary. A pose value with no
    /// judging analogue fails here.
    /// </summary>
    public static QualityComponentRoleKind FoldPoseToJudging(ComponentPoseRole pose) => pose switch
    {
        ComponentPoseRole.Decoupling or ComponentPoseRole.Shunt => QualityComponentRoleKind.Decoupling,
        ComponentPoseRole.Pullup or ComponentPoseRole.Divider => QualityComponentRoleKind.SignalPath,
        _ => throw new ArgumentOutOfRangeException(nameof(pose), pose, "Unknown component pose role."),
    };

    /// <summary>
    /// Resolve a classified shunt's two nets — SHARED by the view legend and the shunt template so
    /// "role-bearing net" means one thing everywhere.
    /// </summary>
    public static bool TryResolveShunt(DesignPart part, out string signalNet, out string groundNet)
    {
        ArgumentNullException.ThrowIfNull(part);
        signalNet = string.Empty;
        groundNet = string.Empty;
        // A Shunt has exactly one ground pin and no positive-rail pin, so both lookups below find
        // a net; if both pins share one ground net the signal lookup finds none and this returns
        // false.
        if (ClassifyPose(part) != ComponentPoseRole.Shunt) return false;

        var ground = part.PinNets.Values.FirstOrDefault(LayoutNets.IsGround);
        var signal = part.PinNets.Values.FirstOrDefault(n => !LayoutNets.IsGround(n));
        // On failure the outputs stay as empty strings, not null.
        if (ground is null || signal is null) return false;

        signalNet = signal;
        groundNet = ground;
        return true;
    }

    /// <summary>
    /// Resolve a classified pullup's signal and rail nets — SHARED by the view legend and the pullup
    /// template. The rail is the positive rail; a ground-touching part classifies as a shunt.
    /// </summary>
    public static bool TryResolvePullup(DesignPart part, out string signalNet, out string railNet)
    {
        ArgumentNullException.ThrowIfNull(part);
        signalNet = string.Empty;
        railNet = string.Empty;
        // A Pullup has a rail pin and no ground pin; if both pins carry positive-rail nets, no
        // signal is found and this returns false.
        if (ClassifyPose(part) != ComponentPoseRole.Pullup) return false;

        var rail = part.PinNets.Values.FirstOrDefault(LayoutNets.IsPositiveRail);
        var signal = part.PinNets.Values.FirstOrDefault(n => !LayoutNets.IsPositiveRail(n));
        if (rail is null || signal is null) return false;

        signalNet = signal;
        railNet = rail;
        return true;
    }

    /// <summary>
    /// Resolve a classified bypass's rail and ground nets — SHARED by the decoupling template so the
    /// explicit statement and the classifier can never disagree about which net is the filtered side.
    /// </summary>
    public static bool TryResolveDecoupling(DesignPart part, out string railNet, out string groundNet)
    {
        ArgumentNullException.ThrowIfNull(part);
        railNet = string.Empty;
        groundNet = string.Empty;
        // Decoupling guarantees one rail and one ground pin, since a net is taken here to be one
        // or the other, not both.
        if (ClassifyPose(part) != ComponentPoseRole.Decoupling) return false;

        var rail = part.PinNets.Values.FirstOrDefault(LayoutNets.IsPositiveRail);
        var ground = part.PinNets.Values.FirstOrDefault(LayoutNets.IsGround);
        if (rail is null || ground is null) return false;

        railNet = rail;
        groundNet = ground;
        return true;
    }

    /// <summary>
    /// Whether a port name is one of the input-feed conventions (<c>VIN</c>/<c>VI</c>/<c>IN</c>,
    /// case-insensitive).
    /// </summary>
    public static bool IsInputPortName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Exact matches only: a name such as "VIN1" or "IN_A" is not an input port.
        return name.Equals("VIN", StringComparison.OrdinalIgnoreCase)
            || name.Equals("VI", StringComparison.OrdinalIgnoreCase)
            || name.Equals("IN", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Output-side counterpart of <see cref="IsInputPortName"/> (<c>VOUT</c>/<c>VO</c>/<c>OUT</c>).</summary>
    public static bool IsOutputPortName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return name.Equals("VOUT", StringComparison.OrdinalIgnoreCase)
            || name.Equals("VO", StringComparison.OrdinalIgnoreCase)
            || name.Equals("OUT", StringComparison.OrdinalIgnoreCase);
    }
}
