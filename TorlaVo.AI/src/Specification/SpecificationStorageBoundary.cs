using System.Buffers.Binary;
using System.Collections.Immutable;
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
using JsonValueKind = System.Text.Json.JsonValueKind;

namespace TorlaVo.AI.Specification;

/// <summary>The only storage boundaries hookable by test injection. Writers admit and synchronously
/// record each later boundary before their next API; later failures remain fail-closed. A fault after
/// <see cref="DraftRefContinued"/> has durable recovery ownership and therefore must remain recoverable
/// rather than being cleared transactionally.</summary>
public enum SpecificationStorageBoundary {
    /// <summary>
    /// Listed in the order a write crosses them. A fault after DraftRefContinued leaves recovery
    /// ownership durable, so it has to stay recoverable rather than being rolled back.
    /// </summary>
    JournalStaged, JournalPublished, StageWritten, LiveBackedUp, LivePublished,
    BeforeCleanup, RecoveryRestored, RecoveryArchived, DraftRefContinued
}
