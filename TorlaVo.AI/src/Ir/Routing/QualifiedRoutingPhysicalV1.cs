/*
 * Holds the read issue codes and fixed identifiers for the physical inputs of qualified routing,
 * which are the board outline and the routing stackup.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TorlaVo.AI.Ir.Routing;

internal enum QualifiedRoutingPhysicalDefinitionReadIssueCode
{
    InvalidOrNonCanonical,
    UnsupportedSchema
}

internal static class QualifiedRoutingPhysicalV1
{
    internal const string OutlineSchemaId = "torlavo.design.board-outline";
    internal const string StackupSchemaId = "torlavo.design.routing-stackup";
    /// <summary>
    /// One string version serves both schema ids.
    /// </summary>
    internal const string SchemaVersion = "v1";
    internal const string AxisAlignedRectangle = "axis-aligned-rectangle";
    internal const string FrontierId = "single-net-fcu-rectangle-no-source-copper";
}
