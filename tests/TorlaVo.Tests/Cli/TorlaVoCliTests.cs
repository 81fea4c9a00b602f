/*
 * Checks two paths through the CLI program: acting as the page-rendering worker that
 * SpecificationSourceRenderer starts, and answering an unknown command with usage text and exit
 * code 1. OnePagePdf builds a minimal one-page PDF in memory. It records each object's byte offset
 * as it goes, so the cross-reference table and startxref point to the right places.
 */
using System.Diagnostics;
using System.Text;
using TorlaVo.AI.Specification;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Specification;
using Xunit;

namespace TorlaVo.Tests.Cli;

public class TorlaVoCliTests
{
    [Fact]
    public async Task The_renderer_gets_its_page_image_from_torlavo_cli_started_as_its_worker()
    {
        var pdf = OnePagePdf();
        // The document hash is ArtifactHash of the PDF bytes. The rendered image must carry the
        // same hash back.
        var source = new SpecificationReadableDocument(
            new SpecificationDocumentSource(ArtifactHash.Compute(pdf).ToString(), "One page", "one.pdf", "one.pdf", "pdf", null),
            "sha256:evidence", pdf);
        var cli = typeof(TorlaVo.Cli.Program).Assembly.Location;

        // The renderer starts dotnet on the CLI assembly with the worker argument, and gives it 60
        // seconds.
        var image = await SpecificationSourceRenderer.RenderAsync(source, 1,
            () => new ProcessStartInfo("dotnet") { ArgumentList = { cli, SpecificationSourceRenderer.WorkerArgument } },
            TimeSpan.FromSeconds(60), CancellationToken.None);

        Assert.Equal((1, 1), (image.Page, image.PageCount));
        // The 2000 × 1000 image keeps the 2:1 aspect ratio of the 200 × 100 pt media box.
        Assert.Equal((2000, 1000), (image.Width, image.Height));
        Assert.Equal(source.Document.Hash, image.SourceHash);
    }

    [Fact]
    public async Task Main_answers_a_command_it_does_not_know_with_its_usage_and_exit_1()
    {
        var error = new StringWriter();
        var previous = Console.Error;
        // Usage goes to Console.Error, which is swapped for a StringWriter and restored in finally
        // even if the assertion throws.
        Console.SetError(error);
        try
        {
            Assert.Equal(1, await TorlaVo.Cli.Program.Main(["sch", "unknown"]));
        }
        finally
        {
            Console.SetError(previous);
        }
        Assert.StartsWith("usage: torlavo-cli", error.ToString());
    }

    /// <summary>A 200 x 100 pt page with a line of text and a stroke.</summary>
    internal static byte[] OnePagePdf()
    {
        var content = "BT /F1 18 Tf 20 40 Td (Page one) Tj ET 10 10 m 190 90 l S";
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            // The offset is taken before the object is appended. The text is ASCII, so character
            // counts equal byte offsets.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // The table starts with the free entry for object 0, so with five objects it has 6 entries
        // and /Size is 6.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
