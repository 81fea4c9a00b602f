/*
 * A browsing panel for one cloud project's saved files: the host fills the source picker with
 * BindSources, then passes the chosen source's file list to BindFiles. The panel turns the flat
 * list of slash-separated file names into one folder level at a time, showing subfolders first and
 * then files, narrowed by a name filter. Choosing a source, downloading or cancelling only raises
 * events; the host does the work and reports progress back through SetDownloading. ShowLoading and
 * Clear drop the current listing until new data is bound.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

public sealed partial class ProjectFilesBrowser : UserControl
{
	private readonly ComboBox _sources;
	private readonly ListBox _files;
	private readonly TextBlock _title, _path, _note, _selectedFile;
	private readonly Button _up, _download, _cancel;
	private readonly TextBox _filter;
	/// <summary>
	/// Set while the source list is changed from code, so those changes do not raise
	/// SourceRequested.
	/// </summary>
	private bool _binding;
	private bool _downloading;
	/// <summary>
	/// Current folder as a prefix of file names: empty at the root, otherwise ending in "/", such
	/// as "docs/img/".
	/// </summary>
	private string _folder;
	private CloudProjectFileSnapshot? _snapshot;
	/// <summary>
	/// The snapshot, folder and query last rendered; RefreshFolder skips rebuilding the list when
	/// all three are unchanged.
	/// </summary>
	private CloudProjectFileSnapshot? _renderedSnapshot;
	private string? _renderedFolder, _renderedQuery;

	public event Action<CloudProjectFileSource>? SourceRequested;
	public event Action<CloudProjectFileSnapshot, CloudProjectFile>? DownloadRequested;
	public event Action? CancelDownloadRequested;

	public ProjectFilesBrowser()
	{
		_sources = new ComboBox { Name = "ProjectFileSource", HorizontalAlignment = HorizontalAlignment.Stretch };
		_files = new ListBox { Name = "ProjectFiles", HorizontalAlignment = HorizontalAlignment.Stretch };
		_title = new TextBlock { Text = "Project files", FontSize = 18, FontWeight = FontWeight.SemiBold };
		_path = new TextBlock { Name = "ProjectFilePath", Text = "/", TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
		_note = new TextBlock { Name = "ProjectFilesStatus", TextWrapping = TextWrapping.Wrap, FontSize = 12 };
		_selectedFile = new TextBlock { Name = "ProjectSelectedFile", TextWrapping = TextWrapping.Wrap, FontSize = 12 };
		_up = UiIcons.QuietButton("Parent folder", UiIcon.ChevronLeft, true);
		_download = UiIcons.Button("Download file", UiIcon.Download);
		_cancel = UiIcons.QuietButton("Cancel download", UiIcon.Cancel, false);
		_filter = new TextBox { Name = "ProjectFileFilter", PlaceholderText = "Filter this folder" };
		_folder = string.Empty;
		Name = "ProjectFilesBrowser";
		var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto,Auto"), RowSpacing = 10, Margin = new(12, 0, 0, 0) };
		layout.Children.Add(_title);
		Add(layout, _sources, 1);
		var pathBar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8 };
		_up.Name = "ProjectFileParent";
		_up.Click += (_, _) =>
		{
			// Example: "docs/img/" trims to "docs/img", whose last slash is at 4, giving "docs/";
			// "docs/" trims to "docs", has no slash and returns to the root.
			var slash = _folder.TrimEnd('/').LastIndexOf('/');
			_folder = slash < 0 ? string.Empty : _folder[..(slash + 1)];
			// If clearing the filter raises TextChanged, the list renders there, and the render
			// cache makes the next call return early; otherwise the next call does the rendering.
			_filter.Text = string.Empty;
			RefreshFolder();
		};
		pathBar.Children.Add(_up);
		Grid.SetColumn(_path, 1);
		pathBar.Children.Add(_path);
		Add(layout, pathBar, 2);
		Add(layout, _filter, 3);
		_files.ItemTemplate = new FuncDataTemplate<ProjectFileBrowserEntry>((entry, _) => BuildEntry(entry));
		ScrollViewer.SetHorizontalScrollBarVisibility(_files, ScrollBarVisibility.Disabled);
		_files.DoubleTapped += (_, _) => OpenFolder();
		_files.AddHandler(KeyDownEvent, (_, args) =>
		{
			// Tunnel routing lets this handler see Enter before the list box handles the key
			// itself, but only for folders, so Enter on a file keeps its usual behaviour.
			if (args.Key is Key.Enter && _files.SelectedItem is ProjectFileBrowserEntry { IsFolder: true }) { OpenFolder(); args.Handled = true; }
		}, Avalonia.Interactivity.RoutingStrategies.Tunnel);
		_files.SelectionChanged += (_, _) => RefreshSelection();
		Add(layout, _files, 4);
		var fileActions = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 8 };
		fileActions.Children.Add(_selectedFile);
		_download.Name = "ProjectFileDownload";
		_download.Click += (_, _) =>
		{
			// Folders carry no file, and a second request is refused while a download is running.
			if (_snapshot is not null && _files.SelectedItem is ProjectFileBrowserEntry { File: { } file } && !_downloading)
				DownloadRequested?.Invoke(_snapshot, file);
		};
		Grid.SetColumn(_download, 1);
		fileActions.Children.Add(_download);
		_cancel.Name = "ProjectFileDownloadCancel";
		_cancel.IsVisible = false;
		_cancel.Click += (_, _) => CancelDownloadRequested?.Invoke();
		Grid.SetColumn(_cancel, 2);
		fileActions.Children.Add(_cancel);
		Add(layout, fileActions, 5);
		Add(layout, _note, 6);
		// Only a user's choice raises SourceRequested; selections made inside BindSources or Clear
		// are ignored through _binding.
		_sources.SelectionChanged += (_, _) => { if (!_binding && _sources.SelectedItem is CloudProjectFileSource source) SourceRequested?.Invoke(source); };
		_filter.TextChanged += (_, _) => RefreshFolder();
		AutomationProperties.SetName(_sources, "Project file source");
		AutomationProperties.SetName(_files, "Project folders and files");
		AutomationProperties.SetName(_filter, "Filter files in the current folder");
		Content = layout;
		// Starts the panel in its empty state with the default prompt.
		Clear();
	}

	public void Clear(string message = "Select a cloud project to browse its repository, releases and saved drafts.")
	{
		_binding = true;
		// The finally block resets the flag even if changing the items throws.
		try { _sources.ItemsSource = null; _sources.SelectedItem = null; } finally { _binding = false; }
		_title.Text = "Project files";
		ShowLoading(message);
	}

	public void ShowLoading(string message)
	{
		_snapshot = null;
		// Resetting the render cache means a later BindFiles renders even if it passes the same
		// snapshot object again.
		_renderedSnapshot = null;
		_folder = string.Empty;
		_files.ItemsSource = null;
		_path.Text = "/";
		_note.Text = message;
		_up.IsEnabled = false;
		RefreshSelection();
	}

	public CloudProjectFileSource? BindSources(CloudProject project, CloudProjectFileSources sources)
	{
		_title.Text = project.Name;
		_binding = true;
		try
		{
			_sources.ItemsSource = sources.Sources;
			// Picks the first source without raising SourceRequested; the caller reads that choice
			// from the return value instead.
			_sources.SelectedIndex = sources.Sources.Count > 0 ? 0 : -1;
		}
		finally { _binding = false; }
		_note.Text = sources.Sources.Count == 0 ? "No accessible file sources. Refresh the project to retry." :
			sources.DraftsUnavailable ? "Published releases · saved drafts are unavailable for this account." :
			"Select a release or saved draft to browse files.";
		return _sources.SelectedItem as CloudProjectFileSource;
	}

	public void BindFiles(CloudProjectFileSnapshot snapshot)
	{
		_snapshot = snapshot;
		_folder = string.Empty;
		// Any filter from the previous snapshot is dropped so the new listing starts unfiltered at
		// the root.
		_filter.Text = string.Empty;
		_note.Text = $"{snapshot.Source.DisplayName} · {snapshot.Files.Count} file(s) · saved cloud files";
		if (snapshot.UnsupportedEntries > 0)
			_note.Text += $" · {snapshot.UnsupportedEntries} unsupported entries omitted (links, submodules, unsafe names or files over 1 GiB).";
		RefreshFolder();
	}

	public void SetDownloading(bool downloading)
	{
		_downloading = downloading;
		_cancel.IsVisible = downloading;
		RefreshSelection();
	}

	private void OpenFolder()
	{
		if (_files.SelectedItem is not ProjectFileBrowserEntry { IsFolder: true } entry) return;
		_folder = entry.Path;
		_filter.Text = string.Empty;
		RefreshFolder();
	}

	private void RefreshFolder()
	{
		// Nothing is listed until BindFiles supplies a snapshot.
		if (_snapshot is null) return;
		var query = _filter.Text?.Trim() ?? string.Empty;
		if (ReferenceEquals(_snapshot, _renderedSnapshot) && _folder == _renderedFolder && query == _renderedQuery)
			return;
		_renderedSnapshot = _snapshot;
		_renderedFolder = _folder;
		_renderedQuery = query;
		var folders = new Dictionary<string, ProjectFileBrowserEntry>(StringComparer.Ordinal);
		var items = new List<ProjectFileBrowserEntry>();
		// Example with folder "docs/": "docs/img/a.png" leaves "img/a.png" and yields a folder
		// "img" with path "docs/img/"; "docs/readme.md" leaves "readme.md" and yields a file
		// entry.
		foreach (var file in _snapshot.Files.Where(file => file.FileName.StartsWith(_folder, StringComparison.Ordinal)))
		{
			var relative = file.FileName[_folder.Length..];
			var slash = relative.IndexOf('/');
			if (slash >= 0)
			{
				var name = relative[..slash];
				// Many files under the same subfolder give only one folder entry, because the
				// first one added is kept.
				folders.TryAdd(name, new(name, _folder + name + "/", true));
			}
			else items.Add(new(relative, file.FileName, false, file));
		}
		// The filter matches names in the current folder only, ignoring case; folders sort before
		// files, and each group is sorted by name ignoring case.
		_files.ItemsSource = folders.Values.Concat(items)
			.Where(entry => entry.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
			.OrderByDescending(entry => entry.IsFolder).ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase).ToArray();
		// Clearing the selection after each rebuild keeps the download button and file details
		// from pointing at an entry that is no longer listed.
		_files.SelectedItem = null;
		_path.Text = "/" + _folder;
		_up.IsEnabled = _folder.Length > 0;
		RefreshSelection();
	}

	private void RefreshSelection()
	{
		var file = (_files.SelectedItem as ProjectFileBrowserEntry)?.File;
		// Download stays disabled for folders, when nothing is selected and while a download is in
		// progress.
		_download.IsEnabled = file is not null && !_downloading;
		_selectedFile.Text = file is null ? "Select a file to download." :
			$"{file.FileName}\n{file.FileSize:N0} bytes · {file.ContentType}";
	}

	private static Control BuildEntry(ProjectFileBrowserEntry? entry)
	{
		var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10, Margin = new(6, 8) };
		// A null entry renders as an empty row.
		if (entry is null) return grid;
		grid.Children.Add(UiIcons.Icon(entry.IsFolder ? UiIcon.Folder : UiIcon.Task));
		var name = new TextBlock { Text = entry.Name, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
		Grid.SetColumn(name, 1);
		grid.Children.Add(name);
		// Files show their byte count with thousands separators, and folders show the word
		// "Folder".
		var size = new TextBlock { Text = entry.File is { } f ? $"{f.FileSize:N0} B" : "Folder", FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
		Grid.SetColumn(size, 2);
		grid.Children.Add(size);
		return grid;
	}

	private static void Add(Grid panel, Control control, int row)
	{
		Grid.SetRow(control, row);
		panel.Children.Add(control);
	}
}
