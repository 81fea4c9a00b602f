using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace TorlaVo.KiCad;

/// <summary>A named set of file extensions (without dots) offered by an open-file dialog.</summary>
public sealed class FileDialogFilter
{
    public string? Name { get; set; }
    public List<string> Extensions { get; set; } = [];
}

/// <summary>Open-file dialog over the window's storage provider; returns local paths, or null when cancelled.</summary>
public sealed class OpenFileDialog
{
    public string? Title { get; set; }
    public bool AllowMultiple { get; set; }
    public List<FileDialogFilter> Filters { get; set; } = [];

    public async Task<string[]?> ShowAsync(Window parent)
    {
        var files = await parent.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Title,
            AllowMultiple = AllowMultiple,
            FileTypeFilter = Filters.Select(filter => new FilePickerFileType(filter.Name)
            {
                Patterns = filter.Extensions.Select(extension => "*." + extension).ToArray()
            }).ToArray()
        });
        return files.Count == 0 ? null : files.Select(file => file.TryGetLocalPath()).OfType<string>().ToArray();
    }
}

/// <summary>Folder picker over the window's storage provider, starting in Directory when it exists.</summary>
public sealed class OpenFolderDialog
{
    public string? Title { get; set; }
    public string? Directory { get; set; }

    public async Task<string?> ShowAsync(Window parent)
    {
        var start = string.IsNullOrWhiteSpace(Directory) ? null : await parent.StorageProvider.TryGetFolderFromPathAsync(Directory);
        var folders = await parent.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Title,
            SuggestedStartLocation = start
        });
        return folders.FirstOrDefault()?.TryGetLocalPath();
    }
}
