using System.Text;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// The text read from one page of a captured source document, saved as "source-page-reading.json"
/// evidence so the interpretation that follows names exactly what was read.
/// </summary>
public sealed record SpecificationSourceReading(string Schema, string PackageId, string SourceHash, string FileName, int Page, string Text)
{
    private const string CurrentSchema = "torlavo.specification.source-page-reading.v1";
    private static readonly string[] Readable = [".pdf", ".txt", ".md"];

    /// <summary>True for captured PDF, text and Markdown sources, whose pages can be read as text.</summary>
    public static bool CanRead(SpecificationEvidenceView source) =>
        Readable.Contains(Path.GetExtension(source.FileName), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reads a saved page reading and checks it belongs to this specification and names a readable
    /// source captured in it, in canonical form.
    /// </summary>
    public static SpecificationSourceReading Read(SpecificationSnapshot snapshot, byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var reading = CanonicalDesignJson.Deserialize<SpecificationSourceReading>(new UTF8Encoding(false, true).GetString(bytes))
            ?? throw new InvalidDataException("The source page reading is empty.");
        if (reading.Schema != CurrentSchema || reading.PackageId != snapshot.Root.PackageId.ToString() ||
            !CanonicalDesignJson.SerializeToUtf8Bytes(reading).AsSpan().SequenceEqual(bytes))
            throw new InvalidDataException("Unsupported source page reading.");
        if (reading.Page < 1 || string.IsNullOrWhiteSpace(reading.Text) || reading.Text.Length > 200_000)
            throw new InvalidDataException("A source page reading needs a page number and 1–200,000 characters of text.");
        if (!SpecificationEvidence.Read(snapshot).Any(source => CanRead(source) &&
                source.Source.ContentHash.ToString() == reading.SourceHash && source.FileName == reading.FileName))
            throw new InvalidDataException("The source page reading names a source this specification has not captured.");
        return reading;
    }
}
