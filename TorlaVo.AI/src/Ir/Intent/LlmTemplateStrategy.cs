using System;
using System.Collections.Generic;
using System.Linq;

namespace TorlaVo.AI.Ir.Intent;

/// <summary>
/// Strategy that pins the templates returned by an LLM block layout to their signatures.
/// </summary>
internal sealed class LlmTemplateStrategy : IBlockTemplateStrategy
{
   private readonly Dictionary<string, BlockLayoutTemplate> _bySignature;

   public LlmTemplateStrategy(IReadOnlyList<BlockLayoutTemplate> templates)
   {
      ArgumentNullException.ThrowIfNull(templates);
      // Templates without a signature are skipped; first wins on duplicates.
      _bySignature = new(StringComparer.Ordinal);
      foreach (BlockLayoutTemplate template in templates.Where(t => t.Signature != null))
      {
         // TryAdd keeps the first template for each signature. Later duplicates are ignored.
         _bySignature.TryAdd(template.Signature!, template);
      }
   }

   /// <summary>
   /// Returns null when no template has this exact ordinal signature.
   /// </summary>
   public BlockLayoutTemplate? TemplateFor(string signature) => _bySignature.GetValueOrDefault(signature);
}
