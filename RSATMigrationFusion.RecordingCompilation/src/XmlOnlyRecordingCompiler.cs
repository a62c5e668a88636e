/*
 * Scans every element named Node in the recording, regardless of namespace, and emits a binding
 * for each user step that carries a literal value. Steps are filtered on SystemGenerated, named by
 * their normalized Description and numbered per description. Each value comes from a command
 * argument or, for validations, from a Value child. The nested key comparer is shared with
 * RecordingCompiler for merging.
 */
using System.Xml;

namespace RSATMigrationFusion.RecordingCompilation;

internal sealed class XmlOnlyRecordingCompiler
{
    public sealed class BindingKeyComparer : IEqualityComparer<(string Description, int OccurrenceIndex)>
    {
        public static readonly BindingKeyComparer OrdinalIgnoreCase = new();

        public bool Equals((string Description, int OccurrenceIndex) x, (string Description, int OccurrenceIndex) y)
            => x.OccurrenceIndex == y.OccurrenceIndex &&
               string.Equals(x.Description, y.Description, StringComparison.OrdinalIgnoreCase);

        public int GetHashCode((string Description, int OccurrenceIndex) obj)
            => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Description), obj.OccurrenceIndex);
    }

    public IEnumerable<RecordingStepBinding> CompileBindings(RecordingCompilationInput input)
    {
        var stepNodes = input.RecordingXml.SelectNodes("//*[local-name()='Node']");
        if (stepNodes is null)
        {
            yield break;
        }

        var occurrenceByDescription = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (XmlElement stepNode in stepNodes)
        {
            // Only the exact text 'false' passes, so a missing element, 'False' or padded text
            // skips the step.
            var systemGenerated = stepNode.SelectSingleNode("*[local-name()='SystemGenerated']")?.InnerText;
            if (systemGenerated != "false")
            {
                continue;
            }

            var description = NormalizeDescription(stepNode["Description"]?.InnerText);
            if (string.IsNullOrWhiteSpace(description))
            {
                continue;
            }

            // The count advances before the value check, so a step without a value still uses up
            // its index. With three 'Click OK' steps where only the third has a value, that
            // binding gets index 2, not 0.
            occurrenceByDescription.TryGetValue(description, out var occurrenceIndex);
            occurrenceByDescription[description] = occurrenceIndex + 1;

            var directValue = ExtractDirectValue(stepNode);
            if (string.IsNullOrWhiteSpace(directValue))
            {
                continue;
            }

            yield return new RecordingStepBinding
            {
                Description = description,
                OccurrenceIndex = occurrenceIndex,
                Value = directValue,
                Source = RecordingBindingSource.RecordingXml,
                IsVariableReference = IsVariableReference(directValue)
            };
        }
    }

    /// <summary>
    /// A non-blank CommandArgument value wins for any action type. Only Validation steps, matched
    /// without regard to case, fall back to their Value child. Returned text has line breaks
    /// removed but is not trimmed.
    /// </summary>
    private static string? ExtractDirectValue(XmlElement node)
    {
        var type = node["UserActionType"]?.InnerText;
        var fromArguments = GetCommandArgumentValue(node["Arguments"]);
        if (!string.IsNullOrWhiteSpace(fromArguments))
        {
            return NormalizeValue(fromArguments);
        }

        if (string.Equals(type, "Validation", StringComparison.OrdinalIgnoreCase))
        {
            var validationValueNode = node["Value"];
            if (validationValueNode is not null && !string.IsNullOrWhiteSpace(validationValueNode.InnerText))
            {
                return NormalizeValue(validationValueNode.InnerText);
            }
        }

        return null;
    }

    /// <summary>
    /// Follows Arguments/CommandArgument/Value by child element name, and a missing element at any
    /// level gives null.
    /// </summary>
    private static string? GetCommandArgumentValue(XmlNode? argumentsNode)
    {
        var value = argumentsNode?["CommandArgument"]?["Value"]?.InnerText;
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static bool IsVariableReference(string? value)
        => !string.IsNullOrWhiteSpace(value) &&
           value.StartsWith("{{", StringComparison.Ordinal) &&
           value.EndsWith("}}", StringComparison.Ordinal);

    /// <summary>
    /// Trims outer whitespace and then drops CR and LF, so '  Click\r\n OK ' becomes 'Click OK'.
    /// </summary>
    private static string NormalizeDescription(string? description)
        => string.IsNullOrWhiteSpace(description)
            ? string.Empty
            : description.Trim().Replace("\r", string.Empty).Replace("\n", string.Empty);

    private static string? NormalizeValue(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? null
            : value.Replace("\r", string.Empty).Replace("\n", string.Empty);
}
