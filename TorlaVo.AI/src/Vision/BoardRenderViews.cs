namespace TorlaVo.AI.Vision;

/// <summary>The canonical review-view keys; fixed here so an assertion write is a compile error
/// against any unknown key.</summary>
public static class BoardRenderViews
{
    /// <summary>
    /// These strings are the stored view keys; changing one orphans assertions and renders already
    /// written under the old key.
    /// </summary>
    public const string FrontCopper = "front-copper";
    public const string BackCopper = "back-copper";
    public const string FrontSilkMask = "front-silk-mask";
    public const string Assembly = "assembly";
}
