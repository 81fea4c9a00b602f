/*
 * Checks the attachments of one companion message against fixed limits and turns their metadata
 * into text appended to the user's message. Validate checks each attachment's identity, name,
 * size, hash and kind-specific fields, then the totals across the message, and throws
 * PluginException at the first failure. FormatMetadata reruns Validate on one attachment so that
 * only metadata that passes is printed. FormatUserMessage joins those lines under an
 * "Attachments:" heading.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace TorlaVo.KiCad.Core.Companion;

public static class CompanionAttachmentLimits
{
    public const int MaxCount = 4;
    /// <summary>
    /// 8 MiB is 8,388,608 bytes.
    /// </summary>
    public const int MaxFileBytes = 8 * 1024 * 1024;
    public const int MaxTotalBytes = 20 * 1024 * 1024;
    public const int MaxImagePixels = 16_000_000;
    public const int MaxTextCharacters = 32000;
    public const int MaxTotalTextCharacters = 64000;
    public const int MaxPdfPages = 50;
    public const int MaxStoredCount = 128;
    public const int MaxStoredBytes = 256 * 1024 * 1024;

    public static void Validate(Guid taskId, IReadOnlyList<CompanionAttachment> attachments)
    {
        // A null list fails the same way as a list that is too long. An empty list passes and
        // totals zero.
        if (attachments == null || attachments.Count > MaxCount) throw new PluginException("Attach at most four files or images per message.");
        var ids = new HashSet<Guid>();
        long bytes = 0;
        long textCharacters = 0;
        foreach (var attachment in attachments)
        {
            // ids.Add returns false for an Id already seen, so duplicates are rejected. A name
            // must not contain path separators or a colon and must not be "." or "..". Sha256 must
            // be exactly 64 hex digits, in either case.
            bool invalid = attachment == null
                || attachment.Id == Guid.Empty
                || attachment.TaskId != taskId
                || !ids.Add(attachment.Id)
                || string.IsNullOrWhiteSpace(attachment.Name)
                || attachment.Name.Length > 160
                || attachment.Name is "." or ".."
                || attachment.Name.Any(character => char.IsControl(character) || character is '/' or '\\' or ':')
                || attachment.ByteLength <= 0
                || attachment.ByteLength > MaxFileBytes
                || attachment.Sha256 == null
                || attachment.Sha256.Length != 64
                || attachment.Sha256.Any(character => !char.IsAsciiHexDigit(character));
            if (invalid) throw new PluginException("The attachment metadata is invalid or belongs to another task.");
            // Any Kind other than the three listed is invalid. Each kind also requires the other
            // kinds' fields to be null. The pixel product is computed as a long so that 50000 x
            // 50000 cannot overflow int. 4000 x 4000 = 16,000,000 passes, and 4001 x 4000 fails.
            invalid = attachment.Kind switch
            {
                "image" =>
                    attachment.MediaType != "image/png"
                    || attachment.PixelWidth is null or <= 0
                    || attachment.PixelHeight is null or <= 0
                    || (long)attachment.PixelWidth.Value * attachment.PixelHeight.Value > MaxImagePixels
                    || attachment.PageCount is not null
                    || attachment.TextLength is not null,
                "text" =>
                    attachment.MediaType != "text/plain"
                    || attachment.TextLength is null or <= 0 or > MaxTextCharacters
                    || attachment.PixelWidth is not null
                    || attachment.PixelHeight is not null
                    || attachment.PageCount is not null,
                "pdf" =>
                    attachment.MediaType != "application/pdf"
                    || attachment.TextLength is null or <= 0 or > MaxTextCharacters
                    || attachment.PixelWidth is not null
                    || attachment.PixelHeight is not null
                    || attachment.PageCount is null or <= 0 or > MaxPdfPages,
                _ => true
            };
            if (invalid) throw new PluginException("The attachment format or dimensions are invalid.");
            bytes += attachment.ByteLength;
            // Images add no text characters, since their TextLength must be null.
            textCharacters += attachment.TextLength ?? 0;
        }
        // Totals are checked only after every item passes on its own. For example, three 8 MiB
        // files pass one by one but reach 24 MiB and fail. Two texts of 32000 characters reach
        // exactly 64000 and pass.
        if (bytes > MaxTotalBytes || textCharacters > MaxTotalTextCharacters) throw new PluginException("Attachments in one message must total at most 20 MiB and 64000 extracted text characters.");
    }

    public static string FormatMetadata(CompanionAttachment attachment)
    {
        if (attachment == null) return "Unavailable attachment metadata";
        try
        {
            // The check uses the attachment's own TaskId, so the task match always holds here.
            // Wrapping the attachment in a single-item list applies the totals to this attachment
            // alone.
            Validate(attachment.TaskId, [attachment]);
        }
        catch (PluginException)
        {
            return "Unavailable attachment metadata";
        }
        // The default branch serves only "text", because validation has already rejected unknown
        // kinds.
        return attachment.Kind switch
        {
            "image" => $"{attachment.Name} ({attachment.PixelWidth} x {attachment.PixelHeight}, image)",
            "pdf" => $"{attachment.Name} ({attachment.PageCount} pages, extracted text only)",
            _ => $"{attachment.Name} ({attachment.TextLength} text characters)"
        };
    }

    /// <summary>
    /// The blank-line separator is added only when the message is non-empty. A null or empty list
    /// returns the message unchanged. Each entry is validated separately, so the per-message count
    /// and totals are not rechecked here.
    /// </summary>
    public static string FormatUserMessage(string message, IReadOnlyList<CompanionAttachment> attachments)
        => attachments is { Count: > 0 }
            ? message + (message.Length > 0 ? "\n\n" : "") + "Attachments:\n" + string.Join("\n", attachments.Select(attachment => "- " + FormatMetadata(attachment)))
            : message;
}
