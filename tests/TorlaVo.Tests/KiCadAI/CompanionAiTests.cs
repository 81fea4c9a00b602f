/*
 * Exercises the AI side of the Companion against local endpoints that speak the OpenAI chat
 * completions format. A plain HTTP listener serves the gateway, a Kestrel server over HTTPS serves
 * the chat session, and a delegate returning set answers serves the checklist evaluator. Each
 * endpoint builds its answer from what it receives, echoing the last user message and the offered
 * tools, so the assertions can tell which prompt and tools were sent. The tool router test uses no
 * model. It checks that a proposed edit is held for review and refused once the task turns read
 * only.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using TorlaVo.AI.Configuration;
using TorlaVo.AI.Gateway;
using TorlaVo.KiCad.AI;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Checklists;
using TorlaVo.KiCad.Core.Companion;
using TorlaVo.KiCad.Engineering;
using Xunit;

namespace TorlaVo.Tests.KiCadAI;

public class CompanionAiTests
{
    /// <summary>
    /// The gateway test expects this function to be offered as the tool "Board-board_summary".
    /// </summary>
    public sealed class BoardPlugin
    {
        [KernelFunction("board_summary"), Description("Summarizes the saved board.")]
        public string BoardSummary() => "2 layers";
    }

    /// <summary>
    /// An OpenAI-compatible endpoint on loopback: it records each request and answers with the
    /// offered tool names and the last user message, so the reply depends on what was sent.
    /// </summary>
    private static (string Endpoint, List<(string Path, string? Auth, string? Run, JsonObject Body)> Seen, Task Server) StartEndpoint(int replies)
    {
        // A TcpListener bound to port 0 gets a free port from the system. It is stopped so the
        // HttpListener can use the same port number in its prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var seen = new List<(string, string?, string?, JsonObject)>();
        var server = Task.Run(async () =>
        {
            // The loop serves exactly the given number of requests, then stops the listener and
            // ends the task. Callers wait on that task to know every request was recorded.
            for (int i = 0; i < replies; i++)
            {
                var context = await listener.GetContextAsync();
                using var reader = new StreamReader(context.Request.InputStream);
                var body = JsonNode.Parse(await reader.ReadToEndAsync())!.AsObject();
                seen.Add((context.Request.Url!.AbsolutePath, context.Request.Headers["Authorization"],
                    context.Request.Headers["X-PCBA-Run"], body));
                // A request without a tools array gives an empty list, which appears as "tools=[]"
                // in the reply.
                var tools = body["tools"]?.AsArray().Select(t => t!["function"]!["name"]!.GetValue<string>()) ?? [];
                var last = body["messages"]!.AsArray().Last(m => m!["role"]!.GetValue<string>() == "user")!["content"]!;
                // User content arrives either as a plain string or as an array of parts; only the
                // first part's text is echoed.
                string text = last is JsonArray parts ? parts[0]!["text"]!.GetValue<string>() : last.GetValue<string>();
                // The reply is a complete, non-streamed completion with finish reason "stop" and
                // fixed usage of 12 prompt and 5 completion tokens. No tool call follows, and the
                // token figures can be checked.
                var answer = new JsonObject
                {
                    ["id"] = "c1", ["object"] = "chat.completion", ["created"] = 1, ["model"] = body["model"]!.GetValue<string>(),
                    ["choices"] = new JsonArray(new JsonObject
                    {
                        ["index"] = 0, ["finish_reason"] = "stop",
                        ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = $"tools=[{string.Join(",", tools)}] you said: {text}" },
                    }),
                    ["usage"] = new JsonObject { ["prompt_tokens"] = 12, ["completion_tokens"] = 5, ["total_tokens"] = 17 },
                };
                var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
            listener.Stop();
        });
        return ($"http://127.0.0.1:{port}/v1", seen, server);
    }

    [Fact]
    public async Task Chat_turn_through_the_gateway_carries_route_key_and_tools_and_returns_the_answer()
    {
        // Two replies are served: one for the kernel's chat call and one for CompleteAsync.
        var (endpoint, seen, server) = StartEndpoint(replies: 2);
        var gateway = TorlaVoWebGateway.FromSettings(new AiProviderSettings
        {
            Provider = AiProviderType.TorlaVoWeb, Endpoint = endpoint, ModelId = "pcb-assist-lite", ApiKey = "key-123",
        });

        var kernel = gateway.CreateKernel("pcb-assist-lite", new BoardPlugin());
        var history = new ChatHistory();
        history.AddUserMessage("check my board");
        // Auto function choice offers the plugin's function as a tool. The server answers with
        // plain text and "stop", so the turn ends after one request.
        var reply = await kernel.GetRequiredService<IChatCompletionService>().GetChatMessageContentAsync(history,
            new OpenAIPromptExecutionSettings { FunctionChoiceBehavior = FunctionChoiceBehavior.Auto(), MaxTokens = 300 }, kernel);

        // This call sends "be brief" as a system message ahead of the prompt, with a cap of 200
        // tokens and no tools.
        var completion = await gateway.CompleteAsync(new LlmRequest("pcb-assist-lite", "hello", "be brief", 200));
        // Waiting for the server task guarantees both requests are recorded before the seen list
        // is inspected.
        await server.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal("tools=[Board-board_summary] you said: check my board", reply.Content);
        Assert.Equal("tools=[] you said: hello", completion.Content);
        Assert.True(completion.Usage.IsAuthoritative);
        Assert.Equal(12, completion.Usage.InputTokens);
        Assert.All(seen, request =>
        {
            Assert.Equal("/v1/chat/completions", request.Path);
            Assert.Equal("Bearer key-123", request.Auth);
            Assert.False(string.IsNullOrEmpty(request.Run));
            Assert.Equal("pcb-assist-lite", request.Body["model"]!.GetValue<string>());
        });
        // The completion cap reaches the gateway as max_tokens from both the connector and CompleteAsync.
        Assert.Equal(300, seen[0].Body["max_tokens"]!.GetValue<int>());
        Assert.Equal(200, seen[1].Body["max_tokens"]!.GetValue<int>());
        Assert.Equal("system", seen[1].Body["messages"]![0]!["role"]!.GetValue<string>());
    }

    [Fact]
    public async Task Checklist_evaluator_turns_a_cited_model_answer_into_check_results_and_refuses_an_unsupported_pass()
    {
        // The answer below repeats the design hash and footprint id in upper case and cites
        // "./board.kicad_pcb". The checks expect all three to come back in the captured forms.
        string sha = new('a', 64);
        var footprint = "0f8fad5b-d9cb-469f-a165-70867728950e";
        using var inputs = JsonDocument.Parse("""{"datasheet":"https://example.com/c3.pdf"}""");
        using var context = JsonDocument.Parse("""{"taskId":"t1","documents":[]}""");
        var request = new ChecklistAiRequest(
            new CheckDefinition { Id = "decoupling", Title = "Decoupling capacitor near U1", Severity = "error" },
            context.RootElement,
            new Dictionary<string, JsonElement> { ["datasheet"] = inputs.RootElement.GetProperty("datasheet") },
            [new ChecklistCapturedInput("board.kicad_pcb", sha)],
            [new CrossProbeTarget { ComponentReference = "C3", FootprintUuid = footprint }],
            new ReviewFingerprint { DesignSha256 = sha, InputsSha256 = new string('b', 64) },
            CoverageComplete: true);
        // The $$ raw string interpolates through doubled braces, so single braces stay literal
        // JSON. Only the outcome and the missing-input list change between calls.
        string Answer(string outcome, string missing) => $$"""
            {"checkId":"decoupling","outcome":"{{outcome}}","summary":"C3 is 18 mm from U1.","missingInputs":[{{missing}}],"assumptions":[],
             "targets":[{"componentReference":"C3","footprintUuid":"{{footprint}}"}],
             "evidence":[{"source":"./board.kicad_pcb","revision":"{{sha.ToUpperInvariant()}}","location":"C3 pad 1","description":"C3 is 18 mm from U1 pin 4.",
               "uri":"https://example.com/c3.pdf","severity":"error","ruleId":"decoupling_distance","category":"violations","excluded":false,
               "itemDescriptions":["C3"],"omittedItemCount":0,"targets":[{"componentReference":"C3","footprintUuid":"{{footprint.ToUpperInvariant()}}"}]}]}
            """;
        var sent = new List<LlmRequest>();
        string reply = Answer("failed", "");
        // The delegate reads the captured reply variable on each call, so reassigning it changes
        // the next answer.
        var evaluator = new ChecklistAiEvaluator("pcb-assist-lite", (call, _) => { sent.Add(call); return Task.FromResult(reply); });

        var failed = await evaluator.EvaluateAsync(request);
        // A pass that still lists a missing input is expected to come back as needs_information.
        reply = Answer("passed", "\"U1 supply current\"");
        var refused = await evaluator.EvaluateAsync(request);
        // A review input too large for the evidence budget is left out, so a pass cannot stand.
        using var notes = JsonDocument.Parse(JsonSerializer.Serialize(new string('n', 50_000)));
        reply = Answer("passed", "");
        // The copy adds a 50 000-character notes input beside the datasheet, while the model again
        // claims a pass with nothing missing.
        var partial = await evaluator.EvaluateAsync(request with
        {
            Inputs = new Dictionary<string, JsonElement>(request.Inputs) { ["notes"] = notes.RootElement }
        });

        Assert.Equal("pcb-assist-lite", sent[0].Route);
        Assert.Contains("decoupling", sent[0].Prompt);
        Assert.False(string.IsNullOrEmpty(sent[0].System));
        Assert.True(failed.Outcome == "failed", failed.Summary);
        Assert.Equal("error", failed.Severity);
        var evidence = Assert.Single(failed.Evidence);
        Assert.Equal("board.kicad_pcb", evidence.Source);
        Assert.Equal(sha, evidence.Revision);
        // The footprint id was returned in upper case but is expected back in the lower case it
        // was sent in.
        Assert.Equal(footprint, Assert.Single(evidence.Targets).FootprintUuid);
        Assert.Equal("needs_information", refused.Outcome);
        Assert.StartsWith("AI returned an invalid pass result.", refused.Summary);
        Assert.Equal("needs_information", partial.Outcome);
    }

    [Fact]
    public async Task Tool_router_prepares_an_edit_under_review_access_and_refuses_it_under_read_only()
    {
        var root = Directory.CreateTempSubdirectory("torlavo-router-").FullName;
        var tasks = new CompanionTaskStore(Path.Combine(root, "store"));
        var task = await tasks.CreateDesignAsync(new NewDesignTaskRequest("Router", root, "demo"));
        var router = new CompanionToolRouter(tasks, new EngineeringReviewService());
        using var edit = JsonDocument.Parse("""
            {"document":"schematic","edits":[{"operation":"add_wire","arguments":{"x1Mm":10,"y1Mm":10,"x2Mm":30,"y2Mm":10}}]}
            """);
        var schematic = Path.ChangeExtension(task.ProjectPath!, ".kicad_sch");
        var saved = await File.ReadAllBytesAsync(schematic);

        // propose_edits only prepares the wire: it stores a proposal awaiting review and leaves
        // the schematic file untouched.
        var prepared = JsonNode.Parse(await router.ExecuteAsync(task.Id, "propose_edits", edit.RootElement))!;
        // Switching to read only also increments AccessRevision, after which the router refuses
        // the same edit.
        await tasks.UpdateAsync(task.Id, record => record with { AccessMode = CompanionAccessMode.ReadOnly, AccessRevision = record.AccessRevision + 1 }, CancellationToken.None);
        var refused = await Assert.ThrowsAsync<PluginException>(() => router.ExecuteAsync(task.Id, "propose_edits", edit.RootElement));
        var inspected = JsonNode.Parse(await router.ExecuteAsync(task.Id, "inspect", JsonDocument.Parse("""{"document":"schematic","kind":"wire"}""").RootElement))!;

        Assert.Equal("awaiting_user_review", prepared["Status"]!.GetValue<string>());
        Assert.Single(router.GetProposals(task.Id));
        Assert.Contains("Read only", refused.Message);
        // The refused call adds no proposal; the earlier one is still the only one.
        Assert.Single(router.GetProposals(task.Id));
        // Nothing was written: the saved sheet still has the bytes it had and no wire.
        Assert.Equal(saved, await File.ReadAllBytesAsync(schematic));
        Assert.Equal(0, inspected["total"]!.GetValue<int>());
    }

    /// <summary>
    /// A chat turn of the Companion: the session accepts only an https endpoint, so the
    /// OpenAI-compatible server here is Kestrel on loopback with a self-signed certificate that
    /// .NET trusts (current-user root store) for the test's duration. The server streams back the
    /// last line of the user message and the offered tool count.
    /// </summary>
    [Fact]
    public async Task Chat_turn_through_the_companion_session_reaches_the_endpoint_and_streams_the_answer_back()
    {
        // The GUID in the organization field makes each run's certificate distinct.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN=127.0.0.1, O=torlavo-test-{Guid.NewGuid():N}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        // The IP subject alternative name lets host checks pass for 127.0.0.1. The basic
        // constraints mark the certificate as a CA so it can sit in the root store.
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        // The certificate is valid from one day before now to one day after, which covers the
        // whole test run.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        roots.Open(OpenFlags.ReadWrite);
        // Only the public certificate goes into the store. The finally block removes a copy
        // rebuilt from the same exported bytes.
        roots.Add(new X509Certificate2(certificate.Export(X509ContentType.Cert)));
        var seen = new List<(string? Auth, JsonObject Body)>();
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets Kestrel pick a free port, which app.Urls reports after start.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate)));
        await using var app = builder.Build();
        app.MapPost("/v1/chat/completions", async (HttpContext context) =>
        {
            var body = (await JsonNode.ParseAsync(context.Request.Body))!.AsObject();
            lock (seen) seen.Add((context.Request.Headers.Authorization.ToString(), body));
            var last = body["messages"]!.AsArray().Last(m => m!["role"]!.GetValue<string>() == "user")!["content"]!;
            var text = last is JsonArray parts ? parts[0]!["text"]!.GetValue<string>() : last.GetValue<string>();
            // Only the last line of the trimmed user text is echoed, so the reply holds just the
            // final line of whatever the session sends.
            var answer = $"{body["tools"]?.AsArray().Count ?? 0} tools; you asked: {text.Trim().Split('\n')[^1]}";
            context.Response.ContentType = "text/event-stream";
            // The answer streams as two content chunks split after its fifth character, then an
            // empty delta with finish reason "stop", then the [DONE] marker.
            foreach (var (delta, finish) in new[] { (answer[..5], (string?)null), (answer[5..], null), ("", "stop") })
            {
                var chunk = new JsonObject
                {
                    ["id"] = "c1", ["object"] = "chat.completion.chunk", ["created"] = 1, ["model"] = body["model"]!.GetValue<string>(),
                    ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta.Length == 0 ? new JsonObject() : new JsonObject { ["role"] = "assistant", ["content"] = delta }, ["finish_reason"] = finish }),
                };
                await context.Response.WriteAsync($"data: {chunk.ToJsonString()}\n\n");
            }
            await context.Response.WriteAsync("data: [DONE]\n\n");
        });
        try
        {
            await app.StartAsync();
            var root = Directory.CreateTempSubdirectory("torlavo-chat-").FullName;
            var tasks = new CompanionTaskStore(Path.Combine(root, "store"));
            var task = await tasks.CreateDesignAsync(new NewDesignTaskRequest("Chat", root, "demo"));
            var session = new CompanionAiSession(task.Id, new CompanionToolRouter(tasks, new EngineeringReviewService()), new AiProviderSettings
            {
                Provider = AiProviderType.TorlaVoWeb, Endpoint = app.Urls.Single().Replace("localhost", "127.0.0.1") + "/v1", ModelId = "pcb-assist-lite", ApiKey = "key-123",
            });

            var streamed = new StringBuilder();
            await foreach (var chunk in session.StreamAsync("check my board", Array.Empty<CompanionAttachment>()))
                streamed.Append(chunk);

            var sent = Assert.Single(seen);
            Assert.Equal("Bearer key-123", sent.Auth);
            Assert.Equal("pcb-assist-lite", sent.Body["model"]!.GetValue<string>());
            var tools = sent.Body["tools"]!.AsArray().Select(tool => tool!["function"]!["name"]!.GetValue<string>()).ToArray();
            Assert.Contains("CompanionEngineering-engineering", tools);
            // The joined chunks must equal the whole answer. The tool count must also match the
            // tools listed in the single request.
            Assert.Equal($"{tools.Length} tools; you asked: check my board", streamed.ToString());
            Assert.Contains((await tasks.GetAsync(task.Id)).Events, entry => entry.Message.Contains("check my board"));
        }
        finally
        {
            // Removing the certificate in finally keeps it out of the current user's root store
            // even when an assertion fails.
            roots.Remove(new X509Certificate2(certificate.Export(X509ContentType.Cert)));
        }
    }
}
