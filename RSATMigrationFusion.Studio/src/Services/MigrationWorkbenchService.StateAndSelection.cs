/*
 * Holds the workbench state that the page reads, and the entry points that change the selection.
 * The constructor reads the preferences path and the zip chunk size from configuration and then
 * loads stored preferences. The selection methods keep SelectedFlow, SelectedBlock and
 * SelectedSuppressedStep consistent with one another, and most of them set
 * _pendingScrollBlockDomId so the page can scroll to the chosen block. Each one ends with
 * NotifyStateChanged. The computed properties come from Result, Diagnostics, PreflightIssues and
 * the two history lists, so they always reflect the current run.
 */
using Microsoft.Extensions.Configuration;
using RSATMigrationFusion.Services;

namespace RSATMigrationFusion.Studio.Services;

/// <summary>
/// The workbench's state, as the page reads it, and the selection entry points. One instance
/// serves one browser circuit.
/// </summary>
public sealed partial class MigrationWorkbenchService
{
    private const int MaxReviewHistoryStates = 50;
    // The note and warning MigrationService writes for a block that targets the active grid row.
    private const string ActiveRowReviewNote = "Uses active grid-row targeting inferred from RSAT migration";
    private const string ActiveRowBehaviorWarning = "Uses active-row behavior instead of an explicit row selector.";
    private const string LegacyActiveRowReviewNote = ActiveRowBehaviorWarning;

    private readonly MigrationService _migrationService;
    private readonly IFileDialogService _fileDialogService;
    private readonly StudioFeatureOptions _featureOptions;
    private readonly string _preferencesPath;
    private readonly long _maxZipChunkSizeBytes;
    private readonly List<ReviewHistoryState> _undoHistory = new();
    private readonly List<ReviewHistoryState> _redoHistory = new();
    private readonly List<MigrationRunResult> _pendingOverwriteExportResults = new();
    private bool _isApplyingReviewHistory;
    /// <summary>
    /// DomId of the block the page should scroll to next; set by SelectFlow, SelectDiagnostic,
    /// SelectPreflightIssue and UndoReviewChange.
    /// </summary>
    private string? _pendingScrollBlockDomId;
    private string? _pendingReviewSessionPath;
    private ReviewSessionDocument? _pendingReviewSession;
    /// <summary>
    /// Set by PromptDeleteBlock and cleared by DismissDeleteBlockPrompt; it is null whenever no
    /// delete prompt is open.
    /// </summary>
    private Guid? _pendingDeleteBlockId;

    public MigrationWorkbenchService(
        MigrationService migrationService,
        IFileDialogService fileDialogService,
        StudioFeatureOptions featureOptions,
        IConfiguration configuration)
    {
        _migrationService = migrationService;
        _fileDialogService = fileDialogService;
        _featureOptions = featureOptions;
        // A missing or empty setting falls back to preferences.json in a RSATMigrationFusion
        // folder under the user's application data folder.
        _preferencesPath = configuration["Studio:PreferencesPath"] is { Length: > 0 } preferencesPath
            ? preferencesPath
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RSATMigrationFusion", "preferences.json");
        // The default is 150 × 1024 × 1024 = 157,286,400 bytes; the L suffix makes the
        // multiplication use long arithmetic.
        _maxZipChunkSizeBytes = configuration.GetValue<long?>("Studio:MaxZipChunkSizeBytes") ?? 150L * 1024 * 1024;
        // This runs last, after _preferencesPath and the other fields have their values.
        LoadStoredPreferences();
    }

    public event Action? StateChanged;

    public MigrationRequest Request { get; } = new();
    public MigrationRunResult? Result { get; private set; }
    public FlowReviewItem? SelectedFlow { get; private set; }
    public BlockReviewItem? SelectedBlock { get; private set; }
    public SuppressedStepReviewItem? SelectedSuppressedStep { get; private set; }
    public DiagnosticItem? SelectedDiagnostic { get; private set; }

    public bool IsBusy { get; private set; }
    public bool IsAnalyzingPackage { get; private set; }
    public bool IsExportingPackage { get; private set; }
    public bool IsSendingPackage { get; private set; }
    public bool IsLoadingReviewSession { get; private set; }
    public bool IsApplyingBlockChanges { get; private set; }

