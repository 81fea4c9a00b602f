using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Change;

/// <summary>What a batch may touch, derived from the approved scope and the files it
/// covers.</summary>
public sealed class AllowedSet {
   /// <summary>
   /// Holds references only; later changes to the scope, snapshot or file set show through every
   /// check.
   /// </summary>
   private readonly ChangeScope _scope;
   private readonly ChangeSnapshot _snapshot;
   private readonly HashSet<Schematic> _files;

   internal AllowedSet(ChangeScope scope, ChangeSnapshot snapshot, HashSet<Schematic> files) {
      _scope = scope;
      _snapshot = snapshot;
      _files = files;
   }

   /// <summary>An existing item the batch may edit: it is not locked, it lies in one of
   /// the allowed files, and the scope is everything or names it as movable or as an
   /// attachment item.  The locked set takes precedence.</summary>
   public bool AllowsExisting(Guid itemId) {
      // Locked wins over everything, and an item with no recorded owner file is refused even when
      // the scope is everything.
      if (_scope.Locked.Contains(itemId) || !_snapshot.OwnerFile.TryGetValue(itemId, out var file)
         || !_files.Contains(file))
         return false;
      return _scope.Everything || _scope.Movable.Contains(itemId)
         || _scope.AttachmentItems.Contains(itemId);
   }

   /// <summary>A new item on this occurrence's sheet.  Also via a reused occurrence's
   /// other reference -- the check is per sheet, not per reference.</summary>
   public bool AllowsAdditionOn(string occurrencePath) {
      // An unknown occurrence path yields false rather than throwing.
      var occurrence = _snapshot.FindOccurrence(occurrencePath);
      // Membership is per sheet, so any occurrence of a reused sheet passes once that sheet is
      // allowed.
      return occurrence is not null && _files.Contains(occurrence.Sheet);
   }

   /// <summary>A header change on this occurrence's sheet: only when the scope is
   /// everything.</summary>
   public bool AllowsHeaderChange(string occurrencePath)
      => AllowsAdditionOn(occurrencePath) && _scope.Everything;

   /// <summary>An edit on a sheet several occurrences use, refused while the scope's
   /// shared-sheet use is a conflict.</summary>
   public bool RefusesSharedEdit(Schematic file)
      => _scope.SharedSheets == SharedSheetEdits.Refuse
         && _snapshot.Occurrences.Count(o => o.Sheet == file) > 1;

   /// <summary>A paper change on this occurrence's sheet: when the scope is everything
   /// or allows the page to grow.</summary>
   public bool AllowsPaperChange(string occurrencePath)
      => AllowsAdditionOn(occurrencePath) && (_scope.Everything || _scope.MayGrowPage);
}
