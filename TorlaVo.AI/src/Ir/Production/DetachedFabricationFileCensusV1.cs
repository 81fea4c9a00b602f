/*
 * Defines the identity constants for a fabrication file census control file and maps a portable
 * relative path to a media type by its lowercased extension. GetMediaType first checks the path
 * with a guard, then tests Gerber extensions, then a fixed table, and falls back to a generic
 * binary type.
 */
namespace TorlaVo.AI.Ir.Production;

internal static class DetachedFabricationFileCensusV1
{
    internal const string SchemaId = "torlavo.ai.detached-fabrication-file-census";

    internal const int SchemaVersion = 1;

    internal const string ProducerId = "torlavo.detached-fabrication-file-census-publisher";

    internal const string ProducerVersion = "v1";

    internal const string ControlFileName = "torlavo-fabrication-file-census.v1.json";

    internal static string GetMediaType(string relativePath)
    {
        DetachedFabricationFileCensusGuards.RequirePortableRelativePath(relativePath, nameof(relativePath));
        // Lowercasing makes ".GTL" and ".gtl" map alike; a path with no extension yields an empty
        // string, which falls to application/octet-stream.
        string extension = global::System.IO.Path.GetExtension(relativePath).ToLowerInvariant();
        if (IsGerberExtension(extension))
        {
            return "application/vnd.gerber";
        }

        return extension switch
        {
            ".gbrjob" => "application/json",
            ".drl" => "application/vnd.excellon",
            ".d356" => "application/vnd.ipc-356",
            ".csv" => "text/csv; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".xml" => "application/xml",
            ".txt" => "text/plain; charset=utf-8",
            _ => "application/octet-stream",
        };
    }

    private static bool IsGerberExtension(string extension)
    {
        // Named layer extensions match first; otherwise ".gN" or ".gNN" counts when N is 1 to 30,
        // so ".g12" parses 12 and matches while ".g0" and ".g31" do not.
        if (extension is ".gbr" or ".gtl" or ".gbl" or ".gts" or ".gbs" or ".gtp" or ".gbp" or ".gto" or ".gbo" or ".gm1" or ".gta" or ".gba" or ".gtf" or ".gbf")
        {
            return true;
        }

        if ((extension.Length != 3 && extension.Length != 4) ||
            !extension.StartsWith(".g", global::System.StringComparison.Ordinal))
        {
            return false;
        }

        // NumberStyles.None rejects signs and whitespace, so ".g+1" and ".g 1" fail even though
        // their length passes.
        return int.TryParse(
            extension.AsSpan(2),
            global::System.Globalization.NumberStyles.None,
            global::System.Globalization.CultureInfo.InvariantCulture,
            out int numeric) &&
            numeric is >= 1 and <= 30;
    }
}