    public string StatusMessage { get; private set; } = "Idle";
    public string ErrorMessage { get; private set; } = string.Empty;
    public string ExceptionDetails { get; private set; } = string.Empty;
    public string UserGuidanceMessage { get; private set; } = string.Empty;
    public bool ShowUserGuidance { get; private set; }
    public string LastRunDurationText { get; private set; } = string.Empty;
    public string LastActionTitle { get; private set; } = string.Empty;
    public int ReviewLoadVersion { get; private set; }

    public List<string> Logs { get; } = new();
    public List<string> ValidationMessages { get; } = new();
    public List<string> PreflightMessages { get; } = new();
    public List<PreflightIssue> PreflightIssues { get; } = new();
    public List<DiagnosticItem> Diagnostics { get; } = new();
    public List<AppliedBlockSummaryItem> AppliedBlocksSummary { get; } = new();

    public bool HasPendingEditsToExport { get; private set; }
    public bool HasExportedCurrentPackage { get; private set; }
    public ReviewWorkflowStage CurrentWorkflowStage { get; private set; }
    public bool ImportToControllerEnabled { get; set; }
    public string BulkEditScope { get; set; } = "none";
    public bool DeveloperTraceEnabled { get; set; }
    public string DeveloperTraceBlockTypes { get; set; } = "SetD365SelectRow";

    public bool ShowLoginPropagationPrompt { get; private set; }
    public int LoginPropagationTargetCount { get; private set; }
    public bool ShowApplySummary { get; private set; }
    public bool ShowReviewSessionReplacePrompt { get; private set; }
    public string PendingReviewSessionSource { get; private set; } = string.Empty;
    public bool ShowDeleteBlockPrompt { get; private set; }
    public string PendingDeleteBlockTitle { get; private set; } = string.Empty;
    public List<string> PendingDeleteWarnings { get; private set; } = new();
    public bool ShowZipOverwritePrompt { get; private set; }
    public string PendingZipOverwritePath { get; private set; } = string.Empty;
    public List<string> PendingZipOverwritePaths { get; } = new();
    public bool HasLoadedReviewSession { get; private set; }
    public bool HasAppliedPreferencesBadge { get; private set; }

    public bool ShowDeveloperMode => _featureOptions.ShowDeveloperMode;
    public bool HasResult => Result is not null;
    public bool HasDiagnostics => Diagnostics.Count > 0;
    public int ReviewableDiagnosticCount => Diagnostics.Count;
    public bool HasPreflightIssues => PreflightIssues.Count > 0;
    /// <summary>
    /// A package counts as ready once a run result exists and preflight has reported no issues.
    /// </summary>
    public bool IsPackageReady => Result is not null && !HasPreflightIssues;
    public bool HasPendingFlowEdits => SelectedFlow?.Blocks.Any(HasPendingChanges) == true;
    public bool HasPendingDeletionChanges => Result?.Summary.Flows.SelectMany(flow => flow.Blocks).Any(IsPendingDeletion) == true;
    /// <summary>
    /// More than one entry is needed, because the newest entry is the current state and a single
    /// entry has nothing earlier to go back to.
    /// </summary>
    public bool CanUndoReviewChange => _undoHistory.Count > 1;
    public bool CanRedoReviewChange => _redoHistory.Count > 0;
    /// <summary>
    /// This is the label of the newest entry, which is the change that undo would revert.
    /// </summary>
    public string UndoDescription => CanUndoReviewChange ? _undoHistory[^1].ActionLabel : string.Empty;
    public string RedoDescription => CanRedoReviewChange ? _redoHistory[^1].ActionLabel : string.Empty;
    /// <summary>
    /// Before any run exists, this falls back to the input folder typed into Request.
    /// </summary>
    public string CurrentReviewSource => Result?.Request.InputFolder ?? Request.InputFolder;
    /// <summary>
    /// Returns a new empty list when no flow is selected, so callers can always read Count.
    /// </summary>
    public IReadOnlyList<SuppressedStepReviewItem> SelectedFlowSuppressedSteps => SelectedFlow?.SuppressedSteps ?? new List<SuppressedStepReviewItem>();
    public string PreferencesDescription => $"Setup values and login defaults (no password) are kept in '{_preferencesPath}'.";
    public string TargetFolderDescription => "Controller folder that receives the flows; it is created when it does not exist.";
    public string TempFolderDescription => "Working folder for the generated files; it is emptied on every export.";

