/*
 * Holds compiled bindings keyed by normalized description and occurrence index. Lookups normalize
 * the requested description the same way and then match it without regard to case.
 */
namespace RSATMigrationFusion.RecordingCompilation;

public sealed class RecordingCompilationModel
{
    private readonly Dictionary<(string Description, int OccurrenceIndex), RecordingStepBinding> _bindings;

    /// <summary>
    /// Keys are normalized again, so a binding built with ' Save\n' is found as 'save'. Two
    /// bindings that share a key make ToDictionary throw.
    /// </summary>
    public RecordingCompilationModel(IEnumerable<RecordingStepBinding> bindings)
    {
        _bindings = bindings.ToDictionary(
            binding => (NormalizeDescription(binding.Description), binding.OccurrenceIndex),
            StringComparerTupleComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// occurrenceIndex is zero-based within one description, so the third 'Enter name' step is
    /// looked up with 2. A blank or missing description never matches and returns null.
    /// </summary>
    public RecordingStepBinding? FindBinding(string? description, int occurrenceIndex)
    {
        var normalizedDescription = NormalizeDescription(description);
        if (string.IsNullOrWhiteSpace(normalizedDescription))
        {
            return null;
        }

        return _bindings.TryGetValue((normalizedDescription, occurrenceIndex), out var binding)
            ? binding
            : null;
    }

    private static string NormalizeDescription(string? description)
        => string.IsNullOrWhiteSpace(description)
            ? string.Empty
            : description.Trim().Replace("\r", string.Empty).Replace("\n", string.Empty);

    private sealed class StringComparerTupleComparer : IEqualityComparer<(string Description, int OccurrenceIndex)>
    {
        public static readonly StringComparerTupleComparer OrdinalIgnoreCase = new();

        public bool Equals((string Description, int OccurrenceIndex) x, (string Description, int OccurrenceIndex) y)
            => x.OccurrenceIndex == y.OccurrenceIndex &&
               string.Equals(x.Description, y.Description, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Hashes with the same case-insensitive comparer that Equals uses, so keys that compare
        /// equal share a bucket.
        /// </summary>
        public int GetHashCode((string Description, int OccurrenceIndex) obj)
            => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Description), obj.OccurrenceIndex);
    }
}
