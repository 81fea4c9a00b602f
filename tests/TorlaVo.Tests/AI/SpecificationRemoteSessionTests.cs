/*
 * Runs a remote specification session against a local HttpListener that answers each GET with a
 * fixed editable account and each edit with the next queued status. The tests follow one edit
 * journal through its states. A failed send leaves a pending file that blocks new edits until a
 * later session retries it. A success archives it as completed. A refused edit can be archived as
 * unresolved and restored. A hand-edited pending file is refused with nothing sent or moved.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using TorlaVo.AI.Specification;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Specification.Transport;
using Xunit;

namespace TorlaVo.Tests.AI;

public class SpecificationRemoteSessionTests
{
    // A hosted specification on this machine: opening names the account; each edit route answers
    // with the next status queued for it (200 gives a saved-version receipt).
    sealed class HostedSpecification : IDisposable
    {
        readonly HttpListener _listener = new();
        /// <summary>
        /// One status is dequeued per edit request, so a status must be enqueued before each send
        /// meant to reach the server; on an empty queue Dequeue throws, which ends ServeAsync.
        /// </summary>
        public readonly Queue<int> EditReplies = new();
        /// <summary>
        /// Bodies are recorded in arrival order so a resent edit can be compared with its first
        /// send.
        /// </summary>
        public readonly List<string> EditBodies = [];
        public string Origin { get; }

        public HostedSpecification()
        {
            // Binding port 0 lets the OS pick a free port; the probe is stopped at once and that
            // port is reused for the listener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Origin = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Origin + "/");
            _listener.Start();
            // The serve loop runs in the background unawaited and returns when Close makes
            // GetContextAsync throw.
            _ = Task.Run(ServeAsync);
        }

        async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // The body is read for every request, GET included, but kept only for edits.
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                string json;
                var status = 200;
                if (context.Request.HttpMethod == "GET")
                    json = "{\"actorId\":\"account-1\",\"canEdit\":true,\"history\":[],\"baselines\":[]}";
                else
                {
                    lock (EditBodies) EditBodies.Add(body);
                    status = EditReplies.Dequeue();
                    // A 200 answers with a checkpoint carrying a fixed 40-character commit id,
                    // which the first test reads back from the receipt; any other status answers
                    // with the refused code.
                    json = status == 200
                        ? CanonicalDesignJson.Serialize(new SpecificationRemoteCheckpoint(new string('c', 40), null, 2,
                            new(ArtifactHash.Compute("revision 2"u8.ToArray())), false))
                        : "{\"code\":\"refused\",\"message\":\"The draft moved on.\"}";
                }
                var bytes = Encoding.UTF8.GetBytes(json);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    static SpecificationMarkdownRequest Edit(string text) =>
        new(new(ArtifactHash.Compute("revision 1"u8.ToArray())), text, "edit-" + text);

    [Fact]
    public async Task An_edit_whose_send_fails_is_kept_and_sent_again_and_a_refused_one_is_archived_not_lost()
    {
        using var host = new HostedSpecification();
        var journal = Path.Combine(Path.GetTempPath(), "torlavo-journal-" + Guid.NewGuid().ToString("N"));
        var target = SpecificationRemoteTarget.Parse($"{host.Origin}/app/projects/{Guid.NewGuid():D}/specification/main-flow");
        using var session = new SpecificationRemoteSession(target, "key-1", journal);
        // Executing before OpenAsync throws InvalidOperationException, so a session must be opened
        // before any edit.
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.ExecuteAsync(Edit("early")));
        await session.OpenAsync();

        // The first send fails on the server: the edit stays journaled and blocks a second edit.
        host.EditReplies.Enqueue(500);
        await Assert.ThrowsAsync<SpecificationRemoteException>(() => session.ExecuteAsync(Edit("first")));
        Assert.True(File.Exists(session.PendingPath));
        Assert.Equal("SpecificationMarkdownRequest", session.Pending.Kind);
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.ExecuteAsync(Edit("second")));

        // A new session over the same journal finds it and sends the same request again.
        using var reopened = new SpecificationRemoteSession(target, "key-1", journal);
        // The reopened session shares the journal directory, which is how it finds the pending
        // edit left by the first session.
        await reopened.OpenAsync();
        var operation = reopened.Pending.OperationId;
        host.EditReplies.Enqueue(200);
        var save = await reopened.RetryAsync();
        Assert.Equal(new string('c', 40), save.Receipt!.CommitId);
        // Equal bodies show the retry resends the journaled request unchanged instead of building
        // a new one.
        Assert.Equal(host.EditBodies[0], host.EditBodies[1]);
        Assert.Contains("first", host.EditBodies[1]);
        Assert.False(File.Exists(reopened.PendingPath));
        // The completed archive file is named from the pending operation id in N format under a
        // completed folder.
        Assert.EndsWith(Path.Combine("completed", operation.ToString("N") + ".json"), save.ArchivePath);
        Assert.Null(reopened.Pending);

        // A refused edit is archived as unresolved: discovery still lists it, and it can be restored.
        host.EditReplies.Enqueue(409);
        var refused = await Assert.ThrowsAsync<SpecificationRemoteException>(() => reopened.ExecuteAsync(Edit("third")));
        Assert.Equal("refused", refused.Code);
        var archived = reopened.ArchivePending();
        Assert.False(File.Exists(reopened.PendingPath));
        // Discovery with default options lists only the unresolved archive, not the completed one;
        // asking for completed entries later gives three.
        var entry = Assert.Single(SpecificationRequestDiscovery.Read(journal, new()).Entries);
        Assert.Equal("unresolved", entry.State);
        Assert.Null(entry.Issue);
        Assert.Equal(archived, Path.Combine(journal, "remote-specifications", entry.StorageKey));
        Assert.Contains("third", SpecificationRequestDiscovery.Inspect(journal, entry).Json);

        await reopened.RestoreArchivedAsync(entry);
        Assert.True(File.Exists(reopened.PendingPath));
        host.EditReplies.Enqueue(200);
        await reopened.RetryAsync();
        Assert.Contains("third", host.EditBodies[^1]);
        Assert.Equal(3, SpecificationRequestDiscovery.Read(journal, new(IncludeCompleted: true)).Entries.Count);
        Directory.Delete(journal, true);
    }

    [Fact]
    public async Task A_hand_edited_pending_edit_is_refused_and_its_file_kept()
    {
        using var host = new HostedSpecification();
        var journal = Path.Combine(Path.GetTempPath(), "torlavo-journal-" + Guid.NewGuid().ToString("N"));
        var target = SpecificationRemoteTarget.Parse($"{host.Origin}/app/projects/{Guid.NewGuid():D}/specification/main-flow");
        using var session = new SpecificationRemoteSession(target, "key-1", journal);
        await session.OpenAsync();
        host.EditReplies.Enqueue(500);
        await Assert.ThrowsAsync<SpecificationRemoteException>(() => session.ExecuteAsync(Edit("first")));

        // The text changes but the stored hash does not: retrying or archiving refuses it, and
        // nothing is sent or moved.
        var bytes = File.ReadAllText(session.PendingPath).Replace("first", "fixed");
        File.WriteAllText(session.PendingPath, bytes);
        await Assert.ThrowsAsync<InvalidDataException>(() => session.RetryAsync());
        Assert.Throws<InvalidDataException>(() => session.ArchivePending());
        Assert.Equal(bytes, File.ReadAllText(session.PendingPath));
        // A single recorded body means the refused retry sent nothing to the server.
        Assert.Single(host.EditBodies);
        var entry = Assert.Single(SpecificationRequestDiscovery.Read(journal, new()).Entries);
        Assert.Equal("pending", entry.State);
        // The entry stays pending but carries a non-null issue for the altered file.
        Assert.NotNull(entry.Issue);
        Directory.Delete(journal, true);
    }
}