    /// <summary>
    /// Case-insensitive prefix match on BlockNotes, so "Not migrated..." counts as well.
    /// </summary>
    public static bool IsUnmigratedDiagnostic(DiagnosticItem diagnostic)
        => diagnostic.BlockNotes.StartsWith("NOT MIGRATED", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null category, or any category not listed here, returns every diagnostic; Deleted keeps
    /// only those whose block FindDiagnosticBlock finds and that is marked deleted.
    /// </summary>
    public IEnumerable<DiagnosticItem> GetDiagnosticsForCategory(SummaryCategory? category) => category switch
    {
        SummaryCategory.Unmigrated => Diagnostics.Where(IsUnmigratedDiagnostic),
        SummaryCategory.Risky => Diagnostics.Where(IsRiskyDiagnostic),
        SummaryCategory.ActiveRow => Diagnostics.Where(IsActiveRowDiagnostic),
        SummaryCategory.Dependencies => Diagnostics.Where(IsDependencyDiagnostic),
        SummaryCategory.Deleted => Diagnostics.Where(diagnostic => FindDiagnosticBlock(diagnostic)?.IsDeleted == true),
        _ => Diagnostics
    };

    /// <summary>
    /// A diagnostic names its block by flow, title and type; null for a flow-level diagnostic.
    /// </summary>
    public BlockReviewItem? FindDiagnosticBlock(DiagnosticItem diagnostic)
    {
        // The title must match exactly, while the type ignores case; when titles repeat in a flow,
        // the first matching block wins. An unknown flow gives null.
        return FindFlow(diagnostic.FlowName)?.Blocks.FirstOrDefault(block =>
            string.Equals(block.Title, diagnostic.BlockTitle, StringComparison.Ordinal) &&
            string.Equals(block.Type, diagnostic.BlockType, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Flow names are compared without regard to case; without a Result the method returns null.
    /// </summary>
    private FlowReviewItem? FindFlow(string flowName)
        => Result?.Summary.Flows.FirstOrDefault(flow => string.Equals(flow.Name, flowName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// AppendLog is passed as the log callback, so the service's messages go into this workbench's
    /// log.
    /// </summary>
    private MigrationRunResult BuildReviewRun(MigrationRequest request) => _migrationService.PrepareForReview(request, AppendLog);

    public void SelectFlow(FlowReviewItem flow)
    {
        SelectedFlow = flow;
        SelectedBlock = GetDefaultSelectedBlock(flow);
        SelectedSuppressedStep = flow.SuppressedSteps.FirstOrDefault();
        _pendingScrollBlockDomId = SelectedBlock?.DomId;
        NotifyStateChanged();
    }

    public void SelectBlock(BlockReviewItem block)
    {
        // The owning flow is found by object reference; when the block belongs to no flow in
        // Result, SelectedFlow is kept. The suppressed step is reset only when the flow changes,
        // and no scroll target is set.
        var flow = Result?.Summary.Flows.FirstOrDefault(candidate => candidate.Blocks.Contains(block)) ?? SelectedFlow;
        if (flow != SelectedFlow)
        {
            SelectedFlow = flow;
            SelectedSuppressedStep = flow?.SuppressedSteps.FirstOrDefault();
        }

        SelectedBlock = block;
        NotifyStateChanged();
    }

    public void SelectDiagnostic(DiagnosticItem diagnostic)
    {
        var flow = FindFlow(diagnostic.FlowName);
        SelectedDiagnostic = diagnostic;
        // When the diagnostic names an unknown flow, only SelectedDiagnostic changes.
        if (flow is not null)
        {
            SelectedFlow = flow;
            SelectedBlock = FindDiagnosticBlock(diagnostic) ?? GetDefaultSelectedBlock(flow);
            // A step linked to the diagnostic takes priority over the flow's first suppressed
            // step.
            SelectedSuppressedStep = diagnostic.RelatedSuppressedSteps.FirstOrDefault() ?? flow.SuppressedSteps.FirstOrDefault();
            _pendingScrollBlockDomId = SelectedBlock?.DomId;
        }

        NotifyStateChanged();
    }

    public void SelectDiagnosticSuppressedStep(DiagnosticItem diagnostic, SuppressedStepReviewItem step)
    {
        // SelectDiagnostic first sets a default suppressed step; the following call then replaces
        // it with the chosen one, and each call notifies once.
        SelectDiagnostic(diagnostic);
        SelectSuppressedStep(step);
    }

    public void SelectSuppressedStep(SuppressedStepReviewItem step)
    {
        SelectedSuppressedStep = step;
        NotifyStateChanged();
    }

    public void SelectPreflightIssue(PreflightIssue issue)
    {
        var flow = FindFlow(issue.FlowName);
        if (flow is null)
        {
            // An issue whose flow is not found changes nothing and raises no notification.
            return;
        }

        SelectedFlow = flow;
        SelectedSuppressedStep = flow.SuppressedSteps.FirstOrDefault();
        // Unlike FindDiagnosticBlock, this matches on title alone, case-sensitively, and falls
        // back to the default block.
        SelectedBlock = flow.Blocks.FirstOrDefault(block => string.Equals(block.Title, issue.BlockTitle, StringComparison.Ordinal))
                        ?? GetDefaultSelectedBlock(flow);
        _pendingScrollBlockDomId = SelectedBlock?.DomId;
        NotifyStateChanged();
    }

    /// <summary>
    /// The setting is a comma-separated list, trimmed, with empty entries dropped and case ignored;
    /// for example "SetD365SelectRow, Foo" matches the type "setd365selectrow".
    /// </summary>
    private bool IsTracedBlockType(string blockType)
        => DeveloperTraceBlockTypes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Contains(blockType, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Developer mode, the trace switch and the SetD365SelectRow entry in the list must all be on.
    /// </summary>
    public bool ShouldTraceSelectRow() => ShowDeveloperMode && DeveloperTraceEnabled && IsTracedBlockType("SetD365SelectRow");

    public bool ShouldShowDeveloperTrace(BlockReviewItem? block)
        => ShowDeveloperMode && DeveloperTraceEnabled && block?.DeveloperTrace is not null && IsTracedBlockType(block.Type);

    public bool ShouldShowSuppressedSteps() => ShowDeveloperMode && DeveloperTraceEnabled && SelectedFlowSuppressedSteps.Count > 0;

    public bool ShouldShowSuppressedStepInspector() => ShouldShowSuppressedSteps() && SelectedSuppressedStep is not null;

    public Task BrowseInputFolderAsync()
    {
        // A null result means the dialog was cancelled, and the request stays unchanged; the work
        // is synchronous, so a completed task is returned.
        var folder = _fileDialogService.BrowseFolder(Request.InputFolder);
        if (folder is not null)
        {
            Request.InputFolder = folder;
            ValidateCurrentRequest(false);
            NotifyStateChanged();
        }

        return Task.CompletedTask;
    }

    public Task BrowseTempFolderAsync()
    {
        var folder = _fileDialogService.BrowseFolder(Request.TempFolder);
        if (folder is not null)
        {
            Request.TempFolder = folder;
            ValidateCurrentRequest(false);
            NotifyStateChanged();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// A block can move up only while its index is above the first movable index; for example, with
    /// a first movable index of 1, a block at index 1 cannot move up.
    /// </summary>
    private bool CanMoveSelectedBlockUp()
        => SelectedFlow is not null && SelectedBlock is not null && !IsFixedFlowOrderBlock(SelectedBlock) &&
           GetBlockIndex(SelectedFlow, SelectedBlock) > GetFirstMovableBlockIndex(SelectedFlow);

    private bool CanMoveSelectedBlockDown()
        => SelectedFlow is not null && SelectedBlock is not null && !IsFixedFlowOrderBlock(SelectedBlock) &&
           GetBlockIndex(SelectedFlow, SelectedBlock) < GetLastMovableBlockIndex(SelectedFlow);
}

/// <summary>
/// One row of the apply summary: which block in which flow was applied, and the list of change
/// lines recorded for it.
/// </summary>
public sealed class AppliedBlockSummaryItem
{
    public Guid BuildingBlockId { get; set; }
    public string FlowName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public List<string> Changes { get; set; } = new();
}
