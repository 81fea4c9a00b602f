using System.Buffers.Binary;
using System.IO.Hashing;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TorlaVo.AI.Ir.Production;
using TorlaVo.AI.Ir.Repairs;
using TorlaVo.AI.Ir.Routing;
using TorlaVo.AI.Ir.Synthesis;
using TorlaVo.AI.Quality.Orchestration;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.ReviewReceipts;

namespace TorlaVo.AI.Specification;

/// <summary>The only boundaries with a test hook. Every positive value remains ambiguous until another
/// exact receipt reloads the matching tree or canonical document.</summary>
public enum SpecificationSynchronizationBoundary {
    /// <summary>
    /// Listed in the order synchronization crosses them. Reaching a boundary does not prove
    /// success; the state stays ambiguous until a matching receipt reloads the exact tree or
    /// document.
    /// </summary>
    ReviewPublished, Accepted, DestinationPublished, BeforeArchive
}
