/*
 * Builds and re-reads the context for discussing one CAD pin trace. Create checks the focus, loads
 * the CAD document from the snapshot, and confirms by hash that the focus was taken against the
 * current source set. It then points the workbench hierarchy at the chosen root and recomputes the
 * trace. Read recovers a stored context from a request's context JSON and accepts it only if it
 * matches the request's focus and stays within count bounds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

public static class SpecificationCadTraceConversation
{
    public const string LegacyProjectionVersion =
        "torlavo.specification.cad-trace-context.v1";

    public const string PowerProjectionVersion =
        "torlavo.specification.cad-trace-context.v2";
    public const string ProjectionVersion =
        "torlavo.specification.cad-trace-context.v3";

    public static SpecificationCadTraceContext Create(
        SpecificationSnapshot snapshot,
        SpecificationCadTraceFocus focus,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(focus);
        cancellationToken.ThrowIfCancellationRequested();
        // Because && binds tighter than ||, the three version comparisons form one group. Any
        // unsupported version, or any empty or over-long identifier, rejects the focus.
        if (focus.ProjectionVersion != ProjectionVersion &&
            focus.ProjectionVersion != PowerProjectionVersion &&
            focus.ProjectionVersion != LegacyProjectionVersion ||
            string.IsNullOrEmpty(focus.RootSource) ||
            focus.RootSource.Length > 240 ||
            string.IsNullOrEmpty(focus.InstanceId) ||
            focus.InstanceId.Length > 2200 ||
            string.IsNullOrEmpty(focus.ObservationKey) ||
            focus.ObservationKey.Length > 1000 ||
            string.IsNullOrEmpty(focus.PinNumber) ||
            focus.PinNumber.Length > 200)
            throw new InvalidDataException(
                "Choose a supported pin trace before discussing its connections.");
        SpecificationCadDocument? document = SpecificationCadDocument.Read(snapshot) ??
            throw new InvalidDataException(
                "Import and review the CAD sources before discussing a trace.");
        // A focus hashed before sources were added, removed or edited no longer matches, so a
        // stale trace is refused rather than recomputed against different sources.
        if (focus.SourceSetHash != SourceSetHash(document.Sources))
            throw new InvalidDataException(
                "The imported CAD sources changed. Trace the current source set and select the connection again.");
        var workbench = new SpecificationCadWorkbench(snapshot);
        SpecificationCadHierarchy hierarchy = workbench.Hierarchy;
        // Ordinal comparison, so a root differing only in case is rejected.
        if (!hierarchy.RootSources.Contains(focus.RootSource, StringComparer.Ordinal))
            throw new InvalidDataException(
                "The selected trace root is not in the retained source set.");
        hierarchy.RootSource = focus.RootSource;
        return hierarchy.RecomputeTraceContext(focus, cancellationToken);
    }

    public static SpecificationCadTraceContext? Read(SpecificationIntakeRequest request)
    {
        // A request without a focus yields null without parsing ContextJson.
        if (request.CadTraceFocus is null) return null;
        using JsonDocument document = JsonDocument.Parse(
            request.ContextJson,
            new JsonDocumentOptions { MaxDepth = 24 });
        // GetProperty throws if "cadTrace" is absent. A JSON null deserializes to null and is
        // turned into InvalidDataException.
        SpecificationCadTraceContext trace = document.RootElement
            .GetProperty("cadTrace").Deserialize<SpecificationCadTraceContext>(
                SpecificationIntake.JsonOptions) ??
            throw new InvalidDataException("Missing retained CAD trace context.");
        // The totals may exceed the retained lists. For example, 16 shown of 40 endpoints passes,
        // but 16 shown with a total of 10 fails. Limitations may be empty, but endpoints may not.
        if (trace.Focus != request.CadTraceFocus ||
            trace.Endpoints is null || trace.Endpoints.Count is < 1 or > 16 ||
            trace.TotalEndpoints < trace.Endpoints.Count ||
            trace.Limitations is null || trace.Limitations.Count > 16 ||
            trace.TotalLimitations < trace.Limitations.Count)
            throw new InvalidDataException("The retained CAD trace context is inconsistent.");
        return trace;
    }

    /// <summary>
    /// Sorting by name first makes the same set hash the same whatever its import order. OrderBy is
    /// stable, so entries with equal names keep their order.
    /// </summary>
    internal static string SourceSetHash(
        IEnumerable<SpecificationCadSource> sources) => CanonicalDesignJson.ComputeHash(
        sources.OrderBy(source => source.Name, StringComparer.Ordinal).ToArray()).ToString();

    /// <summary>
    /// Keys come out in first-seen order. Endpoints keyed A, B, A give [A, B].
    /// </summary>
    internal static IReadOnlyList<string> SourceKeys(
        SpecificationCadTraceContext trace) => trace.Endpoints
        .Select(endpoint => endpoint.ObservationKey)
        .Distinct(StringComparer.Ordinal)
        .ToArray();
}
