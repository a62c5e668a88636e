/*
 * Builds the model by first collecting bindings read straight from the recording. When a base
 * document with a root element is present, base-document bindings then replace any recording
 * binding with the same description and occurrence index, and the rest are added.
 */
namespace RSATMigrationFusion.RecordingCompilation;

public sealed class RecordingCompiler : IRecordingCompiler
{
    private readonly XmlOnlyRecordingCompiler _xmlOnlyCompiler = new();
    private readonly BaseXmlRecordingCompiler _baseXmlCompiler = new();

    public RecordingCompilationModel Compile(RecordingCompilationInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var bindings = new List<RecordingStepBinding>();
        bindings.AddRange(_xmlOnlyCompiler.CompileBindings(input));

        if (input.BaseXml?.DocumentElement is not null)
        {
            var combined = bindings.ToDictionary(
                binding => (NormalizeDescription(binding.Description), binding.OccurrenceIndex),
                binding => binding,
                XmlOnlyRecordingCompiler.BindingKeyComparer.OrdinalIgnoreCase);

            // Assigning through the indexer overwrites instead of throwing. So if step 'Set
            // customer' #0 is recorded as 'A' and bound to 'B' in the base document, the result is
            // 'B'.
            foreach (var binding in _baseXmlCompiler.CompileBindings(input))
            {
                combined[(NormalizeDescription(binding.Description), binding.OccurrenceIndex)] = binding;
            }

            bindings = combined.Values.ToList();
        }

        return new RecordingCompilationModel(bindings);
    }

    private static string NormalizeDescription(string? description)
        => string.IsNullOrWhiteSpace(description)
            ? string.Empty
            : description.Trim().Replace("\r", string.Empty).Replace("\n", string.Empty);
}
