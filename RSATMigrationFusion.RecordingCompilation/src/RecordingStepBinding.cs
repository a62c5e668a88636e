/*
 * Defines one resolved step value, the origin it came from, and whether the value is a {{...}}
 * placeholder rather than a literal.
 */
namespace RSATMigrationFusion.RecordingCompilation;

public enum RecordingBindingSource
{
    RecordingXml,
    BaseXml,
    ExcelOverride
}

public sealed class RecordingStepBinding
{
    public required string Description { get; init; }
    public required int OccurrenceIndex { get; init; }
    public string? VariableId { get; init; }
    public string? Value { get; init; }
    public required RecordingBindingSource Source { get; init; }
    public bool IsVariableReference { get; init; }
}
