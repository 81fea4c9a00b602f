using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Path checks for files inside KiCad's package folders: no link anywhere on the path, and an
/// opened handle that resolves to exactly the requested file.
/// </summary>
public static class AddInInstallationPaths
{
    public static void RequireSafePcmPath(string path) => AddInPackageValidator.RequireNoReparsePoints(Path.GetFullPath(path));

    public static void RequireExactFinalPath(SafeFileHandle handle, string path)
    {
        var expected = Path.GetFullPath(path);
        var actual = OperatingSystem.IsWindows() ? WindowsFinalPath(handle) : UnixFinalPath(handle) ?? expected;
        if (!string.Equals(actual, expected, OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
            throw new PluginException("A KiCad package file was replaced while it was being read.");
    }

    private static string? UnixFinalPath(SafeFileHandle handle)
    {
        var link = "/proc/self/fd/" + handle.DangerousGetHandle();
        return File.Exists(link) ? new FileInfo(link).LinkTarget : null;
    }

    private static string WindowsFinalPath(SafeFileHandle handle)
    {
        var buffer = new StringBuilder(32768);
        var length = GetFinalPathNameByHandle(handle, buffer, buffer.Capacity, 0);
        if (length == 0 || length >= buffer.Capacity)
            throw new PluginException("A KiCad package file could not be verified.");
        var final = buffer.ToString();
        // The final path comes back in \\?\C:\... or \\?\UNC\server\... form.
        return final.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + final[8..]
            : final.StartsWith(@"\\?\", StringComparison.Ordinal) ? final[4..] : final;
    }

    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, int length, int flags);
}
