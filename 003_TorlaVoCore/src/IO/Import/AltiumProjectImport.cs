/*
 * Immutable records holding one imported Altium project: name, file path, documents, board and
 * schematic import results, and variants.
 */
using System.Collections.Generic;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.IO.Import
{
    public sealed record AltiumProjectImport(
        string ProjectName,
        string ProjectFilePath,
        IReadOnlyList<AltiumProjectDocument> Documents,
        ImportResult Board,
        ImportResult<Schematic> Schematic,
        IReadOnlyList<AltiumVariantInfo> Variants);

    /// <summary>
    /// One document of the project, keeping both its relative and full path, its kind and an
    /// identifier.
    /// </summary>
    public sealed record AltiumProjectDocument(
        string RelativePath,
        string FullPath,
        AltiumProjectDocumentKind Kind,
        string UniqueId);
}
