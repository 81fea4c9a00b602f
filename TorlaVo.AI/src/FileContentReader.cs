using System.Globalization;
using System.Text;
using UglyToad.PdfPig;

namespace TorlaVo.AI;

/// <summary>
/// Shared logic for reading file contents by extension (text and PDF).
/// </summary>
public static class FileContentReader
{
    /// <summary>
    /// Extensions recognised as plain text files.
    /// </summary>
    private static readonly HashSet<string> s_textExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".csv", ".md", ".json", ".xml", ".html", ".htm",
        ".kicad_sch", ".kicad_pcb", ".kicad_sym", ".kicad_mod", ".kicad_pro", ".kicad_wks",
        ".net", ".lib", ".log", ".cfg", ".yaml", ".yml", ".c", ".h", ".cpp", ".hpp",
        ".cs", ".py", ".js", ".ts", ".toml", ".ini", ".conf", ".bat", ".sh",
    };

    /// <summary>
    /// Reads the content of a file, supporting plain text and PDF.
    /// Returns a truncated preview if the content exceeds <paramref name="maxChars"/>.
    /// </summary>
    public static string ReadFileContent(string path, int maxChars = 8000)
    {
        if (!File.Exists(path))
        {
            return "[File not found]";
        }

        var extension = Path.GetExtension(path);

        if (string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return ReadPdf(path, maxChars);
        }

        if (IsTextExtension(extension))
        {
            return ReadTextFile(path, maxChars);
        }

        // Try to detect text by sampling the first 512 bytes
        if (LooksLikeText(path))
        {
            return ReadTextFile(path, maxChars);
        }

        return "[Binary file — cannot display content]";
    }

    /// <summary>
    /// Returns true when the extension is a known text format.
    /// </summary>
    public static bool IsTextExtension(string extension)
    {
        return s_textExtensions.Contains(extension);
    }

    private static string ReadTextFile(string path, int maxChars)
    {
        var content = File.ReadAllText(path);
        if (content.Length > maxChars)
        {
            // maxChars counts UTF-16 characters, not bytes. For example, a 10000-char file with
            // the default 8000 returns the first 8000 characters and a note naming 10000.
            return string.Create(CultureInfo.InvariantCulture, $"{content.AsSpan(0, maxChars)}\n\n[Truncated — showing first {maxChars} of {content.Length} characters]");
        }

        return content;
    }

    private static string ReadPdf(string path, int maxChars)
    {
        try
        {
            using var document = PdfDocument.Open(path);
            var sb = new StringBuilder();
            for (int i = 0; i < document.NumberOfPages; i++)
            {
                var page = document.GetPage(i + 1);
                var pageText = page.Text;
                if (!string.IsNullOrWhiteSpace(pageText))
                {
                    // Pages whose text is empty or only whitespace get no page header, so page
                    // numbers in the output can skip.
                    sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"--- Page {i + 1} ---"));
                    sb.AppendLine(pageText);
                }

                // Length is checked after each whole page is appended. Trimming to maxChars can
                // cut a page in the middle, and the notice that follows makes the returned text
                // longer than maxChars.
                if (sb.Length >= maxChars)
                {
                    sb.Length = maxChars;
                    sb.AppendLine(string.Create(CultureInfo.InvariantCulture, $"\n\n[Truncated at {maxChars} characters — PDF has {document.NumberOfPages} pages total]"));
                    break;
                }
            }

            // An empty builder means no page produced any text, so the caller gets a placeholder
            // instead of an empty string.
            return sb.Length > 0 ? sb.ToString() : "[PDF contains no extractable text]";
        }
        catch (Exception ex)
        {
            return $"[Error reading PDF: {ex.Message}]";
        }
    }

    /// <summary>
    /// Heuristic: sample the first 512 bytes; if no null bytes are present,
    /// treat as text.
    /// </summary>
    private static bool LooksLikeText(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            Span<byte> buffer = stackalloc byte[512];
            var bytesRead = fs.Read(buffer);
            if (bytesRead == 0)
            {
                return true; // Empty file is text
            }

            for (int i = 0; i < bytesRead; i++)
            {
                if (buffer[i] == 0)
                {
                    return false; // Null byte → binary
                }
            }

            return true;
        }
        catch
        {
            // A file that cannot be opened or read is reported as binary instead of throwing.
            return false;
        }
    }
}
