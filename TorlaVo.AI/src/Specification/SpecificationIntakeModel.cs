/*
 * Sends one guided specification request through a Semantic Kernel chat service built from the
 * current provider settings and turns the reply into a SpecificationModelResponse. Settings are
 * read again on every call, so a configuration change takes effect on the next request.
 * CreateExecutionSettings picks the token budget, reasoning effort and JSON response format from
 * the model id and the request's response-format name.
 */
using TorlaVo.AI.Configuration;
using TorlaVo.AI.Gateway;
using TorlaVo.Specification;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using OpenAI.Chat;

namespace TorlaVo.AI.Specification;

/// <summary>Semantic Kernel adapter for guided specification authoring; it owns no requirement state.</summary>
public sealed class SpecificationIntakeModel
    : ISpecificationIntakeModel
{
    private readonly Func<AiProviderSettings> settingsProvider;
    public SpecificationIntakeModel(Func<AiProviderSettings> settingsProvider)
    {
        this.settingsProvider = settingsProvider;
    }
    public async Task<SpecificationModelResponse> CompleteAsync(SpecificationIntakeRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        try
        {
            var settings = settingsProvider();
            var kernel = TorlaVoWebGateway.FromSettings(settings).CreateKernel(settings.ModelId);
            var chat = SpecificationSourceImageMessage.CreateHistory(request);
            // The model id is passed only for the OpenAI provider; any other provider gets null,
            // which leaves the 5000-token budget with no reasoning effort.
            var execution = CreateExecutionSettings(
                request,
                settings.Provider == AiProviderType.OpenAI ? settings.ModelId : null);
            var reply = await kernel
                .GetRequiredService<IChatCompletionService>()
                .GetChatMessageContentAsync(chat, execution, kernel, cancellationToken)
                .ConfigureAwait(false);
            // The reply is labelled with the provider name and the deployment name, falling back
            // to the model id when no deployment is set.
            return SpecificationModelReplies.Read(
                reply, settings.Provider.ToString(), settings.DeploymentName ?? settings.ModelId);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (SpecificationModelReplyException)
        {
            throw;
        }
        catch (Exception failure)
        {
            // Cancellation and reply-parsing failures propagate unchanged above; any other failure
            // is rewrapped with a user-facing message and kept as the inner exception.
            throw new InvalidOperationException(
                SpecificationProviderFailure.UserMessage(
                    failure,
                    "The specification AI request failed. Check the configured provider and retry. No draft changes were made."),
                failure);
        }
    }
    public static OpenAIPromptExecutionSettings CreateExecutionSettings(
        SpecificationIntakeRequest request, string? model = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Holds only for one specific model id with the intake or requirement-target schema and no
        // source images or circuit references; such text-only requests get 8000 tokens and low
        // effort.
        var withoutImages = model == "gpt-5.6-luna" &&
            request.ResponseFormat?.Name is "torlavo_specification_intake_v1"
                or "torlavo_requirement_targets_v1" &&
            (request.SourceImages?.Count ?? 0) <= 0 &&
            (request.CircuitVisualReferences?.Count ?? 0) <= 0;
        var circuitInterpretation = model == "gpt-5.6-luna" &&
            (request.ResponseFormat?.Name.StartsWith(
                "torlavo_circuit_exploration_v", StringComparison.Ordinal) == true ||
            request.ResponseFormat?.Name.StartsWith(
                "torlavo_source_coverage_v", StringComparison.Ordinal) == true ||
            request.ResponseFormat?.Name.StartsWith(
                "torlavo_circuit_answer_review_v", StringComparison.Ordinal) == true);
        // Among the circuit formats, only exploration is excluded here, so source-coverage and
        // answer-review requests take the smaller increment budget.
        var answerIncrementBudget = circuitInterpretation &&
            !request.ResponseFormat!.Name.StartsWith(
                "torlavo_circuit_exploration_v", StringComparison.Ordinal);
        // Example: with the matching model, "torlavo_circuit_exploration_v2" gives 40000 tokens
        // and medium effort, and "torlavo_source_coverage_v1" gives 25000 and low; any other
        // request gets 5000 and no effort setting.
        var budget = withoutImages ? 8000 : 5000;
        string? effort = withoutImages ? "low" : null;
        if (circuitInterpretation)
        {
            budget = answerIncrementBudget ? 25000 : 40000;
            effort = answerIncrementBudget
                ? "low"
                : "medium";
        }
        // With a schema, the format is a strict JSON schema under the request's name; without one
        // the model is only asked for some JSON object.
        return new OpenAIPromptExecutionSettings
        {
            MaxTokens = budget,
            ReasoningEffort = effort,
            ResponseFormat = request.ResponseFormat is { } format
                ? ChatResponseFormat.CreateJsonSchemaFormat(format.Name, BinaryData.FromString(format.Schema), null, true)
                : ChatResponseFormat.CreateJsonObjectFormat(),
        };
    }
}
