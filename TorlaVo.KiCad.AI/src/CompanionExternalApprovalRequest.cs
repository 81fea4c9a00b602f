namespace TorlaVo.KiCad.AI;

/// <summary>
/// An outbound, Backend-initiated approval request for an <see cref="ExternalMcpInvocation"/>
/// (a call to a THIRD-PARTY MCP server), pushed to the Web layer over SignalR. The
/// external-server counterpart to <c>ApprovalRequestFrame</c>, which covers the
/// agent's OWN built-in operations; the sibling name flags that the two live in
/// different assemblies because Backend can't see the Web DTO that carries this
/// event to the browser. The Web translates a received frame back into the
/// <see cref="ExternalMcpInvocation"/> record and drives its gate — the SAME
/// queue-and-await-with-timeout stage a built-in op gets, shared with it so both
/// kinds of op queue onto each other and an external call caught mid-flight gets
/// the warning too. Backend owns the approval LIFECYCLE; the invocation it gates
/// and the decision the Web returns back are field-for-field identical, so no
/// second wire record is needed for either.
/// </summary>
/// <param name="RequestId">
/// Correlates the request with its response. Distinct from <c>TaskId</c>: the task
/// id identifies the long-running tool call (and keys the chat message), while the
/// request id identifies this one approval within that call's progress timeline.
/// </param>
/// <param name="Invocation">
/// The call awaiting approval — carries its own <c>TaskId</c>, which the web side
/// uses to file the card under the right in-flight message.
/// </param>
public sealed record CompanionExternalApprovalRequest(
    Guid RequestId,
    ExternalMcpInvocation Invocation);
