namespace TorlaVo.Core.Model.Padstack;

/// <summary>The physical pad operation requested at one z-axis extreme of a drill.</summary>
public enum PostMachiningMode
{
    /// <summary>No post-machining operation.</summary>
    None = 0,

    /// <summary>Enlarge a cylindrical hole.</summary>
    Counterbore,

    /// <summary>Cut a conical recess.</summary>
    Countersink
}
