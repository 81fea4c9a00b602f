/*
 * Holds an immutable set of block variant choices, one per occurrence, in a canonical order that
 * does not depend on input order. The constructor rejects null or duplicate entries, sorts by
 * instance id and then occurrence id, and builds a string identity once from that sorted array.
 * Equality, hashing and the identity all walk the same sorted array, so vectors built from the
 * same choices in any order match. The empty vector stands for compatibility mode.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Collections.Immutable;
using System.Text;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Immutable deterministic selection payload carried by a planned candidate.
/// Compatibility mode is explicit: it is the vector with no choices.
/// </summary>
public sealed class SchematicPlanChoiceVector : IEquatable<SchematicPlanChoiceVector> {
    /// <summary>
    /// Version tag at the start of every stable identity string.
    /// </summary>
    private const string StableIdentityPrefix = "spcv1|";
    private readonly ImmutableArray<BlockVariantChoice> _choices;

    public SchematicPlanChoiceVector(IEnumerable<BlockVariantChoice> choices) {
        ArgumentNullException.ThrowIfNull(choices);
        List<BlockVariantChoice> materialized = new();
        // Duplicates are detected through the occurrence type's own equality and hashing, so two
        // choices for one occurrence fail even if their candidate ids differ.
        HashSet<BlockVariantOccurrence> occurrences = new();
        foreach (BlockVariantChoice choice in choices) {
            if (choice is null) {
                throw new ArgumentException("A schematic plan choice cannot be null.", nameof(choices));
            }
            if (!occurrences.Add(choice.Occurrence)) {
                throw new ArgumentException(
                    $"Duplicate block variant occurrence '{choice.Occurrence.BlockInstanceId}' / " +
                    $"'{choice.Occurrence.OccurrenceId}'.",
                    nameof(choices));
            }
            materialized.Add(choice);
        }

        // Sorting here is what makes input order irrelevant to Equals, GetHashCode and
        // StableIdentity.
        materialized.Sort(CompareChoices);
        _choices = ImmutableArray.CreateRange(materialized);
        StableIdentity = BuildStableIdentity(_choices);
    }

    public static readonly SchematicPlanChoiceVector Compatibility = new(Array.Empty<BlockVariantChoice>());

    public IReadOnlyList<BlockVariantChoice> Choices => _choices;
    /// <summary>
    /// True for any vector built from an empty sequence, not only the shared Compatibility
    /// instance.
    /// </summary>
    public bool IsCompatibility => _choices.IsEmpty;
    public string StableIdentity { get; }

    /// <summary>
    /// Linear scan that returns the first match; on an empty vector it always returns false with a
    /// null id.
    /// </summary>
    public bool TryGetCandidateId(BlockVariantOccurrence occurrence, [NotNullWhen(true)] out string? candidateId) {
        ArgumentNullException.ThrowIfNull(occurrence);
        foreach (BlockVariantChoice choice in _choices) {
            if (choice.Occurrence == occurrence) {
                candidateId = choice.CandidateId;
                return true;
            }
        }

        candidateId = null;
        return false;
    }

    public bool Equals(SchematicPlanChoiceVector? other) {
        if (ReferenceEquals(this, other)) return true;
        // Same length is required before the pairwise check, since both arrays are already in
        // canonical order.
        if (other is null || _choices.Length != other._choices.Length) return false;
        for (int i = 0; i < _choices.Length; i++) {
            if (_choices[i] != other._choices[i]) return false;
        }
        return true;
    }

    public override bool Equals(object? obj) => obj is SchematicPlanChoiceVector other && Equals(other);

    /// <summary>
    /// Hashes choices in the same sorted order Equals compares them, keeping the two consistent.
    /// </summary>
    public override int GetHashCode() {
        HashCode hash = new();
        foreach (BlockVariantChoice choice in _choices) hash.Add(choice);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Ordinal comparison gives the same order under every culture.
    /// </summary>
    private static int CompareChoices(BlockVariantChoice left, BlockVariantChoice right) {
        int occurrence = String.Compare(left.Occurrence.BlockInstanceId, right.Occurrence.BlockInstanceId, StringComparison.Ordinal);
        return occurrence == 0
            ? String.Compare(left.Occurrence.OccurrenceId, right.Occurrence.OccurrenceId, StringComparison.Ordinal)
            : occurrence;
    }

    /// <summary>
    /// For one choice with ids "ab", "c" and "xyz", the result is "spcv1|1|2:ab1:c3:xyz".
    /// </summary>
    private static string BuildStableIdentity(ImmutableArray<BlockVariantChoice> choices) {
        StringBuilder builder = new(StableIdentityPrefix);
        builder.Append(choices.Length.ToString(CultureInfo.InvariantCulture));
        builder.Append('|');
        foreach (BlockVariantChoice choice in choices) {
            AppendLengthDelimited(builder, choice.Occurrence.BlockInstanceId);
            AppendLengthDelimited(builder, choice.Occurrence.OccurrenceId);
            AppendLengthDelimited(builder, choice.CandidateId);
        }

        return builder.ToString();
    }

    /// <summary>
    /// The length prefix keeps boundaries unambiguous, so values that contain ':' or '|' cannot run
    /// into the next field.
    /// </summary>
    private static void AppendLengthDelimited(StringBuilder builder, string value) {
        builder.Append(value.Length.ToString(CultureInfo.InvariantCulture));
        builder.Append(':');
        builder.Append(value);
    }
}
