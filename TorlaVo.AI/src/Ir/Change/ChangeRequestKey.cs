using System.Globalization;
using System.Security.Cryptography;
using System.Text;

using TorlaVo.Core;
using TorlaVo.Core.IO;

namespace TorlaVo.AI.Ir.Change;

/// <summary>The identity of a change request.  The revision pins the whole design and
/// the batch and the scope enumerate what may be edited: the same request against a
/// different revision, a different batch or a different scope is a different
/// change.</summary>
public static class ChangeRequestKey {
   /// <summary>The lower-case hex SHA-256 of the request's essential content.  A
   /// placement is recorded as its pose, written with the invariant culture, and the
   /// scope's item sets are written in sorted order.</summary>
   public static string Of(string revisionId, ChangeBatch batch, ChangeScope scope) {
      // All three arguments are required; a null anywhere throws rather than hashing a partial
      // request.
      ArgumentNullException.ThrowIfNull(revisionId);
      ArgumentNullException.ThrowIfNull(batch);
      ArgumentNullException.ThrowIfNull(scope);
      var text = new StringBuilder();
      text.Append("revision:").Append(revisionId).Append('\n');
      // Parts, connections and relations are written in batch order, so reordering the same edits
      // gives a different key.
      foreach (var part in batch.NewParts) {
         text.Append("part:")
             .Append(part.Reference).Append('|').Append(part.Value).Append('|')
             .Append(part.LibIdAsWritten).Append('|').Append(part.Footprint).Append('|')
             .Append(part.BlockId).Append('|').Append(part.TargetOccurrencePath).Append('|')
             .Append(part.Pose is { } pose
                ? string.Create(CultureInfo.InvariantCulture,
                   $"{pose.Position.X},{pose.Position.Y},{pose.Orientation},{pose.Mirror}")
                : "-").Append('|')
             .Append(KicadSchSerializer.SerializeLibSymbolDefinition(part.Definition)).Append('\n');
      }
      // A missing net or other terminal is written as "-", so an unnamed connection differs from a
      // terminal-to-terminal one.
      foreach (var connection in batch.Connections)
         text.Append("conn:").Append(Terminal(connection.Terminal)).Append('|')
             .Append(connection.Net ?? "-").Append('|')
             .Append(connection.Other is { } other ? Terminal(other) : "-").Append('\n');
      // An empty list still writes its tag line, so empty open and no-connect sets do not shift
      // the following fields.
      text.Append("open:").AppendJoin(',', batch.IntendedOpen.Select(Terminal)).Append('\n');
      text.Append("nc:").AppendJoin(',', batch.NoConnects.Select(Terminal)).Append('\n');
      foreach (var relation in batch.Relations)
         text.Append("rel:").Append(relation.Mode).Append('|')
             .Append(relation.Member).Append('|').Append(relation.Owner).Append('|')
             .AppendJoin(',', relation.OwnerPins).Append('\n');
      // Item sets are sorted so the key does not depend on set enumeration order; the sheet list
      // keeps its given order.
      text.Append("scope:")
          .AppendJoin(',', scope.Sheets).Append('|')
          .Append(scope.Everything).Append('|')
          .AppendJoin(',', scope.Movable.Order()).Append('|')
          .AppendJoin(',', scope.AttachmentItems.Order()).Append('|')
          .Append(scope.Region is { } region
             ? string.Create(CultureInfo.InvariantCulture,
                $"{region.Position.X},{region.Position.Y},{region.Size.X},{region.Size.Y}")
             : "-").Append('|')
          .Append(scope.MayGrowPage).Append('|')
          .Append(scope.SharedSheets).Append('|')
          .AppendJoin(',', scope.Locked.Order()).Append('|')
          .Append(scope.TextRepair).Append('|')
          .Append(scope.Search.CandidatesPerObligation.ToString(CultureInfo.InvariantCulture)).Append(',')
          .Append(scope.Search.CompositionsPerRequest.ToString(CultureInfo.InvariantCulture));
      // Hex of 32 bytes gives a 64-character key; lowering makes it comparable as a plain string.
      return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString()))).ToLowerInvariant();
   }

   // The occurrence before the symbol: two placements of one definition are different
   // terminals.
   private static string Terminal(TerminalRef terminal)
      => $"{terminal.OccurrencePath ?? "new"}/{terminal.SymbolId?.ToString("N") ?? terminal.Reference}.{terminal.PinNumber}";
}
