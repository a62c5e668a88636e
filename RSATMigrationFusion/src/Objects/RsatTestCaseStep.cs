/*
 * Data for one recorded step, as the parser and noise classifier fill it: the control, command and
 * value of the step, the form and list context, grid-row details, and the control, command, value
 * and list context of the step before it. UseInferredGridContext and the Inferred* fields hold a
 * grid target that was worked out rather than recorded, and HasExplicitGridRowSelection tells
 * whether a row was selected explicitly.
 */
namespace RSATMigrationFusion.Objects;

/// <summary>
/// One user step of a recording, with the context of the step before it and what the noise
/// classifier decided about it.
/// </summary>
public class RsatTestCaseStep
{
    public int Id { get; set; }
    public string? Description { get; set; }
    public string? ControlLabel { get; set; }
    public string? ControlName { get; set; }
    public string? ControlType { get; set; }
    public string? CommandName { get; set; }
    public string? UserActionType { get; set; }
    public string? Value { get; set; }
    public string? MenuItemName { get; set; }
    public string? PropertyName { get; set; }
    public string? ListContext { get; set; }
    public string? FormName { get; set; }
    public string? FormId { get; set; }
    public string? LabelId { get; set; }
    public List<string> NavigationPath { get; set; } = new();
    public List<string> SetFilterValues { get; set; } = new();
    public string? FilterControlName { get; set; }
    public int GridActionRowIndex { get; set; }
    public bool HasExplicitGridRowSelection { get; set; }
    public string? PreviousStepControlName { get; set; }
    public string? PreviousStepCommandName { get; set; }
    public string? PreviousStepValue { get; set; }
    public string? PreviousStepListContext { get; set; }
    public int DescriptionOccurrenceIndex { get; set; }
    public bool ShouldGetValueFromVariableBlock { get; set; }
    public string? GeneratedActionSignature { get; set; }

    public bool UseInferredGridContext { get; set; }
    public string? InferredGridControlName { get; set; }
    public int InferredGridRowIndex { get; set; }

    /// <summary>
    /// These four suppression fields match the ones of the same names on SuppressedStepReviewItem.
    /// </summary>
    public bool IsRecorderNoise { get; set; }
    public string SuppressionSource { get; set; } = string.Empty;
    public string SuppressionReason { get; set; } = string.Empty;
    /// <summary>
    /// A confidence value attached to the classifier's decision; the shown code places no range on
    /// it.
    /// </summary>
    public double SuppressionConfidence { get; set; }
}
