using SkiaSharp;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;
using UglyToad.PdfPig;

namespace TorlaVo.KiCad.AI;

public sealed partial class CompanionAttachmentService
{
  /// <summary>
  /// Attachments are taken only while the task accepts new input: the same Draft, Paused or Failed
  /// states in which mentions are offered.
  /// </summary>
  private async Task ValidateImportTaskAsync(System.Guid taskId, CancellationToken cancellationToken)
  {
    var task = await taskStore.GetAsync(taskId, cancellationToken).ConfigureAwait(false);
    if (task.Status is not (CompanionTaskStatus.Draft or CompanionTaskStatus.Paused or CompanionTaskStatus.Failed))
      throw new PluginException("Resume or recover this task before attaching files.");
  }

  /// <summary>
  /// Decodes PNG, JPEG or WebP, applies the EXIF orientation and re-encodes as PNG, so the stored
  /// image is what the model sees. The pixel count is checked before the pixels are decoded.
  /// </summary>
  private static Prepared PrepareImage(byte[] bytes, CancellationToken cancellationToken)
  {
    using var codec = SKCodec.Create(new SKMemoryStream(bytes))
      ?? throw new PluginException("The image could not be decoded. Attach a valid PNG, JPEG or WebP file.");
    if ((long)codec.Info.Width * codec.Info.Height is <= 0 or > CompanionAttachmentLimits.MaxImagePixels)
      throw new PluginException("Images must be at most 16 megapixels.");
    cancellationToken.ThrowIfCancellationRequested();
    using var decoded = SKBitmap.Decode(codec)
      ?? throw new PluginException("The image could not be decoded. Attach a valid PNG, JPEG or WebP file.");
    using var oriented = OrientImage(decoded, codec.EncodedOrigin);
    var image = oriented ?? decoded;
    cancellationToken.ThrowIfCancellationRequested();
    using var png = image.Encode(SKEncodedImageFormat.Png, 100)
      ?? throw new PluginException("The image could not be converted for the AI request.");
    var encoded = png.ToArray();
    if (encoded.Length > CompanionAttachmentLimits.MaxFileBytes)
      throw new PluginException("Each attachment must be at most 8 MiB.");
    return new Prepared("image", "image/png", encoded, Width: image.Width, Height: image.Height);
  }

  /// <summary>
  /// Extracts the text of each page with PdfPig. Only text is kept: a PDF without extractable
  /// text (a scan) is refused rather than sent as empty content.
  /// </summary>
  private static Prepared PreparePdf(byte[] bytes, CancellationToken cancellationToken)
  {
    var pages = new List<ChecklistIssueDocumentPage>();
    int pageCount;
    try
    {
      using var document = PdfDocument.Open(bytes);
      pageCount = document.NumberOfPages;
      if (pageCount is <= 0 or > CompanionAttachmentLimits.MaxPdfPages)
        throw new PluginException("PDF attachments must have between 1 and 50 pages.");
      for (var number = 1; number <= pageCount; number++)
      {
        cancellationToken.ThrowIfCancellationRequested();
        var text = document.GetPage(number).Text;
        if (!string.IsNullOrWhiteSpace(text)) pages.Add(new ChecklistIssueDocumentPage(number, text.Trim()));
      }
    }
    catch (System.Exception exception) when (exception is not (PluginException or System.OperationCanceledException))
    {
      throw new PluginException("The PDF could not be read. Attach an unencrypted PDF with extractable text.");
    }
    if (pages.Count == 0)
      throw new PluginException("This PDF has no extractable text. Scanned pages are not supported; attach images instead.");
    var joined = string.Join("\n\n", pages.Select(page => $"--- Page {page.PageNumber} ---\n{page.Text}"));
    if (joined.Length > CompanionAttachmentLimits.MaxTextCharacters)
      throw new PluginException("PDF attachments must contain at most 32000 characters of text. Attach a shorter excerpt.");
    return new Prepared("pdf", "application/pdf", bytes, joined, Pages: pageCount, DocumentPages: pages);
  }
}
