/*
 * Declares immutable records that carry results through the AI layer: the outcome of restoring a
 * persisted proposal with its status and message, and for external MCP calls the tool descriptions
 * and a status-plus-text result.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.AI;
using TorlaVo.Core;
using MEAITool = Microsoft.Extensions.AI.AITool;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel;

namespace TorlaVo.KiCad.AI;

#pragma warning disable SKEXP0001

/// <summary>Persisted proposal body and structured restore outcome.</summary>
public sealed record CompanionProposalRestoreOutcome(
    Guid TaskId,
    Guid? ProposalId,
    CompanionProposalRestoreStatus Status,
    string Message,
    CompanionProposal? Proposal = null,
    string? Description = null);

/// <summary>
/// InputSchema defaults to "{}", an empty JSON object, so a tool built without a schema still
/// carries valid JSON.
/// </summary>
public sealed record ExternalMcpToolInfo(
    string Name,
    string Description,
    string InputSchema = "{}");

/// <summary>
/// Tools defaults to null, so consumers must handle a result that carries only Status and Text with
/// no tool list.
/// </summary>
public sealed record ExternalMcpResult(
    string Status,
    string Text,
    IReadOnlyList<ExternalMcpToolInfo>? Tools = null);
