/*
 * Pairs a specification search match with a display label and status, and links it to a loaded
 * page view only when that page still holds the match text at the recorded offset.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using TorlaVo.Core;

namespace TorlaVo.Specification;

public sealed class SpecificationDocumentMatchView(
    SpecificationDocumentSource source,
    SpecificationDocumentMatch match,
    IReadOnlyList<SpecificationDocumentPageView> pages)
{
    public SpecificationDocumentMatch Match { get; } = match;
    /// <summary>
    /// The length check keeps AsSpan in range: with page text length 100 and match length 10, Start
    /// may be at most 90.
    /// </summary>
    public SpecificationDocumentPageView? RecordedPage { get; } = pages.FirstOrDefault(page => page.Page.Source == source && page.Page.Page == match.Page && match.Start <= page.Page.Text.Length - match.Text.Length && page.Page.Text.AsSpan(match.Start, match.Text.Length).SequenceEqual(match.Text));
    public bool CanOpen => RecordedPage is not null;
    /// <summary>
    /// Any format other than "pdf" is labelled as a text segment.
    /// </summary>
    public string Label { get; } = (source.Format == "pdf" ? "PDF page " : "Text segment ") + match.Page;
    public string Status => CanOpen ? "Open the recorded page in context" : "Search excerpt only · page not read yet";
}
