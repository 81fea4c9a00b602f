/*
 * Renders the repair report for one accepted example whose crop window covers part of a sheet. It
 * then cuts the JSON payload out of the page's data script and checks that example's card. The
 * note contains a closing script tag, so a successful JSON parse shows the payload did not end its
 * script element early.
 */
using System.Text.Json;
using TorlaVo.Core.DesignQuality.Motifs.Survey;
using Xunit;

namespace TorlaVo.Tests.Core;

public class RepairReportTests
{
    [Fact]
    public void A_judged_example_gets_a_card_with_the_repairs_in_its_window_and_the_payload_stays_inside_its_script()
    {
        var examples = new ExamplesDocument("ic-supply", 3, new BuiltFrom(1, 1, ["corpus"]), [],
            [new ExampleRecord("ex1", "f1", "d1", "v1", "main", "main.kicad_sch", "U1", "VDD", "clear", true, false, [], [], [], [])]);
        // The crop window [10, 10, 40, 30] on the 297 × 210 sheet covers the change at (20, 20)
        // but not the one at (200, 150). Only r-in should reach the card.
        var crops = new CropsDocument([new CropSheet("00112233aabbccdd", "sheets/00112233aabbccdd.svg", 297, 210)],
            [new ExampleCrop("ex1", "00112233aabbccdd", [10, 10, 40, 30], false)]);
        var verdicts = new VerdictsDocument("ic-supply", new Dictionary<string, StoredVerdict>
        {
            ["ex1"] = new("f1", "accept", "T4 cap sits apart </script><b>", "2026-01-01T00:00:00Z", null, null),
        });
        const string repairs = """
            {"sheets":{"00112233aabbccdd":{"path":"main.kicad_sch","renderer":"kicad-cli","before":[],"after":[],
              "repairs":[
                {"kind":"move","outcome":"applied","summary":"moved C1","fingerprint":"r-in","changedMm":[{"x":20,"y":20,"w":2,"h":2}]},
                {"kind":"move","outcome":"applied","summary":"moved C9","fingerprint":"r-out","changedMm":[{"x":200,"y":150,"w":2,"h":2}]}]}}}
            """;

        var html = RepairReport.Render(repairs, "{}", examples, crops, verdicts, "{}");

        const string open = "<script type=\"application/json\" id=\"repair-data\">";
        int start = html.IndexOf(open, StringComparison.Ordinal) + open.Length;
        // The payload ends at the first "</script>" after the opening tag. If the note were
        // written raw, the JSON would be cut short and the parse below would throw.
        string payload = html[start..html.IndexOf("</script>", start, StringComparison.Ordinal)];
        using var data = JsonDocument.Parse(payload);
        var card = Assert.Single(data.RootElement.GetProperty("examples").EnumerateArray());
        Assert.Equal("ex1", card.GetProperty("id").GetString());
        Assert.Equal("blemish", card.GetProperty("status").GetString());
        Assert.Equal("T4 cap sits apart </script><b>", card.GetProperty("note").GetString());
        Assert.Equal("ok", card.GetProperty("sheetState").GetString());
        Assert.Equal(["r-in"], card.GetProperty("repairs").EnumerateArray().Select(r => r.GetProperty("fingerprint").GetString()));
        // The count of 2 matches the two repair entries on the sheet, not the single example.
        Assert.Equal(2, data.RootElement.GetProperty("summary").GetProperty("records").GetInt32());
    }
}
