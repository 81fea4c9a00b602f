using TorlaVo.AI.Models.Workflow;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Resolves the archetype a <see cref="DesignSpec"/> should use:
/// <see cref="DesignArchetype.Dense"/> (the default),
/// <see cref="DesignArchetype.Stacking"/>, or
/// <see cref="DesignArchetype.Synthesized"/> (user wrote part / block
/// directives).
///
/// <para>
/// This is deliberately a tiny, pure function. Persisting the result onto
/// <see cref="DesignSpec.Archetype"/> is the caller's job — this type doesn't
/// mutate, it reports.
/// </para>
/// </summary>
public static class ArchetypeSelector
{
    /// <summary>
    /// Returns the archetype that should be used for the spec:
    /// <list type="bullet">
    ///   <item>
    ///     <description>
    ///       <see cref="DesignArchetype.Synthesized"/> when the spec is
    ///       <see cref="DesignArchetype.Stacking"/> or
    ///       <see cref="DesignArchetype.Synthesized"/> and the additional
    ///       requirements contain a <c>PART</c> or <c>BLOCK</c> directive.
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <description>
    ///       Any other non-default archetype is returned unchanged.
    ///     </description>
    ///   </item>
    ///   <item>
    ///     <description>
    ///       For the default archetype: <see cref="DesignArchetype.Synthesized"/>
    ///       when no stacking header has been chosen and a directive is
    ///       present; otherwise the archetype is returned unchanged.
    ///     </description>
    ///   </item>
    /// </list>
    /// </summary>
    public static DesignArchetype Select(DesignSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);

        // A stacking or synthesized spec with synthesis directives is
        // synthesized — the directive is the more explicit signal.
        if (spec.Archetype is DesignArchetype.ArduinoShield
                            or DesignArchetype.Synthesized
            && HasSynthesisDirective(spec))
        {
            return DesignArchetype.Synthesized;
        }

        // A caller-declared archetype is otherwise preserved.
        if (spec.Archetype != default)
        {
            return spec.Archetype;
        }

        // A chosen stacking header keeps the default archetype.
        if (!string.IsNullOrWhiteSpace(spec.StackingHeaderChoice))
        {
            // Returns default, the same value as spec.Archetype here.
            return spec.Archetype;
        }

        if (!HasSynthesisDirective(spec))
        {
            return spec.Archetype;
        }

        return DesignArchetype.Synthesized;
    }

    private const string FunctionalRequirementType = "functional";
    private const string PartDirectiveKeyword = "PART";
    private const string BlockDirectiveKeyword = "BLOCK";

    /// <summary>
    /// Single-source test for "did the user type part / block directives
    /// into the additional requirements?" A directive is a
    /// <c>functional</c> requirement whose description starts with the
    /// <c>PART</c> or <c>BLOCK</c> keyword.
    /// </summary>
    public static bool HasSynthesisDirective(DesignSpec spec)
    {
        foreach (var req in spec.AdditionalRequirements)
        {
            // The type must be exactly "functional"; "Functional" is skipped.
            if (!string.Equals(req.Type, FunctionalRequirementType, StringComparison.Ordinal))
            {
                continue;
            }

            // Splitting with a null separator array splits on any whitespace, so leading spaces,
            // tabs or newlines before the keyword still match. Example: "  PART U1" yields first
            // token "PART".
            var firstToken = req.Description.Split((char[]?)null,
                StringSplitOptions.RemoveEmptyEntries);
            // An empty or all-whitespace description has no tokens and is never a directive.
            if (firstToken.Length == 0)
            {
                continue;
            }

            // The match is ordinal and case-sensitive, so "part" or "Part" is not a directive. The
            // keyword must also be a whole token: "PARTS" or "PART:" does not match.
            if (firstToken[0].Equals(PartDirectiveKeyword, StringComparison.Ordinal)
                || firstToken[0].Equals(BlockDirectiveKeyword, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
