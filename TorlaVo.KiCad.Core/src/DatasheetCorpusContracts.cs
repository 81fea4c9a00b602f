/*
 * Immutable records hold datasheet corpus documents and a lookup that pairs the documents found
 * with notes on missing information.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

public sealed record DatasheetCorpusDocument(
    Guid PublicId,
    string Title,
    string MatchedMpn,
    string Manufacturer,
    string DocumentNumber,
    string Revision,
    int? PageCount,
    string SourceUri,
    string Markdown,
    string VendorUri)
{
    /// <summary>
    /// Keeps this fixed label unless an initializer or with-expression sets another.
    /// </summary>
    public string Origin
    {
        get;
        init;
    } = "TorlaVoWeb datasheet corpus";

    /// <summary>
    /// System.Text.Json leaves this property out of JSON.
    /// </summary>
    [JsonIgnore]
    public string? PdfDownloadUri
    {
        get;
        init;
    }

    public override string ToString()
    {
        // Formats culture-independently; "D" writes the GUID hyphenated without braces.
        return FormattableString.Invariant($"TorlaVoWeb datasheet {PublicId:D}: {Title}");
    }
}

public sealed record DatasheetCorpusLookup(
    IReadOnlyList<DatasheetCorpusDocument> Documents,
    IReadOnlyList<string> MissingInformation);
