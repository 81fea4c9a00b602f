/*
 * Acts as a worker entry point that reads a framed request from standard input: a fixed magic
 * prefix, a little-endian page number and byte length, then exactly that many PDF bytes. It
 * renders that page with PDFium through Docnet.Core and writes the image as JSON to standard
 * output. A return of 0 means success and 2 means any rejected or failed request, while null means
 * the arguments did not ask for worker mode.
 */
namespace TorlaVo.AI.Specification;

using Docnet.Core;
using Docnet.Core.Models;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Specification;
using SkiaSharp;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

/// <summary>Parses one PDF page and emits a PNG. No file, process, or network operation is reachable here.</summary>
public static class SpecificationSourceRenderWorker
{
    public static int? TryRun(string[] args)
    {
        // Only the exact single argument that the renderer's CreateWorker adds selects worker
        // mode.
        if (args.Length != 1 || args[0] != SpecificationSourceRenderer.WorkerArgument)
        {
            return null;
        }

        try
        {
            using var input = Console.OpenStandardInput();
            var magic = new byte[SpecificationSourceRenderer.Magic.Length];
            input.ReadExactly(magic);
            if (!magic.AsSpan().SequenceEqual(SpecificationSourceRenderer.Magic))
            {
                return 2;
            }

            var header = new byte[8];
            input.ReadExactly(header);
            var page = BinaryPrimitives.ReadInt32LittleEndian(header);
            var expected = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
            // The page must be 1 to 10,000 and the length 1 byte to 16 MiB, so a corrupt header
            // cannot cause a huge allocation below.
            if (page is < 1 or > 10_000 || expected is < 1 or > 16 * 1024 * 1024)
            {
                return 2;
            }

            var bytes = new byte[expected];
            input.ReadExactly(bytes);
            // Any byte after the declared document means the framing disagrees with the sender,
            // which closes its side right after writing.
            if (input.ReadByte() != -1)
            {
                return 2;
            }

            var image = Render(bytes, page);
            using var output = Console.OpenStandardOutput();
            JsonSerializer.Serialize(output, image, SpecificationSourceRenderer.JsonOptions);
            return 0;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return 2;
        }
    }

    private static SpecificationSourceImage Render(byte[] bytes, int pageNumber)
    {
        using var reader = DocLib.Instance.GetDocReader(bytes, new PageDimensions(2000, 2000));
        var count = reader.GetPageCount();
        if (count < pageNumber || count > 10_000)
        {
            throw new InvalidDataException("Invalid physical page.");
        }

        using var page = reader.GetPageReader(pageNumber - 1);
        var width = page.GetPageWidth();
        var height = page.GetPageHeight();
        // The reader was opened with 2000 by 2000 page dimensions, and the size it reports must
        // fall within 1 to 2000 on each side.
        if (width is < 1 or > 2000 || height is < 1 or > 2000)
        {
            throw new InvalidDataException("Invalid rendered dimensions.");
        }

        var raw = page.GetImage();
        // Each pixel is four BGRA bytes, so a 1000 by 1500 page must yield exactly 6,000,000
        // bytes. With both sides capped at 2000, the product stays within int range.
        if (raw.Length != checked(width * height * 4))
        {
            throw new InvalidDataException("Invalid rendered pixels.");
        }

        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        Marshal.Copy(raw, 0, bitmap.GetPixels(), raw.Length);
        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        // Clearing to white before drawing the premultiplied bitmap fills any transparent areas
        // with white, as the description string states.
        surface.Canvas.Clear(SKColors.White);
        surface.Canvas.DrawBitmap(bitmap, 0, 0);
        using var snapshot = surface.Snapshot();
        using var encoded = snapshot.Encode(SKEncodedImageFormat.Png, 100);
        var png = encoded.ToArray();
        var result = new SpecificationSourceImage(
            ArtifactHash.Compute(bytes).ToString(),
            pageNumber,
            count,
            width,
            height,
            $"PDFium via Docnet.Core {typeof(DocLib).Assembly.GetName().Version}; SkiaSharp {typeof(SKImage).Assembly.GetName().Version}; full page, white background, PNG, maximum 2000 pixels; {RuntimeInformation.RuntimeIdentifier}",
            ArtifactHash.Compute(png).ToString(),
            png);
        result.Validate();
        return result;
    }
}
