/*
 * Exercises the AI agent end to end against a scripted chat-completion server on loopback.
 * StartEndpoint runs a background HTTP loop that records each request body and builds its answer
 * from the last message, either a tool call or an echo. NewService points an AiService at that
 * server and gives it a workspace plugin over the test's project folder. The tests then drive one
 * streamed turn, a task manager over a fresh git repository, and the file plugin's path check.
 * Each test stops the listener and deletes its temporary folder in a finally block.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using LibGit2Sharp;
using TorlaVo.AI;
using TorlaVo.AI.Configuration;
using TorlaVo.AI.Orchestration;
using TorlaVo.AI.Persistence;
using TorlaVo.AI.Plugins;
using TorlaVo.Git;
using Xunit;

namespace TorlaVo.Tests.AI;

public class AgentTests
{
    /// <summary>
    /// An OpenAI-compatible endpoint on loopback whose answer is computed from the request: a last
    /// user message "/call name {args}" makes the model call the offered tool ending in "-name";
    /// after a tool result it answers "tool said: ..."; otherwise "you said: ...". It answers in
    /// server-sent events when the request asks to stream.
    /// </summary>
    private static (string Endpoint, List<JsonObject> Seen, HttpListener Listener) StartEndpoint()
    {
        // Binding to port 0 makes the OS pick a free loopback port; the probe is stopped at once
        // so the HttpListener can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var seen = new List<JsonObject>();
        // The loop is not awaited and serves one request at a time, so requests are answered and
        // recorded in the order they arrive.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // When a test calls Stop in its finally block, GetContextAsync throws and the loop
                // returns.
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                using var reader = new StreamReader(context.Request.InputStream);
                var body = JsonNode.Parse(await reader.ReadToEndAsync())!.AsObject();
                // The list is shared with the test thread, which reads it after the turn, so each
                // add is locked.
                lock (seen) seen.Add(body);
                var last = body["messages"]!.AsArray().Last()!;
                string role = last["role"]!.GetValue<string>();
                // A missing or null content, as on an assistant message that carries only tool
                // calls, reads as empty text.
                string text = last["content"] is JsonValue v ? v.GetValue<string>() : string.Empty;
                JsonObject message;
                string finish = "stop";
                if (role == "user" && text.StartsWith("/call ", StringComparison.Ordinal))
                {
                    // For "/call write_memory {"content":"x"}" the text after "/call " splits at
                    // the first space into the name "write_memory" and the JSON arguments; with no
                    // arguments, parts has one element and "{}" is sent.
                    var parts = text[6..].Split(' ', 2);
                    // Offered tool names are matched by suffix, so a test names only the function,
                    // whatever prefix the service puts before "-"; First throws when no offered
                    // tool matches.
                    var tool = (body["tools"]?.AsArray() ?? [])
                        .Select(t => t!["function"]!["name"]!.GetValue<string>())
                        .First(name => name.EndsWith("-" + parts[0], StringComparison.Ordinal));
                    message = new JsonObject
                    {
                        ["role"] = "assistant",
                        ["tool_calls"] = new JsonArray(new JsonObject
                        {
                            ["index"] = 0, ["id"] = "call_1", ["type"] = "function",
                            ["function"] = new JsonObject { ["name"] = tool, ["arguments"] = parts.Length > 1 ? parts[1] : "{}" },
                        }),
                    };
                    // This finish reason is what makes the client run the tool and send a second
                    // request with its result.
                    finish = "tool_calls";
                }
                else
                {
                    message = new JsonObject
                    {
                        ["role"] = "assistant",
                        ["content"] = role == "tool" ? "tool said: " + text : "you said: " + text,
                    };
                }

                bool stream = body["stream"]?.GetValue<bool>() == true;
                string payload;
                if (stream)
                {
                    // The whole message goes out as one delta, then a chunk with an empty delta
                    // carries the finish reason, then the [DONE] sentinel ends the stream.
                    var chunk = new JsonObject
                    {
                        ["id"] = "c1", ["object"] = "chat.completion.chunk", ["created"] = 1, ["model"] = "m",
                        ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = message, ["finish_reason"] = null }),
                    };
                    var end = new JsonObject
                    {
                        ["id"] = "c1", ["object"] = "chat.completion.chunk", ["created"] = 1, ["model"] = "m",
                        ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = new JsonObject(), ["finish_reason"] = finish }),
                    };
                    payload = $"data: {chunk.ToJsonString()}\n\ndata: {end.ToJsonString()}\n\ndata: [DONE]\n\n";
                    context.Response.ContentType = "text/event-stream";
                }
                else
                {
                    // In a non-streamed reply the tool call is sent without the "index" field,
                    // which is kept only in streamed deltas.
                    if (message["tool_calls"] is JsonArray calls) calls[0]!.AsObject().Remove("index");
                    payload = new JsonObject
                    {
                        ["id"] = "c1", ["object"] = "chat.completion", ["created"] = 1, ["model"] = "m",
                        ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["finish_reason"] = finish, ["message"] = message }),
                        ["usage"] = new JsonObject { ["prompt_tokens"] = 10, ["completion_tokens"] = 5, ["total_tokens"] = 15 },
                    }.ToJsonString();
                    context.Response.ContentType = "application/json";
                }
                var bytes = Encoding.UTF8.GetBytes(payload);
                await context.Response.OutputStream.WriteAsync(bytes);
                // Closing the response marks the body complete for the client.
                context.Response.Close();
            }
        });
        // The base URL adds "/v1", and the listener prefix covers every path under the root, so
        // any request path reaches the loop.
        return ($"http://127.0.0.1:{port}/v1", seen, listener);
    }

    /// <summary>
    /// The API key and model id are never checked by the scripted server; the plugin factory opens
    /// a new ProjectWorkspace over the given folder each time it is called.
    /// </summary>
    private static AiService NewService(string endpoint, string projectDir) => new(
        new AiProviderSettings { Provider = AiProviderType.TorlaVoWeb, Endpoint = endpoint, ModelId = "pcb-assist", ApiKey = "key-1" },
        () => [new WorkspacePlugin(() => new ProjectWorkspace(projectDir))]);

    [Fact]
    public async Task Streamed_turn_runs_the_plugin_function_the_model_calls_and_reports_it()
    {
        var dir = Directory.CreateTempSubdirectory("torlavo-agent-").FullName;
        var (endpoint, seen, listener) = StartEndpoint();
        try
        {
            // The summary is written first so the read_project_summary tool has text to return.
            new ProjectWorkspace(dir).WriteSummary("Blinky: one LED on PA5");
            var service = NewService(endpoint, dir);

            var reply = new StringBuilder();
            await foreach (var chunk in service.StreamMessageAsync("/call read_project_summary {}"))
                reply.Append(chunk);

            Assert.Equal("tool said: Blinky: one LED on PA5", reply.ToString());
            Assert.Equal(["read_project_summary"], service.GetLastToolCalls()!);
            // One request gets the tool call and the second carries the tool result and gets the
            // final answer.
            Assert.Equal(2, seen.Count);
            // The second request carries the tool's result back to the model under the call's id.
            var toolMessage = seen[1]["messages"]!.AsArray().Last()!;
            Assert.Equal(("tool", "call_1"), (toolMessage["role"]!.GetValue<string>(), toolMessage["tool_call_id"]!.GetValue<string>()));
        }
        finally
        {
            listener.Stop();
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public async Task Task_manager_commits_a_modifying_task_on_its_own_branch_and_a_query_leaves_the_repository_alone()
    {
        var dir = Directory.CreateTempSubdirectory("torlavo-agent-").FullName;
        var (endpoint, _, listener) = StartEndpoint();
        try
        {
            // A base commit on a clean tree gives task branches a starting point and lets the test
            // compare branch, head and cleanliness afterwards.
            Repository.Init(dir);
            new ProjectWorkspace(dir).WriteSummary("Blinky");
            using var git = new GitService(dir);
            git.StageAll();
            var baseSha = git.Commit("base");
            var branches = new AiTaskBranchManager(git);
            var baseBranch = branches.CurrentBranch;
            var manager = new AiTaskManager(NewService(endpoint, dir), branches);

            // A query only reads, so it makes no branch, leaves head and tree unchanged, and has
            // nothing to accept.
            var query = await manager.QueryAsync("/call read_project_summary {}");
            Assert.Equal("tool said: Blinky", query.Messages[^1].Content);
            Assert.Null(query.BranchName);
            Assert.False(query.HasModifications);
            Assert.Equal((baseBranch, baseSha, true), (branches.CurrentBranch, branches.HeadCommitSha, git.IsClean));
            Assert.Throws<InvalidOperationException>(query.Accept);

            // The model calls write_memory, so the task records one added file with the given
            // content.
            var task = await manager.ExecuteWithSafetyAsync("/call write_memory {\"content\":\"R1 is 330 ohm\"}");
            Assert.Equal("tool said: Memory file updated successfully.", task.Messages[^1].Content);
            Assert.StartsWith("ai/", task.BranchName);
            var change = Assert.Single(task.DiffEntries);
            Assert.Equal((".torlavo/memory.md", GitChangeType.Added, "R1 is 330 ohm"), (change.FilePath, change.ChangeType, change.NewContent));
            // The change is committed on the task branch; the base branch still points at the base commit.
            Assert.Equal(task.BranchName, branches.CurrentBranch);
            Assert.True(git.IsClean);
            Assert.Equal(baseSha, git.GetBranchTipSha(baseBranch!));

            // Rejecting returns to the base branch and commit, removes the written file and
            // deletes the task branch, whose tip then reads as null.
            task.Reject();
            Assert.Equal((baseBranch, baseSha), (branches.CurrentBranch, branches.HeadCommitSha));
            Assert.False(File.Exists(Path.Combine(dir, ".torlavo", "memory.md")));
            Assert.Null(git.GetBranchTipSha(task.BranchName!));
        }
        finally
        {
            listener.Stop();
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void Read_file_refuses_a_sibling_folder_whose_name_starts_with_the_project_folders_name()
    {
        var parent = Directory.CreateTempSubdirectory("torlavo-agent-").FullName;
        try
        {
            // "board-old" begins with the same characters as "board", so the sibling file's full
            // path starts with the project path as a plain string while lying outside the folder.
            var project = Directory.CreateDirectory(Path.Combine(parent, "board")).FullName;
            Directory.CreateDirectory(Path.Combine(parent, "board-old"));
            File.WriteAllText(Path.Combine(parent, "board-old", "notes.txt"), "outside");
            var plugin = new FileSystemPlugin(() => project);

            Assert.Contains("Access denied", plugin.ReadFile(Path.Combine("..", "board-old", "notes.txt")));
        }
        finally
        {
            Directory.Delete(parent, recursive: true);
        }
    }
}
