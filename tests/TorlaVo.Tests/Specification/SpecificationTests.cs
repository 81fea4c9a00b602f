using TorlaVo.Core.Design.Artifacts;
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
        var manifest = new SpecificationGitTransferManifest("torlavo.specification.git-transfer.v1", "main-flow", draft,
            ArtifactHash.Compute(bundle), bundle.Length, 3, 12, [new("refs/heads/draft", draft)], [draft],
            [new("design-package.json", new string('b', 40), 33188, 12)]);
        var header = new SpecificationTransferHeader(SpecificationTransferProtocol.SchemaId, "import", Guid.NewGuid(), "actor",
            Guid.NewGuid(), null, CanonicalDesignJson.ComputeHash(manifest), manifest);

        using var stream = new MemoryStream();
        await SpecificationTransferProtocol.WriteAsync(stream, header, bundle, CancellationToken.None);
        stream.Position = 0;
        var read = await SpecificationTransferProtocol.ReadHeaderAsync(stream, CancellationToken.None);
        var envelope = await SpecificationTransferProtocol.ReadBundleAsync(stream, read, CancellationToken.None);

        Assert.Equal(CanonicalDesignJson.Serialize(header), CanonicalDesignJson.Serialize(read));
        Assert.Equal(bundle, envelope.Archive.Bundle);
        Assert.Equal(draft, envelope.Archive.Manifest.References.Single().ObjectId);

        byte[] changed = [.. bundle];
        changed[7] ^= 1;
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            SpecificationTransferProtocol.WriteAsync(new MemoryStream(), header, changed, CancellationToken.None));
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
        row.ProjectPath = "hardware/main.kicad_pcb";

        Assert.Equal("hardware/main.kicad_pcb", row.ProjectPath);
        Assert.Equal([nameof(SpecificationCadTrackingRow.ProjectPath)], changed);
    }
}
