/*
 * Reads the extracted text for a prepared lookup on a thread-pool task, and only once that text is
 * in hand asks for a page image, and only when the reader wants images and the selected document
 * is a PDF. Rendering failures of the listed kinds become a result that carries the text and a
 * message instead of an image. Other exceptions, including cancellation, propagate.
 */
namespace TorlaVo.AI.Specification;

using TorlaVo.Specification;
using System.ComponentModel;

/// <summary>Reads text off the calling thread and then renders the requested page after the lookup is fixed.</summary>
public static class SpecificationSourcePageReading
{
    /// <summary>Prepares the lookup, reads text, and then renders the referenced page in an isolated worker.</summary>
    public static async Task<SpecificationSourcePageResult> ReadAsync(
        SpecificationSourceReader reader,
        Func<SpecificationReadableDocument, int, CancellationToken, Task<SpecificationSourceImage>>? renderer = null,
        CancellationToken token = default)
    {
        var lookup = reader.PrepareRead();
        var source = reader.Selected;
        var render = reader.IncludeImage && source.Document.Format == "pdf";
        var text = Task.Run(
            () => new SpecificationCircuitDocuments(reader.Snapshot).Read(lookup, token),
            token);
        // Awaiting the text first means a text failure or cancellation ends the call before any
        // renderer is started.
        var fact = await text.ConfigureAwait(false);
        if (!render)
        {
            return new SpecificationSourcePageResult(fact, null, null);
        }

        try
        {
            var draw = renderer ?? SpecificationSourceRenderer.RenderAsync;
            var image = await draw(source, lookup.Page!.Value, token).ConfigureAwait(false);
            // The image is checked against the page selected from the freshly extracted text, so
            // the picture is tied to the page the text came from.
            image.ValidatePage(new SpecificationDocumentExploration([fact]).Selected.Page);
            return new SpecificationSourcePageResult(fact, image, null);
        }
        catch (Exception exception) when (
            exception is InvalidDataException or IOException or InvalidOperationException or TimeoutException or Win32Exception or System.Text.Json.JsonException)
        {
            return new SpecificationSourcePageResult(
                fact,
                null,
                "The page image could not be prepared. The extracted text is available; retry rendering or inspect the original PDF before interpreting its diagram.");
        }
    }
}
