using System.Collections.Generic;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad.AI;

/// <summary>
/// An attachment together with its extracted text, optional preview image bytes
/// and, for documents, the loaded pages.
/// </summary>
public sealed partial record CompanionAttachmentContent(CompanionAttachment Attachment, string Text, byte[]? ImageBytes)
{
    /// <summary>
    /// Stays null unless set in an object initializer, since the constructor does not take it.
    /// </summary>
    public IReadOnlyList<ChecklistIssueDocumentPage>? DocumentPages { get; init; }
}
