/*
 * Keeps checklist definitions as JSON files: project copies under each project folder, versioned
 * library files in a user folder and in configured organization folders, and a bundled general
 * library. Each file is read with a size limit, then parsed and hashed, and that content hash is
 * both its identity for provenance (Source.Sha256) and the token for optimistic concurrency
 * (expectedHash). Importing or updating writes the library bytes as a .sources snapshot and then
 * saves a project-scoped copy whose Source names that library version. The shared
 * _sourceDefinitions cache, filled by loads, listings, imports and saves, lets PreviewUpdate tell
 * whether a project copy was edited locally. Every write goes through AtomicWriteAsync, which
 * locks, compares hashes, writes a temporary file and moves it into place.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace TorlaVo.KiCad.Core.Checklists;

public sealed class ChecklistStore
{
	public string UserLibraryDirectory { get; }
	/// <summary>
	/// Full paths with duplicates removed, in the order they were configured; ListLibrariesAsync
	/// scans them in this order.
	/// </summary>
	private readonly string[] _organizationDirectories;
	public IReadOnlyList<string> OrganizationLibraryDirectories => _organizationDirectories;
	/// <summary>
	/// Maps a content hash to the library definition parsed from those bytes. PreviewUpdate reads
	/// it to detect local edits. Entries are added but never removed, so results depend on which
	/// libraries and projects were loaded earlier in this instance.
	/// </summary>
	private readonly ConcurrentDictionary<string, ChecklistDefinition> _sourceDefinitions = new(StringComparer.Ordinal);

	public ChecklistStore(string? userLibraryDirectory = null, IEnumerable<string>? organizationLibraryDirectories = null)
	{
		UserLibraryDirectory = Path.GetFullPath(userLibraryDirectory ?? Path.Combine(Settings.DirectoryPath, "checklist-library", "user"));
		// PathComparer ignores case on Windows, so "C:\Org" and "c:\org" count as one folder there
		// and as two elsewhere.
		_organizationDirectories = (organizationLibraryDirectories ?? Array.Empty<string>()).Select(Path.GetFullPath).Distinct(PathComparer).ToArray();
		var general = GeneralChecklist.GetLibrary();
		// Seeding the bundled library lets copies imported from it be checked for local edits
		// before any listing has run.
		_sourceDefinitions[general.ContentHash] = general.Definition;
	}

	public async Task<IReadOnlyList<StoredChecklist>> LoadProjectAsync(string projectFolder, CancellationToken cancellationToken = default)
	{
		var directory = ProjectDirectory(projectFolder);
		if (!Directory.Exists(directory)) return Array.Empty<StoredChecklist>();
		var results = new List<StoredChecklist>();
		var ids = new HashSet<string>(StringComparer.Ordinal);
		// Ordinal ordering makes the result order stable and decides which of two duplicate files
		// is reported.
		foreach (var file in Directory.EnumerateFiles(directory, "*.json").Order(StringComparer.Ordinal))
		{
			cancellationToken.ThrowIfCancellationRequested();
			// One unreadable or invalid file fails the whole load rather than being skipped.
			var stored = await LoadFileAsync(file, false, cancellationToken).ConfigureAwait(false);
			if (stored.Definition.Scope != "project") throw new ChecklistValidationException(file + ": project checklist scope must be project.");
			if (!ids.Add(stored.Definition.Id)) throw new ChecklistValidationException(file + ": duplicate project checklist id.");
			results.Add(stored);
			// Reloads the source snapshot into the cache so a later PreviewUpdate can compare
			// against the original library.
			await CacheProjectSourceAsync(directory, stored.Definition.Source, cancellationToken).ConfigureAwait(false);
		}
		return results;
	}

	public async Task<StoredChecklist> SaveProjectAsync(string projectFolder, ChecklistDefinition definition, string? expectedHash = null, CancellationToken cancellationToken = default)
	{
		ChecklistValidator.ThrowIfInvalid(definition);
		if (definition.Scope != "project") throw new ChecklistValidationException("Project files must have project scope.");
		var directory = ProjectDirectory(projectFolder);
		// Default target is <id>.json, but an existing file that already holds this id wins,
		// whatever its name.
		var path = Files.Within(directory, definition.Id + ".json");
		var matchingFiles = 0;
		if (Directory.Exists(directory))
			foreach (var existing in Directory.EnumerateFiles(directory, "*.json"))
			{
				var stored = await LoadFileAsync(existing, false, cancellationToken).ConfigureAwait(false);
				if (stored.Definition.Id == definition.Id && ++matchingFiles > 1)
					// Two different relative filenames can both contain JSON-escaped
					// variants of one id. Never guess which one to overwrite.
					throw new ChecklistValidationException("The project has duplicate checklist files for " + definition.Id + ".");
				if (stored.Definition.Id == definition.Id) path = existing;
			}
		var bytes = ChecklistJson.SerializeBytes(definition);
		// A null expectedHash means the file must not exist yet; to overwrite, pass the hash
		// returned by the last load or save.
		await AtomicWriteAsync(path, bytes, expectedHash, immutableVersion: false, cancellationToken).ConfigureAwait(false);
		// The returned hash is the one to pass as expectedHash on the next save.
		return new StoredChecklist(definition, ChecklistJson.Hash(bytes), path, false);
	}

	public async Task<IReadOnlyList<StoredChecklist>> ListLibrariesAsync(CancellationToken cancellationToken = default)
	{
		// The bundled library is always listed first, even when no library folder exists.
		var libraries = new List<StoredChecklist> { GeneralChecklist.GetLibrary() };
		await AddLibrariesAsync(UserLibraryDirectory, "user", libraries, cancellationToken).ConfigureAwait(false);
		foreach (var organization in _organizationDirectories)
			await AddLibrariesAsync(organization, "organization", libraries, cancellationToken).ConfigureAwait(false);
		// The same scope, id and version with different bytes is an error; for example, two
		// user/drc/1.0.0 files that differ in one check title.
		var ambiguous = libraries.GroupBy(item => (item.Definition.Scope, item.Definition.Id, item.Definition.Version))
			.FirstOrDefault(group => group.Select(item => item.ContentHash).Distinct(StringComparer.Ordinal).Count() > 1);
		if (ambiguous != null) throw new ChecklistValidationException($"Ambiguous library version: {ambiguous.Key.Scope}/{ambiguous.Key.Id}/{ambiguous.Key.Version}.");
		// Byte-identical copies collapse to one entry. Versions sort as ordinal strings, so
		// "1.10.0" comes before "1.9.0".
		return libraries.DistinctBy(item => (item.Definition.Scope, item.Definition.Id, item.Definition.Version, item.ContentHash))
			.OrderBy(item => item.Definition.Scope, StringComparer.Ordinal)
			.ThenBy(item => item.Definition.Title, StringComparer.Ordinal)
			.ThenBy(item => item.Definition.Version, StringComparer.Ordinal)
			.ToArray();
	}

	public async Task<StoredChecklist> ImportToProjectAsync(string projectFolder, StoredChecklist library, string? expectedHash = null, CancellationToken cancellationToken = default)
	{
		// Re-reads the library and fails if its bytes or definition no longer match the listed
		// entry.
		var bytes = await ReadLibraryBytesAsync(library, cancellationToken).ConfigureAwait(false);
		var definition = ChecklistJson.Parse(bytes);
		ValidateLibraryScope(definition);
		// Built before Scope is rewritten, so Source records the library's own scope, id, version
		// and hash.
		var source = SourceFor(definition, library.ContentHash);
		_sourceDefinitions[library.ContentHash] = definition;
		// Keep the exact selected library version; update preview must not
		// recompare a source snapshot to whatever the live file currently says.
		await AtomicWriteAsync(Files.Within(ProjectDirectory(projectFolder), Path.Combine(".sources", library.ContentHash + ".json")), bytes, null, true, cancellationToken).ConfigureAwait(false);
		// The project copy keeps the library id, so it replaces any project checklist with that
		// id, subject to expectedHash.
		var copy = definition with { Scope = "project", Source = source };
		return await SaveProjectAsync(projectFolder, copy, expectedHash, cancellationToken).ConfigureAwait(false);
	}

	public async Task<StoredChecklist> SaveLibraryAsync(ChecklistDefinition definition, string? expectedHash = null, string? organizationDirectory = null, CancellationToken cancellationToken = default)
	{
		ChecklistValidator.ThrowIfInvalid(definition);
		// Organization saves must name a folder that matches one of the configured folders; global
		// scope cannot be saved.
		var root = definition.Scope switch
		{
			"user" => UserLibraryDirectory,
			"organization" when organizationDirectory != null && _organizationDirectories.Any(item => Files.SamePath(item, organizationDirectory)) => Path.GetFullPath(organizationDirectory),
			"organization" => throw new ChecklistValidationException("Choose a configured organization library folder before saving."),
			_ => throw new ChecklistValidationException("Bundled global libraries are read only. Save a versioned user or organization copy."),
		};
		// For example, id "drc" at version "1.0.0" is written to <root>/drc/1.0.0.json.
		var path = Files.Within(root, Path.Combine(definition.Id, definition.Version + ".json"));
		var bytes = ChecklistJson.SerializeBytes(definition);
		// Immutable: rewriting identical bytes is a no-op, and changed content at an existing
		// version is rejected.
		await AtomicWriteAsync(path, bytes, expectedHash, true, cancellationToken).ConfigureAwait(false);
		var hash = ChecklistJson.Hash(bytes);
		_sourceDefinitions[hash] = definition;
		return new StoredChecklist(definition, hash, path, false);
	}

	public async Task<StoredChecklist> ApplyUpdateAsync(string projectFolder, ChecklistUpdatePreview preview, CancellationToken cancellationToken = default)
	{
		var bytes = await ReadLibraryBytesAsync(preview.Library, cancellationToken).ConfigureAwait(false);
		var parsed = ChecklistJson.Parse(bytes);
		// Rebuilds the replacement exactly as PreviewUpdate did; a hash mismatch means the library
		// file changed after the preview.
		var definition = parsed with { Id = preview.Project.Definition.Id, Scope = "project", Source = SourceFor(parsed, preview.Library.ContentHash) };
		if (ChecklistJson.Hash(definition) != ChecklistJson.Hash(preview.Replacement))
			throw new ChecklistConflictException(preview.Library.FilePath);
		_sourceDefinitions[preview.Library.ContentHash] = parsed;
		await AtomicWriteAsync(Files.Within(ProjectDirectory(projectFolder), Path.Combine(".sources", preview.Library.ContentHash + ".json")), bytes, null, true, cancellationToken).ConfigureAwait(false);
		// The project's hash from preview time is the expected hash, so edits to the project made
		// since the preview raise a conflict.
		return await SaveProjectAsync(projectFolder, definition, preview.Project.ContentHash, cancellationToken).ConfigureAwait(false);
	}

	public ChecklistUpdatePreview PreviewUpdate(StoredChecklist project, StoredChecklist replacementLibrary)
	{
		if (project.Definition.Scope != "project")
			throw new ChecklistValidationException("Only a project checklist can be updated.");
		ValidateLibraryScope(replacementLibrary.Definition);
		ChecklistValidator.ThrowIfInvalid(replacementLibrary.Definition);
		if (!ChecklistValidator.IsSha256(replacementLibrary.ContentHash))
			throw new ChecklistValidationException("The selected library has invalid source provenance.");
		var source = project.Definition.Source;
		// The version may differ, but the library id and scope must match the project's recorded
		// source.
		if (source is null || source.Id != replacementLibrary.Definition.Id || source.Scope != replacementLibrary.Definition.Scope)
			throw new ChecklistValidationException("Select a new version of the same source library to update this project checklist.");
		var replacement = replacementLibrary.Definition with
		{
			Id = project.Definition.Id,
			Scope = "project",
			Source = SourceFor(replacementLibrary.Definition, replacementLibrary.ContentHash),
		};
		var existing = project.Definition.Checks.ToDictionary(check => check.Id, StringComparer.Ordinal);
		var incoming = replacementLibrary.Definition.Checks.ToDictionary(check => check.Id, StringComparer.Ordinal);
		var changes = new List<ChecklistChange>();
		// Checks are matched by id: missing from the library is "removed", differing serialized
		// JSON is "changed", and new ids from the library are "added".
		foreach (var check in project.Definition.Checks)
		{
			if (!incoming.TryGetValue(check.Id, out var replacementCheck)) changes.Add(new ChecklistChange(check.Id, "removed", check.Title));
			else if (JsonSerializer.Serialize(check, ChecklistJson.Options) != JsonSerializer.Serialize(replacementCheck, ChecklistJson.Options)) changes.Add(new ChecklistChange(check.Id, "changed", replacementCheck.Title));
		}
		foreach (var check in replacementLibrary.Definition.Checks)
			if (!existing.ContainsKey(check.Id)) changes.Add(new ChecklistChange(check.Id, "added", check.Title));
		// Restores the original's id, scope and source, then compares hashes; an edited check
		// title gives a different hash, and an unknown source also counts as a local edit.
		var localEdits = !_sourceDefinitions.TryGetValue(source.Sha256, out var original) || ChecklistJson.Hash(project.Definition with { Id = original.Id, Scope = original.Scope, Source = original.Source }) != ChecklistJson.Hash(original);
		return new ChecklistUpdatePreview(project, replacementLibrary, replacement, changes, localEdits);
	}

	private async Task AddLibrariesAsync(string directory, string scope, List<StoredChecklist> libraries, CancellationToken cancellationToken)
	{
		if (!Directory.Exists(directory)) return;
		Files.Within(directory, "_path_check");
		// Recurses into subfolders such as <id>/<version>.json but skips reparse points.
		foreach (var file in Directory.EnumerateFiles(directory, "*.json", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint }))
		{
			var stored = await LoadFileAsync(file, false, cancellationToken).ConfigureAwait(false);
			// A file's scope must match the role of the folder it was found in.
			if (stored.Definition.Scope != scope) throw new ChecklistValidationException(file + ": library scope must be " + scope + ".");
			_sourceDefinitions[stored.ContentHash] = stored.Definition;
			libraries.Add(stored);
		}
	}

	private async Task CacheProjectSourceAsync(string directory, ChecklistSource? source, CancellationToken cancellationToken)
	{
		// Nothing to do without a source record or when that hash is already cached.
		if (source == null || _sourceDefinitions.ContainsKey(source.Sha256)) return;
		var snapshot = Files.Within(directory, Path.Combine(".sources", source.Sha256 + ".json"));
		if (!File.Exists(snapshot)) return;
		try
		{
			var stored = await LoadFileAsync(snapshot, true, cancellationToken).ConfigureAwait(false);
			// A snapshot is trusted only if its hash and id, version and scope all match the
			// project's source record.
			if (stored.ContentHash == source.Sha256 && stored.Definition.Id == source.Id && stored.Definition.Version == source.Version && stored.Definition.Scope == source.Scope)
				_sourceDefinitions[stored.ContentHash] = stored.Definition;
		}
		catch (Exception ex) when (ex is IOException || ex is ChecklistValidationException) { }
	}

	private static async Task<StoredChecklist> LoadFileAsync(string path, bool readOnly, CancellationToken cancellationToken)
	{
		var bytes = await ReadBytesAsync(path, cancellationToken).ConfigureAwait(false);
		// Each validation error is prefixed with the file path so the caller can tell which file
		// failed.
		try { return new StoredChecklist(ChecklistJson.Parse(bytes), ChecklistJson.Hash(bytes), path, readOnly); }
		catch (ChecklistValidationException ex) { throw new ChecklistValidationException(ex.Errors.Select(error => path + ": " + error).ToArray()); }
	}

	private static async Task<byte[]> ReadLibraryBytesAsync(StoredChecklist library, CancellationToken cancellationToken)
	{
		// Bundled global libraries are embedded in the audited binary. Do not
		// trust a mutable/copied disk path on restored or portable installs.
		var bytes = library.IsReadOnly && library.FilePath == GeneralChecklist.GetLibrary().FilePath
			? GeneralChecklist.GetSourceBytes()
			: await ReadBytesAsync(library.FilePath, cancellationToken).ConfigureAwait(false);
		// Two checks: the raw bytes must hash to the recorded content hash, and the parsed
		// definition must match the in-memory one.
		if (ChecklistJson.Hash(bytes) != library.ContentHash || ChecklistJson.Hash(ChecklistJson.Parse(bytes)) != ChecklistJson.Hash(library.Definition))
			throw new ChecklistConflictException(library.FilePath);
		return bytes;
	}

	private static async Task<byte[]> ReadBytesAsync(string path, CancellationToken cancellationToken)
	{
		if (Files.IsLink(path)) throw new IOException("Linked checklist files are not supported: " + path);
		// The size is checked before and after reading because the file can grow in between; the
		// limit is 1,048,576 bytes.
		if (new FileInfo(path).Length > 1024 * 1024) throw new ChecklistValidationException(path + ": checklist exceeds the 1 MiB limit.");
		var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
		if (bytes.Length > 1024 * 1024) throw new ChecklistValidationException(path + ": checklist exceeds the 1 MiB limit.");
		return bytes;
	}

	private static async Task AtomicWriteAsync(string path, byte[] bytes, string? expectedHash, bool immutableVersion, CancellationToken cancellationToken)
	{
		if (expectedHash != null && !ChecklistValidator.IsSha256(expectedHash)) throw new ChecklistValidationException("expectedHash must be a SHA-256 returned by the store.");
		var parent = Path.GetDirectoryName(path)!;
		Directory.CreateDirectory(parent);
		Files.Within(parent, Path.GetFileName(path));
		// The lock file lives beside the target and is held until the method returns, across the
		// hash checks and the move.
		await using var writeLock = await AcquireLockAsync(Files.Within(parent, Path.GetFileName(path) + ".lock"), cancellationToken).ConfigureAwait(false);
		// null when the target does not exist, so a null expectedHash matches only a missing file.
		var current = File.Exists(path) ? ChecklistJson.Hash(await ReadBytesAsync(path, cancellationToken).ConfigureAwait(false)) : null;
		var desired = ChecklistJson.Hash(bytes);
		// Immutable target with identical bytes: return without writing, unless the caller
		// expected a different hash.
		if (immutableVersion && current == desired) { if (expectedHash != null && current != expectedHash) throw new ChecklistConflictException(path); return; }
		// Immutable target with different bytes: a stale expectedHash reports a conflict;
		// otherwise the version must be raised.
		if (immutableVersion && current != null) { if (expectedHash != null && current != expectedHash) throw new ChecklistConflictException(path); throw new ChecklistValidationException("This library version is immutable. Increase version (for example from 1.0.0 to 1.0.1) before saving changed checks."); }
		// Reached for mutable files and for new immutable ones; the caller's expectation must
		// equal the current hash exactly.
		if (current != expectedHash) throw new ChecklistConflictException(path);
		// A unique temporary name beside the target, so the final move stays in the same folder.
		var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous | FileOptions.WriteThrough))
			{
				await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
				await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
				// Forces the bytes to disk before the move, so the replaced file is not swapped
				// for unflushed data.
				stream.Flush(flushToDisk: true);
			}
			cancellationToken.ThrowIfCancellationRequested();
			// Re-hashes the target just before the move, because a writer that skips the lock
			// could have changed it meanwhile.
			var latest = File.Exists(path) ? ChecklistJson.Hash(await ReadBytesAsync(path, cancellationToken).ConfigureAwait(false)) : null;
			if (latest != current) throw new ChecklistConflictException(path);
			// Overwrite is allowed only if the file existed earlier; if it appeared meanwhile, the
			// move fails instead of replacing it.
			File.Move(temporary, path, current != null);
		}
		finally { if (File.Exists(temporary)) File.Delete(temporary); }
	}

	private static async Task<FileStream> AcquireLockAsync(string path, CancellationToken cancellationToken)
	{
		// Retries every 25 ms for up to 5 seconds; after the deadline the IOException is no longer
		// caught and propagates.
		var deadline = DateTime.UtcNow.AddSeconds(5);
		for (;;)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// FileShare.None makes the open exclusive, and that is the lock; the lock file itself
			// is left in place after use.
			try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.None); }
			catch (IOException) when (DateTime.UtcNow < deadline) { await Task.Delay(25, cancellationToken).ConfigureAwait(false); }
		}
	}

	private static ChecklistSource SourceFor(ChecklistDefinition definition, string hash) => new() { Scope = definition.Scope, Id = definition.Id, Version = definition.Version, Sha256 = hash };

	private static void ValidateLibraryScope(ChecklistDefinition definition)
	{
		// Project scope is excluded, so a project copy cannot be imported or used as an update
		// source.
		if (definition.Scope is not ("global" or "organization" or "user"))
			throw new ChecklistValidationException("Choose a global, organization, or user library.");
	}

	private static string ProjectDirectory(string projectFolder)
	{
		if (!Directory.Exists(projectFolder)) throw new DirectoryNotFoundException("The saved project folder does not exist: " + projectFolder);
		// Every project checklist lives under .torlavo/checklists inside the project folder.
		return Files.Within(Path.GetFullPath(projectFolder), Path.Combine(".torlavo", "checklists"));
	}

	/// <summary>
	/// Used to remove duplicate organization folders.
	/// </summary>
	private static StringComparer PathComparer => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
}
