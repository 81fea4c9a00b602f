using System.Text;

namespace TorlaVo.Specification.Transport;

/// <summary>
/// Defines the validated HTTP contract shared by the supplied routing infrastructure and thin clients.
/// </summary>
public static class SpecificationRemoteProtocol
{
    /// <summary>
    /// The stable base path relative to a tenant-bound API origin.
    /// </summary>
    public const string RoutePrefix = "/api/specifications/v1/projects";

    /// <summary>
    /// The maximum accepted action command body.
    /// </summary>
    public const int MaximumCommandBytes = 16 * 1024 * 1024;

    /// <summary>
    /// The maximum accepted evidence command including signed validation context.
    /// </summary>
    public const int MaximumEvidenceCommandBytes = 24 * 1024 * 1024;

    /// <summary>
    /// The maximum accepted server response.
    /// </summary>
    public const int MaximumResponseBytes = 128 * 1024 * 1024;

    /// <summary>
    /// Returns the validated route for a project workflow.
    /// </summary>
    /// <param name="projectId">The opaque tenant-scoped project identity.</param>
    /// <param name="workflowId">The stable workflow identity.</param>
    public static string WorkflowPath(Guid projectId, string workflowId)
    {
        ValidateWorkflow(workflowId);
        return ProjectPath(projectId) + "/workflows/" + workflowId;
    }

    /// <summary>
    /// Returns the validated route for a project root.
    /// </summary>
    /// <param name="projectId">The opaque tenant-scoped project identity.</param>
    public static string ProjectPath(Guid projectId)
    {
        // The empty Guid is rejected so that a route never names the all-zero project.
        if (projectId == Guid.Empty)
        {
            throw new ArgumentException("A project identity is required.", nameof(projectId));
        }

        // The "D" format yields the 36-character hyphenated lowercase form, so a given project
        // always produces the same path.
        return $"{RoutePrefix}/{projectId:D}";
    }

    /// <summary>
    /// Verifies that a workflow segment is safe for routing, storage paths and object identities.
    /// </summary>
    /// <param name="value">The route segment to validate.</param>
    public static void ValidateWorkflow(string value)
    {
        // An empty or null segment is rejected before any length or character test. Only the
        // listed ASCII characters pass, so separators, dots and uppercase letters can never reach
        // a route or storage path.
        if (string.IsNullOrEmpty(value) || value.Length > 80 ||
            value.Any(c =>
                c is not ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-')))
        {
            throw new ArgumentException(
                "Workflow identities must contain 1–80 lowercase ASCII letters, digits, underscores or hyphens.",
                nameof(value));
        }
    }

    /// <summary>
    /// Verifies that an exact 40-character hexadecimal Git object identity segment is present.
    /// </summary>
    /// <param name="value">The content address to validate.</param>
    public static void ValidateCommit(string value)
    {
        // The null check must come first because Length is read next. Upper- and lowercase hex are
        // both accepted, and the all-zero identity is rejected as not naming a real object.
        if (value is null || value.Length != 40 ||
            value.Any(static c => !char.IsAsciiHexDigit(c)) ||
            value.All(static c => c == '0'))
        {
            throw new ArgumentException(
                "An exact Git object identity is required.",
                nameof(value));
        }
    }

    /// <summary>
    /// Reads a bounded UTF-8 body without reporting oversized input as a protocol failure.
    /// </summary>
    /// <param name="stream">The input body.</param>
    /// <param name="limit">The accepted body limit.</param>
    /// <param name="cancellationToken">The cancellation signal for the read.</param>
    public static async Task<string> ReadJsonAsync(
        Stream stream,
        int limit,
        CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        var bytes = new byte[8192];
        while (true)
        {
            // Each read asks for at most one byte beyond the remaining allowance, so a body of
            // exactly limit bytes is accepted and one extra byte is enough to detect overflow. For
            // example, with limit 10 and 10 bytes buffered, the next read requests 1 byte.
            var read = await stream.ReadAsync(
                bytes.AsMemory(0, Math.Min(bytes.Length, limit - (int)buffer.Length + 1)),
                cancellationToken);
            if (read is 0)
            {
                break;
            }

            // Oversized input is reported by a dedicated exception rather than a protocol failure,
            // and it is thrown before the excess bytes are stored.
            if (buffer.Length + read > limit)
            {
                throw new SpecificationPayloadTooLargeException();
            }

            await buffer.WriteAsync(bytes.AsMemory(0, read), cancellationToken);
        }
        // Strict decoding throws on invalid UTF-8 instead of substituting replacement characters.
        // GetBuffer avoids a copy, but its capacity can exceed the content, so only Length bytes
        // are decoded.
        return new UTF8Encoding(false, true).GetString(
            buffer.GetBuffer(), 0, (int)buffer.Length);
    }
}

/// <summary>
/// Reports a remote specification payload above the supported boundary.
/// </summary>
public sealed class SpecificationPayloadTooLargeException : IOException
{
    /// <summary>Initializes the exception.</summary>
    public SpecificationPayloadTooLargeException()
        : base("The specification transfer exceeds the supported size.")
    {
    }
}
