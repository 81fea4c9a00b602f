/*
 * Works out whether the running executable sits in KiCad's package-manager layout and, if so,
 * replaces that installed package with a validated newer archive, rolling back on failure.
 * DiscoverInstallation builds an installation record holding the registry hash and file-tree
 * fingerprints. RequireCurrent re-runs discovery between steps and stops as soon as that record no
 * longer matches. PrepareAndLaunchAsync copies the running binaries and the archive into a new
 * staging folder, writes a request and a status file, and starts the copy as a helper. The helper
 * (RunHelperAsync, then InstallAsync) takes file locks, waits for KiCad to close, extracts the
 * archive, swaps the directories and replaces the registry. Every step reports progress through
 * status files that ReadInstallStatusAsync collects.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorlaVo.KiCad.Core;

/// <summary>Installs a one-Add-in package only after verification, safe staging, and rollback are available.</summary>
public sealed class AddInUpdateInstaller
{
    /// <summary>
    /// Required name of the bin folder's parent; also used as the folder name under
    /// 3rdparty/resources.
    /// </summary>
    private const string PackageDirectory = "com_torlavo_kicad";
    private const string Executable = "TorlaVoKiCADPlugin.exe";
    /// <summary>
    /// Written by PrepareAndLaunchAsync into the staging folder; InstallAsync refuses a request
    /// file with any other name.
    /// </summary>
    private const string RequestFile = "install-request.json";
    /// <summary>
    /// One status file per staging folder; ReadInstallStatusAsync reads it from the staging root
    /// and from each first-level subfolder.
    /// </summary>
    private const string StatusFile = "install-status.json";
    private readonly IAddInInstallerProcessHost _processHost;
    private readonly IAddInInstallerFileOperations _files;
    /// <summary>
    /// Maps a kicad.exe path to its product version string, or null when it cannot be read;
    /// KnownKiCadVersion calls it.
    /// </summary>
    private readonly Func<string, string?> _kiCadProductVersionReader;

    /// <summary>
    /// The public constructor reads the product version from the executable's file version
    /// metadata.
    /// </summary>
    public AddInUpdateInstaller(
        IAddInInstallerProcessHost? processHost = null,
        IAddInInstallerFileOperations? fileOperations = null)
        : this(processHost, fileOperations, ReadKiCadProductVersion)
    {
    }

    internal AddInUpdateInstaller(
        IAddInInstallerProcessHost? processHost,
        IAddInInstallerFileOperations? fileOperations,
        Func<string, string?> kiCadProductVersionReader)
    {
        // Null arguments fall back to the real process and file-system implementations defined at
        // the end of this class.
        _processHost = processHost ?? new SystemProcessHost();
        _files = fileOperations ?? new SystemFileOperations();
        _kiCadProductVersionReader = kiCadProductVersionReader;
    }

    /// <summary>
    /// Returns an availability whose Installation is null, with a manual-install reason, whenever
    /// any layout, registration, version or fingerprint check fails. On success the record also
    /// carries hashes, so a later RequireCurrent comparison notices any change.
    /// </summary>
    public AddInInstallAvailability DiscoverInstallation(string baseDirectory, string runningVersion, string? settingsDirectory = null)
    {
        try
        {
            // Non-Windows hosts are sent to manual installation before any path is touched.
            if (!OperatingSystem.IsWindows()) return Manual("Automatic installation is currently available for Windows only.");
            // Trimming the separator keeps DirectoryInfo.Name as "bin" for an input such as
            // "...\bin\"; without it the name would be empty.
            var full = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar);
            var bin = new DirectoryInfo(full);
            var packageDirectory = bin.Parent;      // com_torlavo_kicad
            var categoryDirectory = packageDirectory?.Parent; // plugins
            var This3rdPartyDirectory = categoryDirectory?.Parent; // 3rdparty
            var versionDirectory = This3rdPartyDirectory?.Parent; // x.y
            // Only the PCM layout <x.y>/3rdparty/plugins/com_torlavo_kicad/bin qualifies; a
            // folder name like 9.0.1 fails because Build must be -1, so only two-part versions
            // pass.
            if (bin.Name != "bin" || packageDirectory?.Name != PackageDirectory || categoryDirectory?.Name != "plugins" ||
                This3rdPartyDirectory?.Name != "3rdparty" || versionDirectory is null ||
                !Version.TryParse(versionDirectory.Name, out var directoryVersion) || directoryVersion.Build != -1)
                return Manual("This is a development or manually copied installation.");
            // Example: a version folder "9.0" resolves to %APPDATA%\kicad\9.0 unless a settings
            // directory is passed in, as RequireCurrent does.
            var resolvedSettingsDirectory = settingsDirectory ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "kicad", versionDirectory.Name);
            var registry = Path.Combine(resolvedSettingsDirectory, "installed_packages.json");
            // Resources live at 3rdparty/resources/<package folder>, beside the plugins folder.
            var resources = Path.Combine(This3rdPartyDirectory.FullName, "resources", PackageDirectory);
            if (!Directory.Exists(resources) || !File.Exists(Path.Combine(full, Executable)))
                return Manual("The installed package folders are incomplete.");
            // If these path checks throw one of the filtered exception types, discovery ends with
            // the generic manual reason in the catch block.
            AddInInstallationPaths.RequireSafePcmPath(registry);
            AddInInstallationPaths.RequireSafePcmPath(resources);

            // plugin.json sits one level above bin. Reading it with installed: true applies the
            // path checks and the 1 MiB cap in ReadBytes.
            using var plugin = JsonDocument.Parse(ReadText(Path.Combine(packageDirectory.FullName, "plugin.json"), installed: true));
            AddInReleaseClient.RequireUniqueProperties(plugin.RootElement);
            // GetProperty throws KeyNotFoundException on a missing property and GetString throws
            // InvalidOperationException on a non-string; both end in the catch below. Each listed
            // action must point at the bin executable.
            if (plugin.RootElement.GetProperty("identifier").GetString() != "com.torlavo.kicad" ||
                plugin.RootElement.GetProperty("runtime").GetProperty("type").GetString() != "exec" ||
                plugin.RootElement.GetProperty("actions").EnumerateArray().Any(action =>
                    action.GetProperty("entrypoint").GetString() != "bin/TorlaVoKiCADPlugin.exe"))
                return Manual("The running folder does not match the TorlaVo package registration.");

            // The raw registry bytes are kept so their hash can go into the installation record.
            var registryBytes = ReadBytes(registry, installed: true);
            // MatchingEntry throws unless exactly one registry entry carries the package
            // identifier.
            var entry = MatchingEntry(ParseObject(registryBytes));
            var registeredVersion = entry["current_version"]?.GetValue<string>();
            // Build metadata after '+' is dropped from the running version, so "1.4.0+abc"
            // compares as "1.4.0". The registered version must also appear in the entry's versions
            // list.
            if (registeredVersion is null ||
                AddInReleaseClient.ParseVersion(registeredVersion) != AddInReleaseClient.ParseVersion(runningVersion.Split('+')[0]) ||
                entry["package"]?["versions"] is not JsonArray versions || !versions.Any(version =>
                    version?["version"]?.GetValue<string>() == registeredVersion))
                return Manual("The running version does not match KiCad's installed package record.");

            // Null when kicad.exe is missing, unreadable or reports a different major.minor than
            // the folder.
            var kiCadProductVersion = KnownKiCadVersion(versionDirectory.Name);
            if (kiCadProductVersion is null)
                return Manual("The installed KiCad version could not be confirmed. Automatic installation requires its complete version.");

            // Fingerprint throws when user design or settings files are inside the tree, and that
            // also ends in the manual result. The two digests let RequireCurrent notice any file
            // added, removed or changed later.
            var pluginDigest = Fingerprint(packageDirectory.FullName);
            var resourceDigest = Fingerprint(resources);
            return new AddInInstallAvailability(
                new AddInInstallation(full, packageDirectory.FullName, resources, registry,
                    registeredVersion, versionDirectory.Name, kiCadProductVersion, Hash(registryBytes), pluginDigest, resourceDigest),
                "Installation is available after closing all KiCad and Companion windows.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or
            InvalidOperationException or KeyNotFoundException or PluginException or ArgumentException)
        {
            return Manual("This installation could not be safely matched to KiCad's package registration.");
        }
    }

    /// <summary>
    /// Runs on the thread pool. Checks the request and the live installation, stages a helper copy
    /// and the archive, then launches the helper and returns the request and status paths for
    /// polling.
    /// </summary>
    public async Task<AddInInstallLaunch> PrepareAndLaunchAsync(
        VerifiedAddInPackage package, AddInInstallation installation, AddInReleaseClient client, string stagingDirectory,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(installation);
        ArgumentNullException.ThrowIfNull(client);
        return await Task.Run(async () =>
        {
            // The package must come from the same origin as the client, target win-x64 and be
            // newer than the installed version.
            if (package.WebOrigin != client.WebOrigin || package.Release.Platform != "win-x64" ||
                !AddInReleaseClient.IsNewerThan(package.Release, installation.Version))
                throw new PluginException("Check for a newer Windows update on the selected connection before installing.");
            // Re-runs discovery with the stored values and throws if anything changed since the
            // installation record was made.
            RequireCurrent(installation);
            RequireCompatible(installation, package.Release);
            var parent = Path.GetDirectoryName(Path.GetFullPath(stagingDirectory));
            if (parent is not null)
            {
                var pending = await ReadInstallStatusAsync(parent, cancellationToken).ConfigureAwait(false);
                // recoveryRequired blocks as well; completed, failed, cancelled and rolledBack do
                // not.
                if (pending?.State is "preparing" or "waiting" or "installing" or "recoveryRequired")
                    throw new PluginException("An installer is already pending or needs recovery. Read its update status before starting another installation.");
            }
            // The original archive is validated first to get the expanded size for the space
            // check.
            var inspection = await AddInPackageValidator.ValidateAsync(package.ArchivePath, package.Release, cancellationToken).ConfigureAwait(false);
            var stage = Path.GetFullPath(stagingDirectory);
            // The staging folder may neither contain nor sit inside either installed folder.
            RequireOutside(stage, installation.PluginDirectory); RequireOutside(stage, installation.ResourcesDirectory);
            AddInPackageValidator.RequireNoReparsePoints(stage);
            // An existing folder or file is never reused as a staging folder.
            if (Directory.Exists(stage) || File.Exists(stage)) throw new PluginException("Use a new update staging folder; existing files will be preserved.");
            // Room for the expanded content plus the copied archive; RequireSpace adds a 16 MiB
            // margin.
            RequireSpace(stage, inspection.ExpandedBytes + package.Release.SizeBytes);
            Directory.CreateDirectory(stage);
            var statusPath = Path.Combine(stage, StatusFile);
            // Written right after the folder exists, so an interrupted preparation is visible as
            // "preparing" and is reported as failed once it is 15 minutes stale.
            WriteStatus(statusPath, new AddInInstallStatus("preparing", package.Release.Version, "Preparing the installer.", DateTimeOffset.UtcNow, false, false));
            try
            {
                var helperDirectory = Path.Combine(stage, "helper");
                // The helper runs from this copy; InstallAsync refuses to run unless the process
                // base directory is this helper folder.
                await CopyTreeAsync(installation.BaseDirectory, helperDirectory, cancellationToken).ConfigureAwait(false);
                await CopyFileAsync(package.ArchivePath, Path.Combine(stage, "package.zip"), cancellationToken, installed: false).ConfigureAwait(false);
                // The copy is validated again because the helper installs from the copy, not from
                // the original archive.
                await AddInPackageValidator.ValidateAsync(Path.Combine(stage, "package.zip"), package.Release, cancellationToken).ConfigureAwait(false);
                RequireCurrent(installation);
                // Asks the server again that the release is still active just before the request
                // is committed.
                await client.EnsureActiveReleaseAsync(package.Release, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                // Schema version 1 is the only one InstallAsync accepts. The fresh intent id later
                // names the transaction folder and the registry temp and backup files.
                var request = new InstallRequest(1, Guid.NewGuid(), installation, package.Release, client.WebOrigin);
                var requestPath = Path.Combine(stage, RequestFile);
                // The request file is written only after every check passed; InstallAsync fails if
                // it or package.zip is absent.
                await File.WriteAllBytesAsync(requestPath, JsonSerializer.SerializeToUtf8Bytes(request, AddInReleaseClient.Json), cancellationToken).ConfigureAwait(false);
                WriteStatus(statusPath, new AddInInstallStatus("waiting", package.Release.Version,
                    "Close all KiCad and Companion windows. The installer waits without closing programs for you.", DateTimeOffset.UtcNow, false, false));
                // Started as a separate process; the returned paths let the caller follow its
                // status file.
                _processHost.LaunchInstaller(Path.Combine(helperDirectory, Executable), requestPath);
                return new AddInInstallLaunch(requestPath, statusPath);
            }
            catch
            {
                WriteStatus(statusPath, new AddInInstallStatus("failed", package.Release.Version,
                    "The installer could not be prepared. The installed package was left unchanged.", DateTimeOffset.UtcNow, false, false));
                throw;
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Helper entry point. Builds an installer with the default product-version reader and runs
    /// InstallAsync on the thread pool. updateHandler is used only for the release client's
    /// active-release check.
    /// </summary>
    public static async Task<AddInInstallResult> RunHelperAsync(
        string requestPath, IAddInInstallerProcessHost? processHost = null, CancellationToken cancellationToken = default,
        IAddInInstallerFileOperations? fileOperations = null, HttpMessageHandler? updateHandler = null)
    {
        var installer = new AddInUpdateInstaller(processHost, fileOperations);
        return await Task.Run(() => installer.InstallAsync(requestPath, updateHandler, cancellationToken), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Reads the newest Companion install status in the trusted update staging folder.</summary>
    public static async Task<AddInInstallStatus?> ReadInstallStatusAsync(string stagingRoot, CancellationToken cancellationToken = default)
    {
        // Returns the most recent active status (preparing, waiting, installing, recoveryRequired)
        // if one exists, otherwise the most recent status of any state, or null when the root is
        // missing or holds no valid file.
        return await Task.Run(() =>
        {
            var root = Path.GetFullPath(stagingRoot);
            // The reparse check runs before the existence check, so a linked root is rejected
            // rather than read.
            AddInPackageValidator.RequireNoReparsePoints(root);
            if (!Directory.Exists(root)) return null;

            var files = new List<string>();
            var currentStatus = Path.Combine(root, StatusFile);
            if (File.Exists(currentStatus)) files.Add(currentStatus);
            // A user may choose any untouched folder for the next installation. Keep status
            // discovery bounded, but ignore unrelated folders so they cannot hide an active update.
            const int maximumPreservedAttempts = 1000;
            // Take stops enumeration at 1001 entries, so a huge folder is not listed in full
            // before it is rejected.
            var candidateAttempts = Directory.EnumerateDirectories(root).Take(maximumPreservedAttempts + 1).ToArray();
            if (candidateAttempts.Length > maximumPreservedAttempts)
                throw new PluginException("There are too many saved update attempts to check safely. Use manual package installation or choose a new update folder.");
            foreach (var candidate in candidateAttempts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Subfolders that are reparse points are skipped rather than followed.
                if ((File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0) continue;
                var candidateStatus = Path.Combine(candidate, StatusFile);
                if (File.Exists(candidateStatus)) files.Add(candidateStatus);
            }

            AddInInstallStatus? newest = null, activeState = null;
            // File.Exists is checked again because a status file may disappear between discovery
            // and reading.
            foreach (var file in files.Where(File.Exists))
            {
                cancellationToken.ThrowIfCancellationRequested();
                AddInInstallStatus? status;
                try
                {
                    var bytes = ReadBytes(file);
                    // Status files are small; anything over 16 KiB is ignored, not parsed.
                    if (bytes.Length > 16 * 1024) continue;
                    using var document = JsonDocument.Parse(bytes);
                    // Duplicate property names are rejected before deserializing, so the typed
                    // result cannot silently take one of two values.
                    AddInReleaseClient.RequireUniqueProperties(document.RootElement);
                    status = JsonSerializer.Deserialize<AddInInstallStatus>(bytes, AddInReleaseClient.Json);
                }
                catch (Exception exception) when (exception is JsonException or PluginException or IOException or UnauthorizedAccessException)
                { continue; }
                // Malformed statuses are skipped, not errors. Rules: known state, message 1 to
                // 2048 characters, version 1 to 32, non-default timestamp no more than one minute
                // ahead, Success exactly when completed, RolledBack exactly when rolledBack.
                if (status is null or not { State: "preparing" or "completed" or "cancelled" or "waiting" or "installing" or "rolledBack" or "failed" or "recoveryRequired", Message: { Length: > 0 and <= 2048 }, Version: { Length: > 0 and <= 32 } }
                    || status.UpdatedAtUtc == default
                    || status.UpdatedAtUtc > DateTimeOffset.UtcNow + TimeSpan.FromMinutes(1)
                    || status.Success != (status.State == "completed")
                    || status.RolledBack != (status.State == "rolledBack")) continue;
                // Example: a "waiting" status written 20 minutes ago whose lock file nobody holds
                // reads as "failed", while a stale "installing" reads as "recoveryRequired", which
                // still blocks new installs. Only the returned copy changes; the file on disk is
                // left as it is.
                if (status.UpdatedAtUtc < DateTimeOffset.UtcNow - TimeSpan.FromMinutes(15)
                    && status.State is "preparing" or "waiting" or "installing"
                    && !HasActiveIntentLease(Path.GetDirectoryName(file)!))
                {
                    status = status with
                    {
                        State = status.State == "installing" ? "recoveryRequired" : "failed",
                        Message = status.State == "installing"
                            ? "The previous installer stopped during replacement. Keep KiCad closed and restore the retained package through Plugin and Content Manager before another automatic installation."
                            : "The previous installer stopped responding. Check for updates again to prepare a new installation.",
                    };
                }
                // BackupDirectory is stripped from every returned status.
                if (newest is null || status.UpdatedAtUtc > newest.UpdatedAtUtc) newest = status with { BackupDirectory = null };
                // Active states take priority over newer terminal ones. Example: a
                // recoveryRequired status at 10:00 and a failed one at 10:05 return the 10:00
                // status.
                if (status.State is "preparing" or "waiting" or "installing" or "recoveryRequired" &&
                    (activeState is null || status.UpdatedAtUtc > activeState.UpdatedAtUtc)) activeState = status with { BackupDirectory = null };
            }
            return activeState ?? newest;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The flags record each completed step, so the catch block undoes exactly what happened, in
    /// reverse order. Locks are held until the finally block.
    /// </summary>
    private async Task<AddInInstallResult> InstallAsync(string requestPath, HttpMessageHandler? updateHandler, CancellationToken cancellationToken)
    {
        var requestFullPath = Path.GetFullPath(requestPath);
        var requestDirectory = Path.GetDirectoryName(requestFullPath)!;
        var statusPath = Path.Combine(requestDirectory, StatusFile);
        InstallRequest? request = null;
        string? transaction = null, backup = null;
        var oldPluginMoved = false; var newPluginInstalled = false;
        var oldResourcesMoved = false; var newResourcesInstalled = false;
        var registryApplied = false;
        // Set only once the intent lock exists; before that, failures return without writing any
        // status.
        var ownsStatus = false;
        string? newRegistryHash = null;
        FileStream? intentLock = null, installationLock = null, archiveLease = null;
        try
        {
            // The request must carry the exact file name, and the current process must be running
            // from the sibling helper folder.
            if (Path.GetFileName(requestFullPath) != RequestFile || !_processHost.IsHelperProcess(Path.Combine(requestDirectory, "helper")))
                throw new PluginException("Run the prepared standalone installer to install this update.");
            AddInPackageValidator.RequireNoReparsePoints(requestFullPath);
            if (!File.Exists(requestFullPath) || !File.Exists(Path.Combine(requestDirectory, "package.zip")))
                throw new PluginException("The prepared update files are unavailable.");
            var intentPath = Path.Combine(requestDirectory, "install-intent.lock");
            // An existing intent lock means this request already ran or is running; returns
            // without touching its status. If the file appears between this check and CreateNew,
            // the IOException ends in the catch block with ownsStatus still false.
            if (File.Exists(intentPath)) return new AddInInstallResult(false, "This prepared installation has already been processed. Read its saved update status.", statusPath);
            // Held with FileShare.None for the helper's lifetime; HasActiveIntentLease detects a
            // live helper by failing to open this file.
            intentLock = new FileStream(intentPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            ownsStatus = true;

            var requestBytes = ReadBytes(requestFullPath);
            // ParseObject enforces the depth limit of 16 and unique property names before the
            // typed deserialization.
            ParseObject(requestBytes);
            request = JsonSerializer.Deserialize<InstallRequest>(requestBytes, AddInReleaseClient.Json);
            if (request is null || request.SchemaVersion != 1 || request.IntentId == Guid.Empty ||
                request.Installation is null || request.Release is null ||
                request.Release.Platform != "win-x64" || string.IsNullOrEmpty(request.Installation.Version) ||
                string.IsNullOrEmpty(request.Installation.BaseDirectory) || string.IsNullOrEmpty(request.Installation.PluginDirectory) || string.IsNullOrEmpty(request.Installation.ResourcesDirectory) ||
                string.IsNullOrEmpty(request.Installation.RegistryPath) || string.IsNullOrEmpty(request.WebOrigin) ||
                ServerUrl.Normalize(request.WebOrigin, allowInsecureLoopback: false) != request.WebOrigin ||
                !AddInReleaseClient.IsNewerThan(request.Release, request.Installation.Version))
                throw AddInReleaseClient.InvalidRelease();
            var installation = request.Installation;
            // The recorded installation is compared with the live disk state; the record holds
            // hashes and fingerprints, so any change since preparation stops here.
            RequireOutside(requestDirectory, installation.PluginDirectory);
            RequireOutside(requestDirectory, installation.ResourcesDirectory);
            RequireCurrent(installation);
            RequireCompatible(installation, request.Release);

            var preparedPackage = Path.Combine(requestDirectory, "package.zip");
            AddInPackageValidator.RequireNoReparsePoints(preparedPackage);
            // Kept open with FileShare.Read until the finally block, so other writers cannot
            // change the archive; the same stream is later extracted.
            archiveLease = new FileStream(preparedPackage, FileMode.Open, FileAccess.Read, FileShare.Read);
            var inspection = await AddInPackageValidator.ValidateAsync(preparedPackage, request.Release, cancellationToken).ConfigureAwait(false);
            // PluginDirectory is .../3rdparty/plugins/com_torlavo_kicad, so three levels up gives
            // the 3rdparty folder, where the transaction root sits beside plugins and resources.
            var root = Directory.GetParent(Directory.GetParent(installation.PluginDirectory)!.FullName)!.Parent!.FullName;
            var transactionRoot = Path.Combine(root, ".torlavo-updates");
            AddInInstallationPaths.RequireSafePcmPath(transactionRoot);
            Directory.CreateDirectory(transactionRoot);
            // A second helper for the same installation fails here with an IOException while this
            // lock is held. The lock file stays on disk after release.
            installationLock = new FileStream(Path.Combine(transactionRoot, "install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

            WriteStatus(statusPath, new AddInInstallStatus("waiting", request.Release.Version,
                "Waiting for all KiCad and Companion windows to close. Your designs remain unchanged.", DateTimeOffset.UtcNow, false, false));
            // Waits up to 10 minutes; a TimeoutException leads to the "still open" message and a
            // failed state.
            await _processHost.WaitForApplicationsExitAsync(Path.Combine(installation.BaseDirectory, Executable), TimeSpan.FromMinutes(10), cancellationToken).ConfigureAwait(false);
            RequireCurrent(installation);
            // "N" formats the id as 32 hex digits without hyphens.
            transaction = Path.Combine(transactionRoot, request.IntentId.ToString("N"));
            AddInInstallationPaths.RequireSafePcmPath(transaction);
            if (Directory.Exists(transaction)) throw new PluginException("This installation intent has already been used. Check for updates again.");
            // Expanded size plus 1 MiB of slack, on top of RequireSpace's 16 MiB margin.
            RequireSpace(transaction, inspection.ExpandedBytes + 1024 * 1024);
            Directory.CreateDirectory(transaction);
            var candidate = Path.Combine(transaction, "candidate");
            // The candidate must hold top-level plugins and resources folders, which are moved
            // into place below.
            await ExtractAsync(archiveLease, candidate, cancellationToken).ConfigureAwait(false);

            // The intent id keeps the temp and backup names unique per attempt, next to the
            // registry file.
            var registryCandidate = installation.RegistryPath + ".torlavo-" + request.IntentId.ToString("N") + ".tmp";
            backup = installation.RegistryPath + ".torlavo-" + request.IntentId.ToString("N") + ".bak";
            var registryBytes = ReadBytes(installation.RegistryPath, installed: true);
            var registry = ParseObject(registryBytes);
            var entry = MatchingEntry(registry);
            // Package metadata is replaced by the archive's metadata.json; the entry is marked as
            // a local-file install with a Unix-seconds timestamp.
            entry["package"] = JsonNode.Parse(inspection.MetadataJson);
            entry["current_version"] = request.Release.Version;
            entry["repository_id"] = "";
            entry["repository_name"] = "Local file";
            entry["install_timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Serialized with a trailing newline and flushed to disk before any directory is
            // moved.
            var replacementBytes = Encoding.UTF8.GetBytes(registry.ToJsonString(AddInReleaseClient.Json) + "\n");
            using (var output = new FileStream(registryCandidate, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { output.Write(replacementBytes); output.Flush(flushToDisk: true); }
            // Kept so rollback can confirm the registry still holds exactly what was applied.
            newRegistryHash = Hash(replacementBytes);

            // Records the paths needed to restore the previous version by hand; CreateNew makes an
            // existing journal an error.
            var recoveryPath = Path.Combine(transaction, "recovery-journal.json");
            var recovery = JsonSerializer.SerializeToUtf8Bytes(new
            {
                schemaVersion = 1,
                intentId = request.IntentId,
                installation,
                releaseVersion = request.Release.Version,
                expectedRegistryHash = newRegistryHash,
                backupRegistry = backup,
                previousPlugins = Path.Combine(transaction, "previous-plugins"),
                previousResources = Path.Combine(transaction, "previous-resources"),
            }, AddInReleaseClient.Json);
            using (var output = new FileStream(recoveryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { output.Write(recovery); output.Flush(flushToDisk: true); }

            RequireCurrent(installation);
            // Waits again because KiCad may have been reopened during extraction. The client's
            // second argument is whether the origin's host is loopback.
            await _processHost.WaitForApplicationsExitAsync(Path.Combine(installation.BaseDirectory, Executable), TimeSpan.FromMinutes(10), cancellationToken).ConfigureAwait(false);
            using (var client = new AddInReleaseClient(request.WebOrigin, new Uri(request.WebOrigin).IsLoopback, updateHandler))
                await client.EnsureActiveReleaseAsync(request.Release, cancellationToken).ConfigureAwait(false);
            RequireCurrent(installation);
            cancellationToken.ThrowIfCancellationRequested();
            // Directory moves start after this status; a stale "installing" status is reported as
            // recoveryRequired.
            WriteStatus(statusPath, new AddInInstallStatus("installing", request.Release.Version,
                "Installing the verified package and retaining the previous version for recovery.", DateTimeOffset.UtcNow, false, false));
            // Each flag is set immediately after its move succeeds. Order: old plugins out, new
            // plugins in, old resources out, new resources in.
            _files.MoveDirectory(installation.PluginDirectory, Path.Combine(transaction, "previous-plugins")); oldPluginMoved = true;
            _files.MoveDirectory(Path.Combine(candidate, "plugins"), installation.PluginDirectory); newPluginInstalled = true;
            _files.MoveDirectory(installation.ResourcesDirectory, Path.Combine(transaction, "previous-resources")); oldResourcesMoved = true;
            _files.MoveDirectory(Path.Combine(candidate, "resources"), installation.ResourcesDirectory); newResourcesInstalled = true;
            // A late check against the discovery-time registry hash; a mismatch now triggers
            // rollback of the directory moves already done.
            if (Hash(ReadBytes(installation.RegistryPath, installed: true)) != installation.RegistrySha256)
                throw new PluginException("KiCad's package registration changed. The update was stopped.");
            // File.Replace puts the candidate in place and keeps the previous registry at the
            // backup path used by rollback.
            _files.ReplaceFile(registryCandidate, installation.RegistryPath, backup);
            registryApplied = true;
            WriteStatus(statusPath, new AddInInstallStatus("completed", request.Release.Version,
                "The update was installed. Reopen KiCad and launch Companion to use the new version.", DateTimeOffset.UtcNow, true, false, transaction));
            return new AddInInstallResult(true, "The update was installed successfully.", statusPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or PluginException or JsonException or
            InvalidOperationException or ArgumentException or OperationCanceledException or TimeoutException)
        {
            // Before the intent lock was created no status is owned, so the result carries an
            // empty status path.
            if (!ownsStatus) return new AddInInstallResult(false, "The prepared standalone installer could not be validated. No installation was changed.", "");
            // A new folder can only be installed after the old one was moved, so these three flags
            // cover every changed state. rolledBack starts true and is cleared if recovery fails.
            var touched = oldPluginMoved || oldResourcesMoved || registryApplied;
            var rolledBack = touched;
            if (touched && request is not null && transaction is not null)
            {
                try
                {
                    // Undo runs in reverse: registry first, then resources, then plugins.
                    if (registryApplied)
                    {
                        // If the registry changed after it was applied, recovery stops, rolledBack
                        // becomes false and the state becomes recoveryRequired.
                        if (Hash(ReadBytes(request.Installation.RegistryPath, installed: true)) != newRegistryHash) throw new IOException("The updated registry changed before recovery.");
                        // Restores the backup; the applied registry is kept as ".failed-<intent
                        // id>".
                        _files.ReplaceFile(backup!, request.Installation.RegistryPath, request.Installation.RegistryPath + ".failed-" + request.IntentId.ToString("N"));
                    }
                    // The new folder is moved aside into the transaction before the previous one
                    // is moved back.
                    if (newResourcesInstalled) _files.MoveDirectory(request.Installation.ResourcesDirectory, Path.Combine(transaction, "failed-resources"));
                    if (oldResourcesMoved) _files.MoveDirectory(Path.Combine(transaction, "previous-resources"), request.Installation.ResourcesDirectory);
                    if (newPluginInstalled) _files.MoveDirectory(request.Installation.PluginDirectory, Path.Combine(transaction, "failed-plugins"));
                    if (oldPluginMoved) _files.MoveDirectory(Path.Combine(transaction, "previous-plugins"), request.Installation.PluginDirectory);
                }
                catch (Exception recoveryException) when (recoveryException is IOException or UnauthorizedAccessException) { rolledBack = false; }
            }
            // A timeout message wins over the others; a timeout always happens before any move.
            var message = exception is TimeoutException
                ? "The installer stopped waiting because KiCad or Companion is still open. No installation was changed. Try installing again after closing them."
                : rolledBack ? "The update could not complete. The previous installed version was restored."
                : touched ? "The update could not complete and recovery needs attention. Keep KiCad closed and use the retained previous package for recovery."
                : "The update could not complete. The installed package and your designs were left unchanged.";
            // Precedence: rolledBack, then recoveryRequired, then cancelled, then failed. A
            // timeout therefore ends as "failed".
            var state = rolledBack ? "rolledBack" : touched ? "recoveryRequired" : exception is OperationCanceledException ? "cancelled" : "failed";
            // The version is "unknown" when the request was never parsed.
            WriteStatus(statusPath, new AddInInstallStatus(state, request?.Release.Version ?? "unknown", message, DateTimeOffset.UtcNow, false, rolledBack, transaction));
            return new AddInInstallResult(false, message, statusPath, rolledBack);
        }
        finally
        {
            // The intent lock file stays on disk, so running the same request again returns
            // "already processed".
            installationLock?.Dispose(); intentLock?.Dispose(); archiveLease?.Dispose();
        }
    }

    /// <summary>
    /// The settings directory comes from the stored registry path, so an overridden settings
    /// directory is honored. Any difference in the rediscovered record, or a manual result whose
    /// Installation is null, throws.
    /// </summary>
    private void RequireCurrent(AddInInstallation installation)
    {
        if (DiscoverInstallation(installation.BaseDirectory, installation.Version, Path.GetDirectoryName(installation.RegistryPath)!).Installation != installation)
            throw new PluginException("The installed package or KiCad registration changed. Check for updates again.");
    }

    /// <summary>Refuses to copy a package that declares a newer KiCad Add-in host than the installed KiCad.</summary>
    internal static void RequireCompatible(AddInInstallation installation, AddInRelease release)
    {
        // A null product version means the complete KiCad version could not be confirmed.
        if (installation.KiCadProductVersion is null)
            throw new PluginException("The installed KiCad version could not be confirmed. Download the package for manual installation through KiCad's Plugin and Content Manager.");
        var minimum = AddInReleaseClient.ParseVersion(release.MinimumKiCadVersion);
        var directory = Version.Parse(installation.KiCadDirectoryVersion);
        var product = AddInReleaseClient.ParseVersion(installation.KiCadProductVersion);
        // Example: minimum 9.0.2 with folder 9.0 and product 9.0.1 passes the major.minor test but
        // fails product < minimum; minimum 10.0 with folder 9.0 fails on the major.
        if (minimum.Major > directory.Major || (minimum.Major == directory.Major && minimum.Minor > directory.Minor) || product < minimum)
            throw new PluginException("This update requires a newer KiCad version. Update KiCad first or download the package for manual installation.");
    }

    private string? KnownKiCadVersion(string directoryVersion)
    {
        var executable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "KiCad", directoryVersion, "bin", "kicad.exe");
        var productVersion = _kiCadProductVersionReader(executable);
        if (productVersion is null) return null;
        try
        {
            var parsed = AddInReleaseClient.ParseVersion(productVersion);
            return parsed.ToString(2) == directoryVersion
                ? parsed.ToString(parsed.Revision > 0 ? 4 : 3)
                : null;
        }
        catch (PluginException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null when the file is missing; ProductVersion itself can also be null.
    /// </summary>
    private static string? ReadKiCadProductVersion(string path) =>
        File.Exists(path) ? FileVersionInfo.GetVersionInfo(path).ProductVersion : null;

    private static AddInInstallAvailability Manual(string reason) =>
        new(null, reason + " Download the ZIP and use Install from File in KiCad's Plugin and Content Manager.");

    /// <summary>
    /// Installed files get the package-manager path checks and a final-path check on the opened
    /// handle; other files get the reparse check. The 1 MiB cap is applied to the path and again to
    /// the opened stream, which can differ if the file changes in between.
    /// </summary>
    private static byte[] ReadBytes(string path, bool installed = false)
    {
        if (installed) AddInInstallationPaths.RequireSafePcmPath(path);
        else AddInPackageValidator.RequireNoReparsePoints(path);
        if (new FileInfo(path).Length > 1024 * 1024) throw AddInReleaseClient.InvalidRelease();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (installed) AddInInstallationPaths.RequireExactFinalPath(stream.SafeFileHandle, path);
        if (stream.Length > 1024 * 1024) throw AddInReleaseClient.InvalidRelease();
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>
    /// Drops a leading byte-order mark.
    /// </summary>
    private static string ReadText(string path, bool installed = false) => Encoding.UTF8.GetString(ReadBytes(path, installed)).TrimStart('\uFEFF');

    /// <summary>
    /// Parsed twice: a JsonDocument with depth 16 for the duplicate-property check, then a mutable
    /// JsonNode. A non-object root throws.
    /// </summary>
    private static JsonObject ParseObject(byte[] bytes)
    {
        var text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 16 });
        AddInReleaseClient.RequireUniqueProperties(document.RootElement);
        return JsonNode.Parse(text) as JsonObject ?? throw AddInReleaseClient.InvalidRelease();
    }

    /// <summary>
    /// More than 10000 entries, a missing packages array, or zero or several matches all throw. The
    /// returned node is live, so edits change the registry object.
    /// </summary>
    private static JsonObject MatchingEntry(JsonObject registry)
    {
        if (registry["packages"] is not JsonArray packages || packages.Count > 10000) throw AddInReleaseClient.InvalidRelease();
        var matches = packages.Where(entry => entry?["package"]?["identifier"]?.GetValue<string>() == "com.torlavo.kicad").ToArray();
        return matches.Length == 1 && matches[0] is JsonObject entry ? entry : throw AddInReleaseClient.InvalidRelease();
    }

    /// <summary>
    /// Lowercase hex SHA-256, compared as strings against stored hashes.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// Files are sorted ordinally; each contributes its forward-slash relative path, a NUL, then
    /// its content SHA-256. Example: "bin/x.exe\0" followed by 32 bytes. A rename, an edit, an
    /// addition or a removal changes the result.
    /// </summary>
    private static string Fingerprint(string directory)
    {
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var path in TreeFiles(directory).Order(StringComparer.Ordinal))
        {
            var relative = Path.GetRelativePath(directory, path).Replace('\\', '/');
            var extension = Path.GetExtension(relative).ToLowerInvariant();
            if (extension is ".kicad_sch" or ".kicad_pcb" or ".kicad_pro" or ".kicad_prl" ||
                relative.Equals("settings.json", StringComparison.OrdinalIgnoreCase) ||
                relative.StartsWith("companion/", StringComparison.OrdinalIgnoreCase))
                throw new PluginException("User files were found inside the installation. Use manual package installation.");
            digest.AppendData(Encoding.UTF8.GetBytes(relative + "\0"));
            using var stream = File.OpenRead(path);
            AddInInstallationPaths.RequireExactFinalPath(stream.SafeFileHandle, path);
            digest.AppendData(SHA256.HashData(stream));
            // The path is checked again after hashing as well as before enumeration.
            AddInInstallationPaths.RequireSafePcmPath(path);
        }
        return Convert.ToHexStringLower(digest.GetHashAndReset());
    }

    /// <summary>
    /// Lazy depth-first walk; the limits fire while the caller enumerates. Limits: 10000 entries
    /// (folders count too), 256 MiB per file, 1 GiB in total; the checked sum throws on overflow.
    /// </summary>
    private static IEnumerable<string> TreeFiles(string root)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        var files = 0; ulong bytes = 0;
        while (pending.TryPop(out var path))
        {
            AddInInstallationPaths.RequireSafePcmPath(path);
            foreach (var entry in Directory.EnumerateFileSystemEntries(path))
            {
                if (++files > 10000) throw AddInReleaseClient.IntegrityFailure();
                AddInInstallationPaths.RequireSafePcmPath(entry);
                if (Directory.Exists(entry)) pending.Push(entry);
                else
                {
                    var length = (ulong)new FileInfo(entry).Length;
                    bytes = checked(bytes + length);
                    if (length > 256UL * 1024 * 1024 || bytes > 1024UL * 1024 * 1024) throw AddInReleaseClient.IntegrityFailure();
                    yield return entry;
                }
            }
        }
    }

    /// <summary>
    /// Only files are yielded, so empty folders are not recreated; the relative layout is kept.
    /// </summary>
    private static async Task CopyTreeAsync(string source, string destination, CancellationToken cancellationToken)
    {
        foreach (var file in TreeFiles(source))
            await CopyFileAsync(file, Path.Combine(destination, Path.GetRelativePath(source, file)), cancellationToken, installed: true).ConfigureAwait(false);
    }

    /// <summary>
    /// CreateNew makes an existing destination file an IOException.
    /// </summary>
    private static async Task CopyFileAsync(string source, string destination, CancellationToken cancellationToken, bool installed = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (installed) AddInInstallationPaths.RequireSafePcmPath(source);
        else AddInPackageValidator.RequireNoReparsePoints(source);
        AddInPackageValidator.RequireNoReparsePoints(destination);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
        if (installed) AddInInstallationPaths.RequireExactFinalPath(input.SafeFileHandle, source);
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous);
        await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Rewinds the leased stream and leaves it open so the lease stays held. Folder entries and
    /// metadata.json are skipped; the metadata goes into the registry instead.
    /// </summary>
    private static async Task ExtractAsync(FileStream archive, string destination, CancellationToken cancellationToken)
    {
        archive.Position = 0;
        using var zip = new ZipArchive(archive, ZipArchiveMode.Read, leaveOpen: true);
        var buffer = new byte[64 * 1024];
        foreach (var entry in zip.Entries.Where(entry => !entry.FullName.EndsWith('/') && entry.FullName != "metadata.json"))
        {
            var destinationPath = Path.Combine(destination, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
            AddInInstallationPaths.RequireSafePcmPath(destinationPath);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            await using var input = entry.Open();
            await using var output = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous);
            long written = 0; int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                // Example: an entry recorded as 1000 bytes that yields 1500 throws once the count
                // passes 1000; yielding 900 throws after the loop.
                written += read;
                // ZipArchiveEntry.Length is the uncompressed size recorded in the ZIP's central directory rather than an
                // independently measured stream length. Reject overrun rather than exhausting the small staging disk.
                if (written > entry.Length) throw AddInReleaseClient.IntegrityFailure();
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }
            if (written != entry.Length) throw AddInReleaseClient.IntegrityFailure();
        }
    }

    /// <summary>
    /// The appended separator stops "C:\a\plugin" from prefix-matching "C:\a\plugins". Example:
    /// C:\x\pkg and C:\x\pkg\stage throw in either argument order. Comparison ignores case.
    /// </summary>
    private static void RequireOutside(string candidate, string installed)
    {
        var a = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var b = Path.GetFullPath(installed).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (a.StartsWith(b, StringComparison.OrdinalIgnoreCase) || b.StartsWith(a, StringComparison.OrdinalIgnoreCase))
            throw new PluginException("The installer staging folder must be outside the installed package.");
    }

    /// <summary>
    /// Checks the drive of the path, even though the folder may not exist yet, and adds a 16 MiB
    /// margin.
    /// </summary>
    private static void RequireSpace(string path, long needed)
    {
        var root = Path.GetPathRoot(Path.GetFullPath(path))!;
        if (new DriveInfo(root).AvailableFreeSpace < needed + 16 * 1024 * 1024)
            throw new PluginException("There is not enough free space to stage the update and retain recovery files.");
    }

    /// <summary>
    /// Written to a unique flushed temporary file, then moved over the status file, so the status
    /// file is only ever replaced by fully written content.
    /// </summary>
    private static void WriteStatus(string path, AddInInstallStatus status)
    {
        AddInPackageValidator.RequireNoReparsePoints(path);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            output.Write(JsonSerializer.SerializeToUtf8Bytes(status, AddInReleaseClient.Json));
            output.Flush(flushToDisk: true);
        }
        File.Move(temporary, path, overwrite: true);
    }

    // The helper holds this lock for its whole lifetime. An independently started orphan helper therefore cannot
    // mistake a slow waiting update for an abandoned one after this process has gone, while stale untouched status
    // must not prevent the original prepared request from being rerun safely.
    private static bool HasActiveIntentLease(string directory)
    {
        var path = Path.Combine(directory, "install-intent.lock");
        try
        {
            AddInPackageValidator.RequireNoReparsePoints(path);
            if (!File.Exists(path)) return false;
            // Opening with FileShare.None succeeds only when no other handle holds the file,
            // meaning no live helper; a sharing violation surfaces as IOException and returns
            // true. A missing file returns false.
            using var lease = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException) { return true; }
    }

    /// <summary>Keeps waiting while a newly quitting KiCad or Companion process can still be observed.</summary>
    internal static bool IsApplicationStillRunning(Func<int> readProcessId, Func<bool> readHasExited, int helperProcessId)
    {
        // The delegates allow testing without real processes. Any listed exception counts as still
        // running, so the wait continues until its timeout.
        ArgumentNullException.ThrowIfNull(readProcessId);
        ArgumentNullException.ThrowIfNull(readHasExited);
        try
        {
            // The helper's own process id is excluded, because it also runs as
            // TorlaVoKiCADPlugin.
            return readProcessId() != helperProcessId && !readHasExited();
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException
            or NotSupportedException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// Serialized to the request file; SchemaVersion must be 1 for InstallAsync to accept it.
    /// </summary>
    private sealed record InstallRequest(int SchemaVersion, Guid IntentId, AddInInstallation Installation, AddInRelease Release, string WebOrigin);

    private sealed class SystemFileOperations : IAddInInstallerFileOperations
    {
        public void MoveDirectory(string source, string destination) => Directory.Move(source, destination);
        /// <summary>
        /// File.Replace argument order: replacement source, file replaced, backup of the replaced
        /// file.
        /// </summary>
        public void ReplaceFile(string source, string destination, string backup) => File.Replace(source, destination, backup);
    }

    private sealed class SystemProcessHost : IAddInInstallerProcessHost
    {
        /// <summary>
        /// Compares the process base directory with the helper folder, ignoring case and a trailing
        /// separator.
        /// </summary>
        public bool IsHelperProcess(string helperDirectory) => Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar)
            .Equals(Path.GetFullPath(helperDirectory).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        public async Task WaitForApplicationsExitAsync(string installedExecutable, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Includes the executable's own name; the helper's own process id is excluded in
            // IsApplicationStillRunning.
            var names = new[] { "TorlaVoKiCADPlugin", "kicad", "pcbnew", "eeschema", "gerbview", "cvpcb", "pl_editor", "pcb_calculator", "bitmap2component" };
            var timer = Stopwatch.StartNew();
            // Polls once a second until no listed process is running; with a 10-minute timeout
            // that is about 600 polls before TimeoutException.
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var active = false;
                foreach (var name in names)
                    foreach (var process in Process.GetProcessesByName(name))
                        using (process)
                            if (IsApplicationStillRunning(() => process.Id, () => process.HasExited, Environment.ProcessId))
                                active = true;
                if (!active) return;
                if (timer.Elapsed >= timeout) throw new TimeoutException();
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
            }
        }

        public void LaunchInstaller(string helperExecutable, string requestPath)
        {
            // Runs hidden with "--install-update <request path>" and the helper folder as working
            // directory. The handle is disposed at once while the helper keeps running.
            using var process = Process.Start(new ProcessStartInfo(helperExecutable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(helperExecutable)!,
                ArgumentList = { "--install-update", requestPath },
            });
            if (process is null) throw new IOException("The installer process could not be started.");
        }
    }
}
