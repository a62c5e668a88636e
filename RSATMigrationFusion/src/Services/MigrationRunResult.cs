/*
 * Holds the results of one migration run, shared by the command line and the workbench.
 * MigrationRunResult carries the request, the output paths, the generated assets and recorder
 * JSON, and a MigrationSummary. The summary's Flows list is the tree the workbench searches for
 * flows, blocks and diagnostics. Each BlockReviewItem keeps an editable value next to an Original*
 * copy of the generated value; edits, resets and deletions are all worked out by comparing each
 * pair. FlowReviewItem groups the blocks of one flow together with its dependencies and the steps
 * the classifier suppressed.
 */
using RSATMigrationFusion.Objects;

namespace RSATMigrationFusion.Services;

/// <summary>
/// What one run prepared: the normalized request, the generated assets and recorder JSON, the
/// review summary and the log lines.
/// </summary>
public class MigrationRunResult
{
    public MigrationRequest Request { get; set; } = new();
    public string ZipFilePath { get; set; } = string.Empty;
    public string TempFolder { get; set; } = string.Empty;
    /// <summary>
    /// Summary.Flows is what FindFlow, SelectBlock and ConfirmDeleteSelectedBlock walk to turn
    /// names and ids back into review objects.
    /// </summary>
    public MigrationSummary Summary { get; set; } = new();
    public List<string> Logs { get; set; } = new();
    /// <summary>
    /// Null until assets have been generated.
    /// </summary>
    public Assets? Assets { get; set; }
    public List<RecorderJson> RecorderJsons { get; set; } = new();
}

/// <summary>
/// Run-wide counters, plus the test cases that were missing a flow or were skipped, and the flows
/// themselves.
/// </summary>
public class MigrationSummary
{
    public int TotalTestCases { get; set; }
    public int TotalBlocks { get; set; }
    public int MigratedBlocks { get; set; }
    public int UnmigratedBlocks { get; set; }
    public int RiskyBlocks { get; set; }
    public int ActiveRowSelections { get; set; }
    public int VariableDependencies { get; set; }
    public List<string> MissingFlowTestCases { get; set; } = new();
    public List<SkippedTestCaseInfo> SkippedTestCases { get; set; } = new();
    public List<FlowReviewItem> Flows { get; set; } = new();
}

