namespace TorlaVo.KiCad;

/// <summary>Window actions that leave the program, run off the UI thread.</summary>
public static class UiOperations
{
    public static Task RunBrowser(string url) => Task.Run(() => BrowserSignIn.OpenBrowser(url));
}
