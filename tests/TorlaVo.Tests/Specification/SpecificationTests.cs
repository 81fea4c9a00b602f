/*
 * Tests transfer and record round trips, plus one form field. A transfer header carries a manifest
 * and its hash. WriteAsync, ReadHeaderAsync and ReadBundleAsync run in that order on one stream. A
 * circuit record exports its request texts as chunks. Changing the bundle bytes, the reviewed
 * manifest hash or a chunk makes the code throw InvalidDataException.
 */
using System.Text;
using System.Text.Json.Nodes;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Specification;
using TorlaVo.Specification.Transport;
using Xunit;

namespace TorlaVo.Tests.Specification;

public class SpecificationTests
{
    [Fact]
    public async Task Transfer_header_and_bundle_read_back_and_a_changed_bundle_is_refused()
    {
        byte[] bundle = [.. Enumerable.Range(0, 100).Select(value => (byte)value)];
        string draft = new('a', 40);
        // The manifest records the bundle's hash and its length of 100 bytes, and the header
        // records the canonical hash of the manifest. The assertions at the end break one side of
        // each of these pairings.
        var manifest = new SpecificationGitTransferManifest("torlavo.specification.git-transfer.v1", "main-flow", draft,
            ArtifactHash.Compute(bundle), bundle.Length, 3, 12, [new("refs/heads/draft", draft)], [draft],
            [new("design-package.json", new string('b', 40), 33188, 12)]);
        var header = new SpecificationTransferHeader(SpecificationTransferProtocol.SchemaId, "import", Guid.NewGuid(), "actor",
            Guid.NewGuid(), null, CanonicalDesignJson.ComputeHash(manifest), manifest);

        using var stream = new MemoryStream();
        await SpecificationTransferProtocol.WriteAsync(stream, header, bundle, CancellationToken.None);
        // The stream is rewound before reading. The header is read first, and the bundle read
        // takes that header.
        stream.Position = 0;
        var read = await SpecificationTransferProtocol.ReadHeaderAsync(stream, CancellationToken.None);
        var envelope = await SpecificationTransferProtocol.ReadBundleAsync(stream, read, CancellationToken.None);

        Assert.Equal(CanonicalDesignJson.Serialize(header), CanonicalDesignJson.Serialize(read));
        Assert.Equal(bundle, envelope.Archive.Bundle);
        Assert.Equal(draft, envelope.Archive.Manifest.References.Single().ObjectId);

        byte[] changed = [.. bundle];
        changed[7] ^= 1;
        // Flipping one bit of byte 7 keeps the length at 100 but breaks the bundle hash, so
        // WriteAsync refuses the bundle.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            SpecificationTransferProtocol.WriteAsync(new MemoryStream(), header, changed, CancellationToken.None));
        // The reviewed hash here is of a manifest with ObjectCount 4, while the header carries
        // ObjectCount 3, so EncodeHeader throws.
        var tampered = header with { ReviewedManifestHash = CanonicalDesignJson.ComputeHash(manifest with { ObjectCount = 4 }) };
        Assert.Throws<InvalidDataException>(() => SpecificationTransferProtocol.EncodeHeader(tampered));
    }

    [Fact]
    public void A_form_reports_an_edited_field_once_and_ignores_an_unchanged_value()
    {
        var row = new SpecificationCadTrackingRow("board.kicad_pcb", "hardware/board.kicad_pcb");
        var changed = new List<string?>();
        row.PropertyChanged += (_, args) => changed.Add(args.PropertyName);

        row.ProjectPath = "hardware/main.kicad_pcb";
        // The second assignment repeats the same value, so only one change notification is
        // expected.
        row.ProjectPath = "hardware/main.kicad_pcb";

        Assert.Equal("hardware/main.kicad_pcb", row.ProjectPath);
        Assert.Equal([nameof(SpecificationCadTrackingRow.ProjectPath)], changed);
    }
    [Fact]
    public void A_circuit_record_archives_its_request_text_in_chunks_and_reads_it_back_but_refuses_an_altered_chunk()
    {
        // About 2000 segments containing a non-ASCII character make a long context text for the
        // archive.
        string context = "{\"notes\":\"" + string.Concat(Enumerable.Range(0, 2000).Select(index => $"µ-line {index}; ")) + "\"}";
        var request = new SpecificationIntakeRequest(new PackageId(Guid.NewGuid()),
            new DesignRevisionHash(ArtifactHash.Compute(Encoding.UTF8.GetBytes("revision"))), "Trace the circuit.", context,
            new SpecificationStructuredResponseFormat("torlavo_circuit_exploration_v13", "{\"type\":\"object\"}"));
        var record = new SpecificationCircuitRecord("torlavo.specification.circuit-exploration.v13",
            new SpecificationRunPlanIdentity(Guid.NewGuid(), new string('c', 40)), "Done.", ["Which supply?"], null, null, [],
            [new SpecificationCircuitExchange(request, new SpecificationModelResponse("{}", "provider", "model"))], null, null);

        byte[] exported = record.Export();
        var read = SpecificationCircuitRecord.Read(exported);

        // The last context segment does not appear in the exported text. Read still restores the
        // full context and instruction, and exporting the read record gives identical bytes.
        Assert.DoesNotContain("µ-line 1999", Encoding.UTF8.GetString(exported));
        Assert.Equal(context, read.Exchanges.Single().Request.ContextJson);
        Assert.Equal("Trace the circuit.", read.Exchanges.Single().Request.SystemInstruction);
        Assert.Equal(exported, read.Export());

        // Flipping one bit in the first base64 chunk of historyText, under its stored key, makes
        // Read throw InvalidDataException.
        var altered = JsonNode.Parse(exported)!.AsObject();
        var table = altered["historyText"]!.AsObject();
        string address = table.First().Key;
        byte[] chunk = Convert.FromBase64String(table[address]!.GetValue<string>());
        chunk[0] ^= 1;
        table[address] = Convert.ToBase64String(chunk);
        Assert.Throws<InvalidDataException>(() => SpecificationCircuitRecord.Read(Encoding.UTF8.GetBytes(altered.ToJsonString())));
    }
}