/// <summary>
/// One test case folder that was not migrated, with the reason given for skipping it.
/// </summary>
public class SkippedTestCaseInfo
{
    public string FolderName { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// One flow's counters, dependencies, blocks in order, and suppressed steps. The workbench looks up
/// flows by Name without regard to case.
/// </summary>
public class FlowReviewItem
{
    public string Name { get; set; } = string.Empty;
    public int TotalBlocks { get; set; }
    public int UnmigratedBlocks { get; set; }
    public int RiskyBlocks { get; set; }
    public int ActiveRowSelections { get; set; }
    public int VariableDependencies { get; set; }
    /// <summary>
    /// Variables that this flow reads from another test case, as DependencyReviewItem records.
    /// </summary>
    public List<DependencyReviewItem> Dependencies { get; set; } = new();
    public List<BlockReviewItem> Blocks { get; set; } = new();
    public List<SuppressedStepReviewItem> SuppressedSteps { get; set; } = new();
}

/// <summary>
/// A {{..._&lt;id&gt;_Copy}} variable that a consumer step reads from the producer test case.
/// </summary>
public class DependencyReviewItem
{
    public string VariableName { get; set; } = string.Empty;
    public string ProducerTestCaseId { get; set; } = string.Empty;
    public string ProducerFlowName { get; set; } = string.Empty;
    public string ConsumerFlowName { get; set; } = string.Empty;
    public int ConsumerStepId { get; set; }
    public string ConsumerStepDescription { get; set; } = string.Empty;
}

/// <summary>
/// A step dropped as recorder noise, kept so that developer mode can show the decision, its source
/// and its confidence.
/// </summary>
public class SuppressedStepReviewItem
{
    public int StepId { get; set; }
    public string Description { get; set; } = string.Empty;
    public string CommandName { get; set; } = string.Empty;
    public string PreviousCommandName { get; set; } = string.Empty;
    public string GeneratedActionSignature { get; set; } = string.Empty;
    public bool IsRecorderNoise { get; set; }
    public string SuppressionSource { get; set; } = string.Empty;
    public double SuppressionConfidence { get; set; }
    public string SuppressionReason { get; set; } = string.Empty;
}

/// <summary>
/// A read-only copy of the recorded step a block came from, shown next to the block for comparison.
/// </summary>
public class SourceStepPreview
{
    public int StepId { get; set; }
    public string CommandName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ControlName { get; set; } = string.Empty;
    public string ControlLabel { get; set; } = string.Empty;
    public string FormId { get; set; } = string.Empty;
    public string ListContext { get; set; } = string.Empty;
    public string GeneratedActionSignature { get; set; } = string.Empty;
}

/// <summary>
/// The editable review row of one block. Each Original* member keeps the generated value, so an
/// edit is found by comparing the pair.
/// </summary>
public class BlockReviewItem
{
    public Guid BuildingBlockId { get; set; }
    /// <summary>
    /// The "N" format writes the Guid as 32 hexadecimal digits with no hyphens, so the result,
    /// block- followed by those digits, can be used as an element id; it is the value stored in
    /// _pendingScrollBlockDomId.
    /// </summary>
    public string DomId => $"block-{BuildingBlockId:N}";
    public bool IsEdited { get; set; }
    /// <summary>
    /// Changed by SetDeleted; compared with OriginalIsDeleted to tell whether a deletion is still
    /// pending.
    /// </summary>
    public bool IsDeleted { get; set; }
    public bool OriginalIsDeleted { get; set; }
    public int DisplayOrder { get; set; }
    public int OriginalDisplayOrder { get; set; }
    public string Title { get; set; } = string.Empty;
    public string OriginalTitle { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    /// <summary>
    /// LocatorJson and Notes have no Original counterpart, so comparing pairs never detects a
    /// change in them.
    /// </summary>
    public string LocatorJson { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string LocatorStrategy { get; set; } = string.Empty;
    public string OriginalLocatorStrategy { get; set; } = string.Empty;
    public string ControlName { get; set; } = string.Empty;
    public string OriginalControlName { get; set; } = string.Empty;
    public bool UseGridLocator { get; set; }
    public bool OriginalUseGridLocator { get; set; }
    public string GridControlName { get; set; } = string.Empty;
    public string OriginalGridControlName { get; set; } = string.Empty;
    public string GridColumnName { get; set; } = string.Empty;
    public string OriginalGridColumnName { get; set; } = string.Empty;
    public string GridColumnIndexValue { get; set; } = string.Empty;
    public string OriginalGridColumnIndexValue { get; set; } = string.Empty;
    public string GridPrimaryKeyColumn { get; set; } = string.Empty;
    public string OriginalGridPrimaryKeyColumn { get; set; } = string.Empty;
    public string GridRowMode { get; set; } = string.Empty;
    public string OriginalGridRowMode { get; set; } = string.Empty;
    public string GridRowIndexValue { get; set; } = string.Empty;
    public string OriginalGridRowIndexValue { get; set; } = string.Empty;
    public string RowSelectionMode { get; set; } = string.Empty;
    public string OriginalRowSelectionMode { get; set; } = string.Empty;
    public string RowIndexValue { get; set; } = string.Empty;
    public string OriginalRowIndexValue { get; set; } = string.Empty;
    public string VariableName { get; set; } = string.Empty;
    public string OriginalVariableName { get; set; } = string.Empty;
    public string DropdownIdentifierType { get; set; } = string.Empty;
    public string OriginalDropdownIdentifierType { get; set; } = string.Empty;
    public string DropdownValue { get; set; } = string.Empty;
    public string OriginalDropdownValue { get; set; } = string.Empty;
    public string ActionTypeValue { get; set; } = string.Empty;
    public string OriginalActionTypeValue { get; set; } = string.Empty;
    public string TextValue { get; set; } = string.Empty;
    public string OriginalTextValue { get; set; } = string.Empty;
    public string UrlValue { get; set; } = string.Empty;
    public string OriginalUrlValue { get; set; } = string.Empty;
    public string BrowserValue { get; set; } = string.Empty;
    public string OriginalBrowserValue { get; set; } = string.Empty;
    public string UsernameValue { get; set; } = string.Empty;
    public string OriginalUsernameValue { get; set; } = string.Empty;
    public string PasswordValue { get; set; } = string.Empty;
    public string OriginalPasswordValue { get; set; } = string.Empty;
    public string BooleanValue { get; set; } = string.Empty;
    public string OriginalBooleanValue { get; set; } = string.Empty;
    public string PanelStateValue { get; set; } = string.Empty;
    public string OriginalPanelStateValue { get; set; } = string.Empty;
    public string MenuSelector { get; set; } = string.Empty;
    public string OriginalMenuSelector { get; set; } = string.Empty;
    /// <summary>
    /// Set for blocks that rely on the active grid row; the workbench's ActiveRow category groups
    /// such blocks.
    /// </summary>
    public bool IsActiveRowTargeting { get; set; }
    public bool IsCurrentlyRisky { get; set; }
    public List<string> Warnings { get; set; } = new();
    /// <summary>
    /// Null when the block has no recorded source step.
    /// </summary>
    public SourceStepPreview? SourceStep { get; set; }
    /// <summary>
    /// Shown only when ShouldShowDeveloperTrace allows it: developer mode and tracing are on, and
    /// the block's type is in the trace list.
    /// </summary>
    public DeveloperTraceInfo? DeveloperTrace { get; set; }
}
