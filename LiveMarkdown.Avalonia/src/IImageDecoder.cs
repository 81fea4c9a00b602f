/*
 * Abstracts turning an image stream, with its source Uri and target Image control, into an
 * Avalonia IImage; the result type allows null.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;

namespace LiveMarkdown.Avalonia;

public interface IImageDecoder
{
    Task<IImage?> TryDecodeAsync(Image target, Stream stream, Uri uri, CancellationToken cancellationToken);
}
