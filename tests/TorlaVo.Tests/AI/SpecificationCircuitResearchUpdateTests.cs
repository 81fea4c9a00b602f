/*
 * Checks how SpecificationCircuitFunctionUpdates.Bind merges a proposed function update into
 * existing circuit research. Apply deserializes the update JSON with the same strict options Parse
 * uses. It then binds the update against a fixed current research with one role, one symbol
 * candidate and one read page, requiring a page reference, and returns the first function of the
 * first role. Citations resolve to excerpts of that page's text; one pointing past its excerpts,
 * to an unread page or by index alone must be refused.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.AI.Specification;
using TorlaVo.Specification;
using Xunit;

namespace TorlaVo.Tests.AI;

public class SpecificationCircuitResearchUpdateTests
{
    /// <summary>
    /// The tests expect excerpt index 2 to give the supply line and index 3 to be refused; the
    /// existing evidence's start of 11 is where the clock sentence begins, after "Features", the
    /// newline and two spaces (8 + 1 + 2).
    /// </summary>
    const string PageText = "Features\n  The core runs at 48 MHz.\nSupply voltage 1.8 V to 3.6 V.\n";

    // The options Parse uses: camelCase, invented members refused, required members enforced.
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true
    };

    static readonly SpecificationDocumentSource Source = new("sha256:doc", "MCU datasheet", "mcu.pdf", "mcu.pdf", "pdf", null);
    static readonly SpecificationDocumentPageView Page = new(
        new("document-page", null, null, null, Source.Hash, 4), new(Source, 4, 90, PageText, false, "pdfpig"), "sha256:page");
    static readonly SpecificationLibraryItem Symbol = new("symbol", "MCU", "CORE48", "sha256:symbol", true, true);
    static readonly string[] Requests = ["Compare the MCU supply range and clock"];

    static SpecificationCircuitResearch Current() => new([
        new SpecificationResearchRole("mcu", "Microcontroller", Requests[0],
            [new SpecificationResearchCandidate(Symbol.RecordHash, Symbol.Library, Symbol.Name)], ["Supply open"], [], null,
            [new SpecificationResearchFunction("clock", "Core clock", ["Accuracy open"],
                [new SpecificationResearchEvidence(Symbol.RecordHash, Page.FactHash, 4, 11, "The core runs at 48 MHz.", Source,
                    "supports-role", "48 MHz core", ["Typical"])], [])])
    ]);

    static SpecificationResearchFunction Apply(string update) =>
        SpecificationCircuitFunctionUpdates.Bind(
            JsonSerializer.Deserialize<SpecificationCircuitResearchProposal>(update, Options)!,
            Current(), Requests, [Symbol], [Page], requirePageReference: true).Roles[0].Functions![0];

    [Fact]
    public void A_merged_function_update_binds_the_cited_excerpt_and_keeps_earlier_evidence()
    {
        var function = Apply("""
            {"roles":[],"functionUpdates":[{"role":"mcu","evidenceMode":"merge","function":{"id":"clock","need":"Core clock",
            "openIssues":["Accuracy open"],"evidence":[{"candidate":0,"pageRef":"sha256:page","excerptIndex":2,
            "relationship":"context-only","interpretation":"Supply range","conditions":["Operating"]}],"nextReads":[]}}]}
            """);

        Assert.Equal(2, function.Evidence.Count);
        Assert.Equal("The core runs at 48 MHz.", function.Evidence[0].Quote);
        var added = function.Evidence[1];
        // The new evidence's start is the supply line's offset in PageText, its page 4 comes from
        // the cited page, and its candidate hash comes from candidate index 0, the symbol.
        Assert.Equal(("Supply voltage 1.8 V to 3.6 V.", PageText.IndexOf("Supply", StringComparison.Ordinal), 4, "sha256:symbol"),
            (added.Quote, added.Start, added.Page, added.CandidateHash));
        Assert.True(added.Matches([Page]));
    }

    [Theory]
    [InlineData("\"pageRef\":\"sha256:page\",\"excerptIndex\":3")]
    [InlineData("\"pageRef\":\"sha256:other\",\"excerptIndex\":0")]
    [InlineData("\"pageIndex\":0,\"excerptIndex\":0")]
    public void A_citation_outside_the_read_pages_is_refused(string citation)
    {
        // The third citation gives a pageIndex instead of a pageRef, which Apply's
        // requirePageReference: true rules out.
        Assert.Throws<InvalidDataException>(() => Apply(
            "{\"roles\":[],\"functionUpdates\":[{\"role\":\"mcu\",\"evidenceMode\":\"merge\",\"function\":{\"id\":\"clock\",\"need\":\"Core clock\"," +
            "\"openIssues\":[\"Open\"],\"evidence\":[{\"candidate\":0," + citation + ",\"relationship\":\"supports-role\"," +
            "\"interpretation\":\"x\",\"conditions\":[\"y\"]}],\"nextReads\":[]}}]}"));
    }
}
