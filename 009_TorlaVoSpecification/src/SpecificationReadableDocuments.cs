/*
 * Builds a list of readable documents from a specification snapshot's evidence, together with a
 * list of research reports that could not be read. Directly readable sources become one entry
 * each, using their stored bytes. Each catalogue research report is parsed, and every source
 * listed inside it becomes its own entry, tagged with the report's evidence hash. Both paths get
 * their bytes through one local check, which requires a non-empty file within the size limit whose
 * hash matches the recorded content hash. `Require` rebuilds the whole list on every call and then
 * looks up a single entry.
 */
using System.Text.Json;
using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Specification;

/// <summary>Presents captured source documents and catalogue research sources whose stored bytes match their recorded identity. Research reports that cannot supply readable text are listed as problems instead.</summary>
public sealed class SpecificationReadableDocuments
{
	public SpecificationReadableDocuments(SpecificationSnapshot snapshot)
	{
		var files = snapshot.ExportFiles();
		var evidence = SpecificationEvidence.Read(snapshot);
		var entries = new List<SpecificationReadableDocument>();
		var problems = new List<string>();

		// A readable source that fails the byte check throws here without being caught, so it
		// aborts construction instead of becoming a problem.
		foreach (var source in evidence.Where(SpecificationSourceReading.CanRead))
		{
			var isPdf = Path.GetExtension(source.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
			var document = new SpecificationDocumentSource(source.Source.ContentHash.ToString(), source.Title,
				source.FileName, source.Locator, isPdf ? "pdf" : "text", null);
			entries.Add(new SpecificationReadableDocument(document, source.Record.EvidenceRecordHash.ToString() ?? throw new InvalidDataException("Missing source evidence identity."), Bytes(source)));
		}

		// Reports are matched only by this exact file name, with a case-sensitive comparison.
		foreach (var research in evidence.Where(source => source.FileName == "catalogue-research.json"))
		{
			try
			{
				var record = SpecificationCatalogResearch.Read(Bytes(research));
				// A report whose package id differs from the snapshot root is rejected and
				// recorded as a problem.
				if (record.PackageId != snapshot.Root.PackageId.ToString())
					throw new InvalidDataException("The research belongs to another specification.");
				var evidenceHash = research.Record.EvidenceRecordHash.ToString() ?? throw new InvalidDataException("Missing research evidence identity.");
				foreach (var source in record.Sources)
				{
					var origin = new SpecificationResearchDocumentOrigin(evidenceHash, source.Id, source.DocumentNumber, source.Revision, source.OriginalPdfHash);
					var document = new SpecificationDocumentSource(source.ContentHash, source.Title, source.FileName, source.Locator, "text", origin);
					entries.Add(new SpecificationReadableDocument(document, evidenceHash, source.Content));
				}
			}
			catch (Exception ex) when (ex is InvalidDataException or JsonException or ArgumentException)
			{
				// Long titles are cut to their first 160 characters. For example, a 200-character
				// title keeps characters 0 to 159.
				problems.Add($"A captured research report cannot supply readable text: {research.Title.Substring(0, Math.Min(research.Title.Length, 160))}. Inspect its saved research notes.");
			}
		}
		Entries = entries.AsReadOnly();
		Problems = problems.AsReadOnly();

		// Throws `InvalidDataException` when the relative path is missing, the file is empty, the
		// file exceeds the per-file-name limit, or the computed hash differs from `ContentHash`.
		byte[] Bytes(SpecificationEvidenceView source)
		{
			if (!files.TryGetValue(source.Source.RelativePath, out var bytes) || bytes.Length < 1 || bytes.Length > SpecificationEvidence.SourceByteLimit(source.FileName) ||
				ArtifactHash.Compute(bytes) != source.Source.ContentHash)
				throw new InvalidDataException("The captured document bytes do not match their recorded identity.");
			return bytes;
		}
	}

	public IReadOnlyList<SpecificationReadableDocument> Entries { get; }
	public IReadOnlyList<string> Problems { get; }

	public static SpecificationReadableDocument Require(SpecificationSnapshot snapshot, SpecificationDocumentSource document, string? evidenceHash = null)
	{
		// The first entry whose document compares equal with `==` wins. When `evidenceHash` is
		// null, entries from any evidence record can match.
		var entry = new SpecificationReadableDocuments(snapshot).Entries.FirstOrDefault(source =>
			source.Document == document && (evidenceHash is null || source.EvidenceHash == evidenceHash));
		return entry ?? throw new InvalidDataException("The original captured document or its research source is missing or differs from its retained identity.");
	}
}
