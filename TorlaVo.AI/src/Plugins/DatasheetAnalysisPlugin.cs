/*
 * Exposes a Semantic Kernel function that sends a local PDF datasheet to the TorlaVoWeb service
 * and returns the component analysis as a JSON string. The kernel function checks the client and
 * the file, then hands off to the static pipeline, which creates a ticket, uploads the PDF and
 * polls the ticket status every two seconds. Whenever the service waits for input, the pipeline
 * answers on the user's behalf, preferring choices that match the given component name, until the
 * status reaches Completed or Failed. HTTP and cancellation failures become JSON error objects,
 * while other exceptions reach the caller.
 */
using System.ComponentModel;
using System.Text.Json;

using Microsoft.SemanticKernel;

using TorlaVo.AI.Models;
using TorlaVo.AI.Services;

using Serilog;

namespace TorlaVo.AI.Plugins;

public sealed class DatasheetAnalysisPlugin
{
	static readonly ILogger s_log = Log.Logger.ForContext<DatasheetAnalysisPlugin>();

	readonly TorlaVoWebClient _client;

	public DatasheetAnalysisPlugin(TorlaVoWebClient client)
	{
		_client = client;
	}

	[KernelFunction("analyze_component_datasheet")]
	[Description("Analyzes a PDF datasheet to extract pin data, footprint recommendation, electrical parameters, and KiCad creation instructions. Use this when the user provides a datasheet PDF for component creation.")]
	public async Task<string> AnalyzeComponentDatasheet(
		[Description("Absolute path to the PDF datasheet file")] string pdfFilePath,
		[Description("Component name or part number (optional)")] string? componentName = null,
		[Description("Component type: ic, microcontroller, voltage_regulator, etc. (optional)")] string? componentType = null,
		[Description("Brief description of the component (optional)")] string? description = null)
	{
		// The constructor accepts any value, so a null client is handled here by returning a JSON
		// error instead of calling the service.
		if (_client is null)
		{
			s_log.Warning("DatasheetAnalysis plugin not configured — returning fallback");
			return JsonSerializer.Serialize(new { success = false, error = "Datasheet analysis is not available (TorlaVoWeb not configured). Configure a TorlaVoWeb provider in AI Settings to enable PDF analysis." }, TorlaVoWebClient.JsonOptions);
		}

		// A missing file is reported as a JSON error with the same success/error shape as the
		// other failures, rather than thrown.
		if (!File.Exists(pdfFilePath))
			return JsonSerializer.Serialize(new { success = false, error = $"File not found: {pdfFilePath}" }, TorlaVoWebClient.JsonOptions);

		try
		{
			ComponentAnalysisResult result = await RunFullPipelineAsync(_client, pdfFilePath, componentName, componentType, description);

			return JsonSerializer.Serialize(result, TorlaVoWebClient.JsonOptions);
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
		{
			s_log.Warning(ex, "Datasheet analysis API call failed for '{Path}'", pdfFilePath);
			return JsonSerializer.Serialize(new { success = false, error = $"Datasheet analysis API unavailable ({ex.GetType().Name}): {ex.Message}" }, TorlaVoWebClient.JsonOptions);
		}
	}

	/// <summary>
	/// Runs the full pipeline: creates a ticket, uploads the datasheet, polls until
	/// the pipeline reaches a terminal or user-input state, auto-resolves any
	/// clarifications/product selections, then retrieves and returns the result.
	/// </summary>
	public static async Task<ComponentAnalysisResult> RunFullPipelineAsync(
		TorlaVoWebClient client,
		string pdfFilePath,
		string? componentName,
		string? componentType,
		string? description)
	{
		// Create ticket
		CreateTicketResponse ticket = await client.CreateTicketAsync(componentName, componentType, description);
		s_log.Information("Created ticket {TicketId} for pipeline run", ticket.TicketId);

		// Upload datasheet
		await client.UploadDatasheetAsync(ticket.TicketId, pdfFilePath);

		// Poll until terminal or user-input state
		const int maxPolls = 300;
		const int pollIntervalMs = 2000;

		// 300 polls at 2000 ms give at least ten minutes of waiting, plus request time, before the
		// TimeoutException below.
		for (int i = 0; i < maxPolls; i++)
		{
			// The delay runs before each status request, so the first check happens two seconds
			// after the upload.
			await Task.Delay(pollIntervalMs);
			TicketStatusResponse status = await client.GetTicketStatusAsync(ticket.TicketId);

			// Any other status, such as one still in progress, matches no case, and the loop
			// simply polls again.
			switch (status.Status)
			{
				case "AwaitingUserProductSelection":
				{
					// Auto-select: pick matching part number or first option
					string? orderCode = status.AvailableOrderCodes?.FirstOrDefault()?.PartNumber;
					if (orderCode is null)
						throw new InvalidOperationException("No order codes available for auto-selection.");

					// If user specified a component name, try to match it
					if (componentName is not null)
					{
						// An exact, case-insensitive match overrides the default; for example,
						// componentName "abc-1" picks option "ABC-1" even if it is listed third.
						OrderCodeOption? matched = status.AvailableOrderCodes!.FirstOrDefault(
							oc => string.Equals(oc.PartNumber, componentName, StringComparison.OrdinalIgnoreCase));
						if (matched?.PartNumber is not null)
							orderCode = matched.PartNumber;
					}

					s_log.Information("Auto-selecting order code '{OrderCode}' for ticket {TicketId}", orderCode, ticket.TicketId);
					await client.SelectProductAsync(ticket.TicketId, orderCode);
					break;
				}

				case "AwaitingClarification":
				{
					ClarificationQuestion? q = status.ClarificationQuestion;
					// If no question is attached, nothing is sent and polling continues.
					if (q is null) break;

					// Auto-answer: pick the option matching componentName or the first option
					string answer;
					if (q.Options?.Count > 0)
					{
						// This is a substring match: componentName "XY12" picks option "xy12-B
						// variant", and with no name the first option is used.
						answer = q.Options.FirstOrDefault(o => componentName is not null && o.Contains(componentName, StringComparison.OrdinalIgnoreCase))
						         ?? q.Options[0];
					}
					else
					{
						// With no options, the answer is free text.
						answer = componentName ?? "use default variant";
					}

					s_log.Information("Auto-answering clarification '{QuestionId}' with '{Answer}' for ticket {TicketId}", q.QuestionId, answer, ticket.TicketId);
					await client.AnswerClarificationAsync(ticket.TicketId, q.QuestionId, answer);
					break;
				}

				case "AwaitingFootprintClarification":
				{
					// The first footprint is always taken; the component name plays no part here.
					string? footprint = status.AvailableFootprints?.FirstOrDefault();
					if (footprint is null)
						throw new InvalidOperationException("No footprints available for auto-selection.");

					s_log.Information("Auto-selecting footprint '{Footprint}' for ticket {TicketId}", footprint, ticket.TicketId);
					await client.SelectFootprintAsync(ticket.TicketId, footprint);
					break;
				}

				case "Completed":
					// This is the only successful exit from the loop.
					return await client.GetTicketResultAsync(ticket.TicketId);

				case "Failed":
					throw new InvalidOperationException($"Pipeline failed for ticket {ticket.TicketId}: {status.ErrorMessage}");
			}
		}

		throw new TimeoutException($"Pipeline did not complete within timeout for ticket {ticket.TicketId}.");
	}
}
