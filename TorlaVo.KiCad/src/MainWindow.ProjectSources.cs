using Avalonia.Controls;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

public sealed partial class MainWindow : Window
{
    readonly bool _autoConnect;

    /// <summary>
    /// Lists the file sources of the selected cloud project (its repository, releases and saved
    /// drafts), binds them to the files browser and browses the first one. A selection or
    /// connection change while the list loads leaves the newer state alone.
    /// </summary>
    private async Task BrowseSelectedProjectAsync()
    {
        CancelProjectFileBrowse();
        var client = _client;
        if (client is null || _projects.SelectedItem is not CloudProject project)
        {
            _projectFiles.Clear();
            return;
        }
        var version = _projectFileBrowseVersion;
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        _projectFileBrowse = cancellation;
        _projectFiles.ShowLoading($"Loading the file sources of {project.Name}…");
        try
        {
            var sources = await client.GetFileSourcesAsync(project, cancellation.Token);
            if (!IsCurrentProjectFileBrowse(version, client, project, cancellation)) return;
            _projectFileBrowse = null;
            if (_projectFiles.BindSources(project, sources) is { } first) await BrowseProjectSourceAsync(first);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (PluginException exception)
        {
            if (!IsCurrentProjectFileBrowse(version, client, project, cancellation)) return;
            if (exception.StatusCode == 401) ClearConnection();
            _projectFiles.ShowLoading(exception.Message);
        }
        finally
        {
            if (ReferenceEquals(_projectFileBrowse, cancellation)) _projectFileBrowse = null;
        }
    }
}
