/*
 * Runs chat turns of CompanionAiSession against the model route of a CloudServer served over https
 * through HttpsCloud. TaskAsync creates a new design task named demo in a task store under the
 * temporary root. Session binds a session for that task to the TorlaVoWeb provider at the server's
 * /v1 endpoint, using the given key. TurnAsync sends one message and joins the streamed chunks
 * into the answer. The tests check that the route echoes what was sent and that tools named in the
 * message run through the session's router and brokers.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using TorlaVo.AI.Configuration;
using TorlaVo.CloudStub;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.Engineering;
using Xunit;

namespace TorlaVo.Tests.Cloud;

/// <summary>
/// Chat turns of the Companion session against the cloud stand-in's model route, served over https
/// with a certificate .NET trusts (current-user root store) for the test's duration, since the
/// session takes only trusted https.
/// </summary>
public sealed class ModelRouteTests : IAsyncLifetime
{
    private readonly string _root = Directory.CreateTempSubdirectory("torlavo-model-").FullName;
    private HttpsCloud _cloud = null!;
    private string _url = "";
    private string _key = "";

    public async Task InitializeAsync()
    {
        _cloud = await HttpsCloud.StartAsync(_root);
        (_url, _key) = (_cloud.Url, _cloud.Key);
    }

    public async Task DisposeAsync()
    {
        await _cloud.DisposeAsync();
        Directory.Delete(_root, true);
    }

    private async Task<(CompanionTaskStore Tasks, CompanionTaskRecord Task)> TaskAsync()
    {
        var tasks = new CompanionTaskStore(Path.Combine(_root, "store"));
        // The demo design task gives the session a project, whose board later appears as
        // demo.kicad_pcb.
        return (tasks, await tasks.CreateDesignAsync(new NewDesignTaskRequest("Chat", _root, "demo")));
    }

    private CompanionAiSession Session(CompanionTaskStore tasks, Guid task, string key) =>
        new(task, new CompanionToolRouter(tasks, new EngineeringReviewService()), new AiProviderSettings
        {
            Provider = AiProviderType.TorlaVoWeb, Endpoint = _url + "/v1", ModelId = "pcb-assist-lite", ApiKey = key,
        });

    private static async Task<string> TurnAsync(CompanionAiSession session, string message, IReadOnlyList<CompanionAttachment>? attachments = null)
    {
        var streamed = new StringBuilder();
        // The answer is complete only when the stream ends, so every chunk is appended before it
        // returns.
        await foreach (var chunk in session.StreamAsync(message, attachments ?? [])) streamed.Append(chunk);
        return streamed.ToString();
    }

    [Fact]
    public async Task Chat_turn_with_a_file_and_an_image_is_answered_from_what_was_sent()
    {
        var (tasks, task) = await TaskAsync();
        var notes = Path.Combine(_root, "notes.txt");
        File.WriteAllText(notes, "Supply rail 3V3 at 2 A");
        var attachments = new CompanionAttachmentService(tasks);
        // The file and the image are imported into the task first and then passed as attachments
        // of the turn.
        var file = await attachments.ImportFileAsync(task.Id, notes);
        var image = await attachments.ImportImageAsync(task.Id, "shot.png",
            Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));

        var answer = await TurnAsync(Session(tasks, task.Id, _key), "Is the rail wide enough", [file, image]);

        // The answer quotes the question, gives the image's media type, and includes the file's
        // text and the tool name. This shows each part of the request reached the route.
        Assert.StartsWith("You asked:\n> Is the rail wide enough\n", answer);
        Assert.Contains("- an image: image/png, ", answer);
        Assert.Contains("Supply rail 3V3 at 2 A", answer);
        Assert.Contains("`CompanionEngineering-engineering`", answer);
        // With a key the server does not accept, the turn fails; the exception type is not pinned
        // down.
        await Assert.ThrowsAnyAsync<Exception>(() => TurnAsync(Session(tasks, task.Id, "not-the-key"), "hello"));
    }

    [Fact]
    public async Task Spelled_out_tool_call_runs_the_engineering_tool_and_its_result_is_summed_up()
    {
        var (tasks, task) = await TaskAsync();

        // The message spells out a tool name followed by JSON arguments. The session runs that
        // tool, and the answer opens with a summary of its result.
        var answer = await TurnAsync(Session(tasks, task.Id, _key), """Run CompanionEngineering-engineering {"operation":"documents"} now""");

        Assert.StartsWith("`CompanionEngineering-engineering` returned an object with board: demo.kicad_pcb;", answer);
    }

    [Fact]
    public async Task Question_asked_through_the_tool_is_shown_answered_and_summed_up()
    {
        var (tasks, task) = await TaskAsync();
        var questions = new CompanionQuestionBroker(tasks);
        var published = new TaskCompletionSource<CompanionQuestionRequest>();
        // Changed can fire for other state changes too, so only a pending question completes the
        // source, and TrySetResult ignores any later ones.
        questions.Changed += id => { if (questions.GetPending(id) is { } pending) published.TrySetResult(pending); };
        var session = new CompanionAiSession(task.Id, new CompanionToolRouter(tasks, new EngineeringReviewService()), new AiProviderSettings
        {
            Provider = AiProviderType.TorlaVoWeb, Endpoint = _url + "/v1", ModelId = "pcb-assist-lite", ApiKey = _key,
        }, questions: questions);

        // Not awaited yet: the turn stays open until the question is answered, so the test answers
        // it first.
        var turn = TurnAsync(session, """CompanionEngineering-ask_user {"questions":[{"id":"colour","prompt":"Which LED colour","options":[{"id":"red","label":"Red"},{"id":"green","label":"Green"}]}]}""");
        var request = await published.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // Answers the colour question with the red option, which lets the turn go on.
        await questions.SubmitAsync(task.Id, request.RequestId, [new CompanionQuestionAnswer("colour", "red", null)], CancellationToken.None);

        // The summary lists the single answer, and nothing is left pending afterwards.
        Assert.Contains("status: answered; answers: 1 entries (questionId=colour optionId=red)", await turn);
        Assert.Null(questions.GetPending(task.Id));
    }

    [Fact]
    public async Task Proposal_prepared_through_the_tool_is_applied_after_review_and_refused_under_read_only()
    {
        var (tasks, task) = await TaskAsync();
        var router = new CompanionToolRouter(tasks, new EngineeringReviewService());
        var session = new CompanionAiSession(task.Id, router, new AiProviderSettings
        {
            Provider = AiProviderType.TorlaVoWeb, Endpoint = _url + "/v1", ModelId = "pcb-assist-lite", ApiKey = _key,
        });
        // argumentsJson is itself a JSON string, hence the escaped quotes. It asks for one
        // schematic wire from (10, 10) to (30, 10) mm.
        const string edit = """CompanionEngineering-engineering {"operation":"propose_edits","argumentsJson":"{\"document\":\"schematic\",\"edits\":[{\"operation\":\"add_wire\",\"arguments\":{\"x1Mm\":10,\"y1Mm\":10,\"x2Mm\":30,\"y2Mm\":10}}]}"}""";
        // The schematic sits beside the project file, with the .kicad_sch extension.
        var schematic = Path.ChangeExtension(task.ProjectPath!, ".kicad_sch");

        // At first the edit is only recorded as a proposal. The file changes when
        // ApplyReviewedAsync applies it, and the proposal list is empty afterwards.
        Assert.Contains("Status: awaiting_user_review; Applied: false", await TurnAsync(session, edit));
        var proposal = Assert.Single(router.GetProposals(task.Id));
        await router.ApplyReviewedAsync(task.Id, proposal.Id);
        Assert.Contains("(wire", File.ReadAllText(schematic));
        Assert.Empty(router.GetProposals(task.Id));

        // Under read-only access the same message is rejected, no proposal is recorded, and the
        // schematic keeps its saved bytes.
        await tasks.ChangeAccessModeAsync(task.Id, CompanionAccessMode.ReadOnly);
        var saved = File.ReadAllBytes(schematic);
        Assert.Contains("status: rejected; operation: propose_edits; message: This task has Read only access", await TurnAsync(session, edit));
        Assert.Empty(router.GetProposals(task.Id));
        Assert.Equal(saved, File.ReadAllBytes(schematic));
    }

    [Fact]
    public async Task External_mcp_tool_called_from_the_chat_runs_after_approval()
    {
        var (tasks, task) = await TaskAsync();
        // A stdio server launched as dotnet running the plugin assembly with --mcp-test-server,
        // which provides the echo tool the message calls.
        var server = new ExternalMcpServerConfig(Guid.NewGuid(), "selftest", true, true, ExternalMcpTransport.Stdio, "", "dotnet",
            [Path.Combine(AppContext.BaseDirectory, "TorlaVoKiCADPlugin.dll"), "--mcp-test-server"]);
        var approvals = new CompanionExternalApprovalBroker();
        // Approves each pending request as soon as it appears. The resolve task is discarded
        // because the turn itself waits for the approval.
        approvals.Changed += id => { if (approvals.GetPending(id) is { } pending) _ = approvals.ResolveAsync(id, pending.RequestId, true, CancellationToken.None); };
        var session = new CompanionAiSession(task.Id, new CompanionToolRouter(tasks, new EngineeringReviewService()), new AiProviderSettings
        {
            Provider = AiProviderType.TorlaVoWeb, Endpoint = _url + "/v1", ModelId = "pcb-assist-lite", ApiKey = _key,
        }, externalMcp: new ExternalMcpClientService(new ExternalMcpCredentialStore(), () => [server]), externalApprovals: approvals);

        // The two-minute limit leaves room to start the external process, and the tool's echoed
        // text must come back in the answer.
        var answer = await TurnAsync(session, $$"""ExternalMcp-external_mcp {"operation":"call","serverId":"{{server.Id}}","toolName":"echo","argumentsJson":"{\"text\":\"hello from the chat\"}"}""").WaitAsync(TimeSpan.FromMinutes(2));

        Assert.Contains("status: ok; text: hello from the chat", answer);
    }
}
