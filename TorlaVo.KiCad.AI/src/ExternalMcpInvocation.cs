namespace TorlaVo.KiCad.AI;

/// <summary>
/// One call the agent wants to issue to an EXTERNAL MCP server (a third-party MCP
/// such as SnapEDA — as opposed to a BUILT-IN tool). This is the normalized shape
/// the MCP client hands the gate before it actually calls <c>CallToolAsync</c>: it
/// carries only what the user needs in order to make an informed approve / deny
/// decision (which server, which tool, and the exact arguments that would leave
/// the device) and what we need to correlate the reply back to the right tool
/// invocation. Deliberately free of any ModelContextProtocol SDK type, so the gate
/// stays unit-testable on a plain console app.
///
/// <para>Parameters are carried as the RAW JSON the model supplied
/// (<paramref name="ArgumentsJson"/>) rather than a flattened display string, for
/// the same reason the built-in gate keeps <c>PfdRaw</c>: so the approval card can
/// render nested values faithfully instead of collapsing them. A flattened summary can be
/// produced client-side if a compact display form turns out to be wanted; the raw
/// JSON is the source of truth either way.</para>
/// </summary>
/// <param name="TaskId">
/// The long-running MCP task this call belongs to (see <see cref="ExternalMcpTask"/>),
/// or <see cref="Guid.Empty"/> for a synchronous call. This is the join key the
/// web side uses to attach each external approval request to its agent run (and so
/// to the chat message the approval slots into), so it is plumbed end-to-end from
/// the moment the MCP client mints the task id at the start of this call — before
/// the gate ever approves it.
/// </param>
public sealed record ExternalMcpInvocation(
    Guid TaskId,
    Guid ServerId,
    string ServerName,
    string Destination,
    string ToolName,
    string ArgumentsJson);
