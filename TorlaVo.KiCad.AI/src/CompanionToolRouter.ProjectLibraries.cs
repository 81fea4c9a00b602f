using System.Security.Cryptography;
using System.Text;
using TorlaVo.Core.IO;

namespace TorlaVo.KiCad.AI;

public sealed partial class CompanionToolRouter
{
    /// <summary>
    /// Reads the selected project's own sym-lib-table or fp-lib-table. Status is "read", "missing",
    /// "blocked" (outside the workspace or linked), "too_large" or "invalid"; only a read table
    /// has entries and a hash.
    /// </summary>
    private static async Task<ProjectLibraryTable> ReadProjectLibraryTableAsync(string workspace, string projectDirectory, string kind,
        CancellationToken cancellationToken)
    {
        var fileName = kind == "symbol" ? "sym-lib-table" : "fp-lib-table";
        var path = Path.Combine(projectDirectory, fileName);
        var state = ProjectLibraryPathState(workspace, path);
        if (state != "present" || !File.Exists(path)) return new(kind, fileName, state == "present" ? "missing" : state, 0, null, []);
        if (new FileInfo(path).Length > MaximumProjectLibraryTableBytes) return new(kind, fileName, "too_large", 0, null, []);
        var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
        try
        {
            var root = SExprParser.Parse(Encoding.UTF8.GetString(bytes));
            if (root.Keyword != (kind == "symbol" ? "sym_lib_table" : "fp_lib_table")) return new(kind, fileName, "invalid", 0, sha256, []);
            var entries = root.FindChildren("lib").Select(lib => new ProjectLibraryEntry(
                lib.FindChild("name")?.GetChildValue(1) ?? "", lib.FindChild("type")?.GetChildValue(1) ?? "",
                lib.FindChild("uri")?.GetChildValue(1) ?? "", lib.FindChild("disabled") is not null)).ToArray();
            return new(kind, fileName, "read", entries.Length, sha256, entries);
        }
        catch (ParseException)
        {
            return new(kind, fileName, "invalid", 0, sha256, []);
        }
    }

    /// <summary>
    /// Probes a mapped entry's target by attributes only. Only a URI inside the project through a
    /// leading ${KIPRJMOD} is probed; other variables and absolute or relative external locations
    /// stay unverified and are not accessed.
    /// </summary>
    private static (string Status, string TargetState) InspectProjectLibraryTarget(string workspace, string projectDirectory, string kind, string uri)
    {
        const string ProjectVariable = "${KIPRJMOD}";
        if (!uri.StartsWith(ProjectVariable, StringComparison.Ordinal) || uri.IndexOf("${", ProjectVariable.Length, StringComparison.Ordinal) >= 0)
            return ("mapped_external_unverified", "external_not_accessed");
        var relative = uri[ProjectVariable.Length..].TrimStart('/', '\\');
        if (relative.Length == 0 || Path.IsPathRooted(relative)) return ("mapped_target_blocked", "linked_or_unsafe_not_accessed");
        var state = ProjectLibraryPathState(workspace, Path.GetFullPath(Path.Combine(projectDirectory, relative)));
        return state switch
        {
            "present" => ("mapped", kind == "symbol" ? "symbol_library_present" : "footprint_library_present"),
            "missing" => ("mapped_target_missing", "missing"),
            _ => ("mapped_target_blocked", "linked_or_unsafe_not_accessed")
        };
    }
}
