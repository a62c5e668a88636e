/*
 * Reads the base document's step dictionary and turns each step that has both a description and a
 * variable id into a binding keyed by normalized description and zero-based occurrence index.
 * ResolveValue supplies each step's value by looking up the matching variable dictionary entry,
 * which a spreadsheet value may replace. Bindings are produced lazily, so the XML is walked only
 * when the caller enumerates the result.
 */
using System.Xml;

namespace RSATMigrationFusion.RecordingCompilation;

internal sealed class BaseXmlRecordingCompiler
{
    public IEnumerable<RecordingStepBinding> CompileBindings(RecordingCompilationInput input)
    {
        if (input.BaseXml?.DocumentElement is null)
        {
            yield break;
        }

        // Counts per description while ignoring case, so the first 'Post' step gets index 0 and a
        // later 'post' gets index 1. Steps lacking a description or variable id are skipped before
        // counting and do not advance it.
        var occurrenceByDescription = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var stepDictionaryNodes = input.BaseXml.SelectNodes("//stepDictionary/step");
        if (stepDictionaryNodes is null)
        {
            yield break;
        }

        foreach (XmlElement stepNode in stepDictionaryNodes)
        {
            var description = NormalizeDescription(stepNode.GetAttribute("value"));
            var variableId = stepNode.GetAttribute("variableId");
            if (string.IsNullOrWhiteSpace(description) || string.IsNullOrWhiteSpace(variableId))
            {
                continue;
            }

            occurrenceByDescription.TryGetValue(description, out var occurrenceIndex);
            occurrenceByDescription[description] = occurrenceIndex + 1;

            var resolvedValue = ResolveValue(input.BaseXml, input.ExcelValuesByVariableId, variableId, out var source);
            var isReference = IsVariableReference(resolvedValue);

            yield return new RecordingStepBinding
            {
                Description = description,
                OccurrenceIndex = occurrenceIndex,
                VariableId = variableId,
                Value = resolvedValue,
                Source = source,
                IsVariableReference = isReference
            };
        }
    }

    /// <summary>
    /// Priority: a stored value of the form {{...}} is kept even when the spreadsheet has a value.
    /// Otherwise a non-blank spreadsheet value wins. Otherwise the stored value is returned, or
    /// null when the variable is missing or blank. For stored 'A' and spreadsheet 'B' the result is
    /// 'B' with source ExcelOverride, and source stays BaseXml in every other case.
    /// </summary>
    private static string? ResolveValue(
        XmlDocument baseXml,
        IReadOnlyDictionary<string, string>? excelValuesByVariableId,
        string variableId,
        out RecordingBindingSource source)
    {
        source = RecordingBindingSource.BaseXml;
        var storedValue = NormalizeValue((baseXml.SelectSingleNode($"//variableDictionary/variable[@id='{variableId}']") as XmlElement)?.GetAttribute("value"));
        if (IsVariableReference(storedValue))
        {
            return storedValue;
        }

        if (excelValuesByVariableId is not null &&
            excelValuesByVariableId.TryGetValue(variableId, out var excelValue) &&
            !string.IsNullOrWhiteSpace(excelValue))
        {
            source = RecordingBindingSource.ExcelOverride;
            return NormalizeValue(excelValue);
        }

        return storedValue;
    }

    private static bool IsVariableReference(string? value)
        => !string.IsNullOrWhiteSpace(value) &&
           value.StartsWith("{{", StringComparison.Ordinal) &&
           value.EndsWith("}}", StringComparison.Ordinal);

    private static string NormalizeDescription(string? description)
        => string.IsNullOrWhiteSpace(description)
            ? string.Empty
            : description.Trim().Replace("\r", string.Empty).Replace("\n", string.Empty);

    private static string? NormalizeValue(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? null
            : value.Replace("\r", string.Empty).Replace("\n", string.Empty);
}
