using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

/// <summary>
/// A row of the project files browser: a folder (Path ends with '/', no File) or a file.
/// </summary>
public sealed record ProjectFileBrowserEntry(string Name, string Path, bool IsFolder, CloudProjectFile? File = null);
