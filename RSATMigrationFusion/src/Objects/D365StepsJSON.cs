namespace RSATMigrationFusion.Objects;

/// <summary>
/// The recorder JSON of one test case: its actions in flow order.
/// </summary>
public class D365StepsJSON
{
    public List<JSONStep> Actions { get; set; } = new();
}

public class JSONStep
{
    public string? Description { get; set; }
    public FusionLocator? Locator { get; set; }
    public string? ActionType { get; set; }
    public string? Value { get; set; }
    public bool? IsMultiSelectable { get; set; }
    public bool? IsCaseSensitive { get; set; }
    public string? ValidateGetActionType { get; set; }
    public string? OptionSelectionStrategy { get; set; }
    public List<string> Options { get; set; } = new();
}

/// <summary>
/// Names one recorded test case's JSON; the file is named by TestCaseName, else TestCaseId.
/// </summary>
public class RecorderJson
{
    public string? TestCaseId { get; set; }
    public string? TestCaseName { get; set; }
    public D365StepsJSON TestCaseJson { get; set; } = new();
}
