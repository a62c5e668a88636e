/*
 * Carries the recording document, plus an optional base document and optional spreadsheet values
 * keyed by variable id.
 */
using System.Xml;

namespace RSATMigrationFusion.RecordingCompilation;

public sealed class RecordingCompilationInput
{
    public required XmlDocument RecordingXml { get; init; }
    public XmlDocument? BaseXml { get; init; }
    public IReadOnlyDictionary<string, string>? ExcelValuesByVariableId { get; init; }
}
