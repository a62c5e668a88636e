/*
 * Runs the analysis step of the migration workbench and defines the data shapes that review,
 * history and saved sessions use. BuildReviewAsync refuses to start while IsBusy is set and stops
 * early if validation leaves any messages. Otherwise it raises the busy flags, builds a run
 * request, and runs BuildReviewRun on a worker thread. It then seeds the flow, block and
 * diagnostic selections from the result and starts review history. ReviewHistoryStateComparer
 * compares history states field by field. The session and preference documents are plain
 * serializable shapes whose defaults matter when a field is absent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Services;

namespace RSATMigrationFusion.Studio.Services;

public sealed partial class MigrationWorkbenchService
{
    /// <summary>
    /// Returns once the run has finished or failed; failures are reported through ErrorMessage,
    /// ExceptionDetails, StatusMessage and the log rather than rethrown, so callers never see an
    /// exception from the analysis itself.
    /// </summary>
    public async Task BuildReviewAsync()
    {
        // A call that arrives while another operation holds IsBusy returns without touching
        // status, log or ReviewLoadVersion.
        if (IsBusy)
        {
            return;
        }

        // Incremented before validation, so the counter changes on every accepted call, including
        // ones that later fail validation or throw.
        ReviewLoadVersion++;

        // Runs before validation, so whatever it resets is already reset when validation rejects
        // the request.
        ResetRunState();
        LastActionTitle = "Analyze RSAT Files";
        ValidateCurrentRequest(false);
        // Any entry in ValidationMessages stops the run, whatever it says; the check does not look
        // at the kind of message.
        if (ValidationMessages.Count > 0)
        {
            StatusMessage = "Validation failed";
            AppendLog("Validation failed. Fix the highlighted configuration issues and run again.");
            // This early return happens before the try, so the finally block never runs; the
            // notification here is the only one the UI gets for a failed validation.
            NotifyStateChanged();
            return;
        }

        // All four activity flags are set before the first await, so IsBusy already blocks a
        // second call while the work is in flight; the finally block clears them on both the
        // success and the failure path.
        IsBusy = true;
        IsAnalyzingPackage = true;
        IsExportingPackage = false;
        IsSendingPackage = false;
        StatusMessage = "Preparing migration";
        CurrentWorkflowStage = ReviewWorkflowStage.Analyze;
        UserGuidanceMessage = "Analyze started. Studio is validating the setup and preparing the RSAT files for review.";
        ShowUserGuidance = true;
        // Notifies before any background work starts, so the busy state and guidance text can be
        // shown during the long step.
        NotifyStateChanged();

        // Timing starts after validation, so the reported duration covers request building, the
        // background review build and result setup only.
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // Built inside the try, so an exception while composing the request is reported as a
            // failed migration instead of escaping the method.
            var request = BuildRunRequest(false);
            AppendLog($"Input folder: {request.InputFolder}");
            AppendLog($"Temp folder: {request.TempFolder}");
            AppendLog($"Zip file: {request.ZipFilePath}");

            StatusMessage = "Building review model";
            UserGuidanceMessage = "Studio is reading the RSAT package, generating the migration result, and building the review model.";
            NotifyStateChanged();
            // BuildReviewRun runs on a thread-pool thread; the assignments below run after the
            // await completes, on the captured synchronization context when one exists.
            var result = await Task.Run(() => BuildReviewRun(request));

            Result = result;
            // Selection falls back down the chain: with no flows, SelectedFlow is null and the
            // null-conditional accesses make SelectedBlock and SelectedSuppressedStep null as
            // well, instead of throwing.
            SelectedFlow = result.Summary.Flows.FirstOrDefault();
            SelectedBlock = SelectedFlow?.Blocks.FirstOrDefault();
            SelectedSuppressedStep = SelectedFlow?.SuppressedSteps.FirstOrDefault();
            // BuildDiagnostics must come before the next line, because SelectedDiagnostic is taken
            // from the Diagnostics collection it fills.
            BuildDiagnostics(result);
            SelectedDiagnostic = Diagnostics.FirstOrDefault();
            // A freshly analyzed result starts with no pending edits and no export, whatever the
            // previous result held.
            HasPendingEditsToExport = false;
            HasExportedCurrentPackage = false;
            // Called after the selections and export flags are set but before CurrentWorkflowStage
            // moves to Review, so at this point the stage still reads Analyze.
            InitializeReviewHistory();

            stopwatch.Stop();
            // The format shows only the minutes and seconds components: 75 seconds becomes
            // "01:15", and a run of one hour, two minutes and five seconds also shows "02:05".
            LastRunDurationText = stopwatch.Elapsed.ToString(@"mm\:ss");
            StatusMessage = $"Review ready in {LastRunDurationText}";
            CurrentWorkflowStage = ReviewWorkflowStage.Review;
            HasLoadedReviewSession = false;
            UserGuidanceMessage = "Analysis completed. Review issues, apply changes if needed, then export or send the package to Leapwork.";
            ShowUserGuidance = true;
            AppendLog($"Review model prepared in {LastRunDurationText}. Export or send the current package as-is, or apply changes first if needed.");
        }
        catch (Exception ex)
        {
            // The failure path does not assign Result, the selections or CurrentWorkflowStage, so
            // they keep whatever values they held when the exception was thrown.
            stopwatch.Stop();
            LastRunDurationText = stopwatch.Elapsed.ToString(@"mm\:ss");
            ErrorMessage = ex.Message;
            ExceptionDetails = ex.ToString();
            StatusMessage = "Migration failed";
            // Logs a short type and message line first, then the full exception text with stack
            // trace.
            AppendLog($"ERROR: {ex.GetType().Name}: {ex.Message}");
            AppendLog(ex.ToString());
        }
        finally
        {
            // Runs on success and failure alike, clearing every activity flag and sending one
            // final notification.
            IsBusy = false;
            IsAnalyzingPackage = false;
            IsExportingPackage = false;
            IsSendingPackage = false;
            NotifyStateChanged();
        }
    }
}

/// <summary>
/// A problem found for one block of one flow, paired with a hint for resolving it; every string
/// defaults to empty rather than null.
/// </summary>
public sealed class PreflightIssue
{
    public string FlowName { get; set; } = string.Empty;

    public string BlockTitle { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string FixHint { get; set; } = string.Empty;
}

/// <summary>
/// A flat copy of one block's identity, position and editable values, holding both its current and
/// original index plus a display order and a deletion flag; strings default to empty, so readers
/// need no null checks.
/// </summary>
internal sealed class BlockReviewSnapshot
{
    public string FlowName { get; set; } = string.Empty;

    public int BlockIndex { get; set; }

    public int OriginalBlockIndex { get; set; }

    public int DisplayOrder { get; set; }

    public bool IsDeleted { get; set; }

    public string SourceStepId { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public string SourceCommand { get; set; } = string.Empty;

    public string SourceControlName { get; set; } = string.Empty;

    public string LocatorStrategy { get; set; } = string.Empty;

    public string ControlName { get; set; } = string.Empty;

    public bool UseGridLocator { get; set; }

    public string GridControlName { get; set; } = string.Empty;

    public string GridColumnName { get; set; } = string.Empty;

    public string GridColumnIndexValue { get; set; } = string.Empty;

    public string GridPrimaryKeyColumn { get; set; } = string.Empty;

    public string GridRowMode { get; set; } = string.Empty;

    public string GridRowIndexValue { get; set; } = string.Empty;

    public string RowSelectionMode { get; set; } = string.Empty;

    public string RowIndexValue { get; set; } = string.Empty;

    public string VariableName { get; set; } = string.Empty;

    public string DropdownIdentifierType { get; set; } = string.Empty;

    public string DropdownValue { get; set; } = string.Empty;

    public string TextValue { get; set; } = string.Empty;

    public string UrlValue { get; set; } = string.Empty;

    public string BrowserValue { get; set; } = string.Empty;

    public string UsernameValue { get; set; } = string.Empty;

    public string PasswordValue { get; set; } = string.Empty;

    public string BooleanValue { get; set; } = string.Empty;

    public string PanelStateValue { get; set; } = string.Empty;

    public string MenuSelector { get; set; } = string.Empty;
}

/// <summary>
/// One review diagnostic tied to a flow and block. The two lists start empty, so they can be
/// enumerated without null checks. RiskDetails is the only member that may be null.
/// </summary>
public sealed class DiagnosticItem
{
    public string FlowName { get; set; } = string.Empty;

    public bool IsCurrentlyRisky { get; set; }

    public bool IsActiveRowTargeting { get; set; }

    public string BlockTitle { get; set; } = string.Empty;

    public string BlockType { get; set; } = string.Empty;

    public string BlockNotes { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public DiagnosticSeverity Severity { get; set; }

    public List<DependencyReviewItem> Dependencies { get; set; } = [];
    public List<SuppressedStepReviewItem> RelatedSuppressedSteps { get; set; } = [];
    public RiskReviewDetails? RiskDetails { get; set; }
}

/// <summary>
/// Explains a risky flag in three parts: the reason, the inference that led to it, and a list of
/// things to check, which starts empty.
/// </summary>
public sealed class RiskReviewDetails
{
    public string WhyMarkedRisky { get; set; } = string.Empty;
    public string InferenceUsed { get; set; } = string.Empty;
    public List<string> VerifyItems { get; set; } = [];
}

/// <summary>
/// One recorded point in review history. It holds the action label, the selected flow and block,
/// the two export flags, the workflow stage and a state for each block. Equality goes through
/// ReviewHistoryStateComparer, because the class itself does not override Equals.
/// </summary>
internal sealed class ReviewHistoryState
{
    public string ActionLabel { get; set; } = string.Empty;

    public string SelectedFlowName { get; set; } = string.Empty;

    /// <summary>
    /// Compared as a Guid; Guid.Empty is the default when no block id has been assigned.
    /// </summary>
    public Guid SelectedBlockId { get; set; }

    public bool HasPendingEditsToExport { get; set; }

    public bool HasExportedCurrentPackage { get; set; }

    public ReviewWorkflowStage CurrentWorkflowStage { get; set; }

    public List<ReviewHistoryBlockState> Blocks { get; set; } = [];
}

/// <summary>
/// One block's state inside a history entry; each editable value sits beside an Original
/// counterpart, so the entry keeps both the current value and the value it started from.
/// </summary>
internal sealed class ReviewHistoryBlockState
{
    public string FlowName { get; set; } = string.Empty;

    public int BlockIndex { get; set; }

    public int OriginalBlockIndex { get; set; }

    public int DisplayOrder { get; set; }

    public int OriginalDisplayOrder { get; set; }

    /// <summary>
    /// ReviewHistoryStateComparer matches blocks on this id, not on FlowName, BlockIndex or
    /// OriginalBlockIndex.
    /// </summary>
    public Guid BuildingBlockId { get; set; }

    public bool IsDeleted { get; set; }

    public bool OriginalIsDeleted { get; set; }

    public bool IsEdited { get; set; }

    public string Title { get; set; } = string.Empty;

    public string OriginalTitle { get; set; } = string.Empty;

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

    /// <summary>
    /// ActionTypeValue and its original appear here but not in BlockReviewSnapshot or
    /// ReviewSessionBlockState.
    /// </summary>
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
}

/// <summary>
/// Value equality for history states: equal only when all header fields match and the block lists
/// match position by position.
/// </summary>
internal sealed class ReviewHistoryStateComparer : IEqualityComparer<ReviewHistoryState>
{
    /// <summary>
    /// The comparer holds no state, so one shared instance serves every caller.
    /// </summary>
    public static ReviewHistoryStateComparer Instance { get; } = new();

    public bool Equals(ReviewHistoryState? x, ReviewHistoryState? y)
    {
        // Also covers both arguments being null, which counts as equal.
        if (ReferenceEquals(x, y))
        {
            return true;
        }

        if (x is null || y is null)
        {
            return false;
        }

        // Cheap header checks, including the block count, run before the per-block loop; strings
        // compare ordinally, so "Flow" and "flow" differ.
        if (!string.Equals(x.ActionLabel, y.ActionLabel, StringComparison.Ordinal) ||
            !string.Equals(x.SelectedFlowName, y.SelectedFlowName, StringComparison.Ordinal) ||
            x.SelectedBlockId != y.SelectedBlockId ||
            x.HasPendingEditsToExport != y.HasPendingEditsToExport ||
            x.HasExportedCurrentPackage != y.HasExportedCurrentPackage ||
            x.CurrentWorkflowStage != y.CurrentWorkflowStage ||
            x.Blocks.Count != y.Blocks.Count)
        {
            return false;
        }

        // Blocks are compared by list position, so two states with the same blocks in a different
        // list order are unequal even if their DisplayOrder values match.
        for (var index = 0; index < x.Blocks.Count; index++)
        {
            if (!Equals(x.Blocks[index], y.Blocks[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A constant hash stays consistent with Equals, but in a HashSet or Dictionary every state
    /// falls into one bucket and each lookup compares against every entry.
    /// </summary>
    public int GetHashCode(ReviewHistoryState obj) => 0;

    /// <summary>
    /// Compares the building block id, both display orders, both deletion flags, the edited flag
    /// and every value with its Original counterpart; FlowName, BlockIndex and OriginalBlockIndex
    /// are left out.
    /// </summary>
    private static bool Equals(ReviewHistoryBlockState x, ReviewHistoryBlockState y) =>
        x.BuildingBlockId == y.BuildingBlockId &&
        x.DisplayOrder == y.DisplayOrder &&
        x.OriginalDisplayOrder == y.OriginalDisplayOrder &&
        x.IsDeleted == y.IsDeleted &&
        x.OriginalIsDeleted == y.OriginalIsDeleted &&
        x.IsEdited == y.IsEdited &&
        string.Equals(x.Title, y.Title, StringComparison.Ordinal) &&
        string.Equals(x.OriginalTitle, y.OriginalTitle, StringComparison.Ordinal) &&
        string.Equals(x.LocatorStrategy, y.LocatorStrategy, StringComparison.Ordinal) &&
        string.Equals(x.OriginalLocatorStrategy, y.OriginalLocatorStrategy, StringComparison.Ordinal) &&
        string.Equals(x.ControlName, y.ControlName, StringComparison.Ordinal) &&
        string.Equals(x.OriginalControlName, y.OriginalControlName, StringComparison.Ordinal) &&
        x.UseGridLocator == y.UseGridLocator &&
        x.OriginalUseGridLocator == y.OriginalUseGridLocator &&
        string.Equals(x.GridControlName, y.GridControlName, StringComparison.Ordinal) &&
        string.Equals(x.OriginalGridControlName, y.OriginalGridControlName, StringComparison.Ordinal) &&
        string.Equals(x.GridColumnName, y.GridColumnName, StringComparison.Ordinal) &&
        string.Equals(x.OriginalGridColumnName, y.OriginalGridColumnName, StringComparison.Ordinal) &&
        string.Equals(x.GridColumnIndexValue, y.GridColumnIndexValue, StringComparison.Ordinal) &&
        string.Equals(x.OriginalGridColumnIndexValue, y.OriginalGridColumnIndexValue, StringComparison.Ordinal) &&
        string.Equals(x.GridPrimaryKeyColumn, y.GridPrimaryKeyColumn, StringComparison.Ordinal) &&
        string.Equals(x.OriginalGridPrimaryKeyColumn, y.OriginalGridPrimaryKeyColumn, StringComparison.Ordinal) &&
        string.Equals(x.GridRowMode, y.GridRowMode, StringComparison.Ordinal) &&
        string.Equals(x.OriginalGridRowMode, y.OriginalGridRowMode, StringComparison.Ordinal) &&
        string.Equals(x.GridRowIndexValue, y.GridRowIndexValue, StringComparison.Ordinal) &&
        string.Equals(x.OriginalGridRowIndexValue, y.OriginalGridRowIndexValue, StringComparison.Ordinal) &&
        string.Equals(x.RowSelectionMode, y.RowSelectionMode, StringComparison.Ordinal) &&
        string.Equals(x.OriginalRowSelectionMode, y.OriginalRowSelectionMode, StringComparison.Ordinal) &&
        string.Equals(x.RowIndexValue, y.RowIndexValue, StringComparison.Ordinal) &&
        string.Equals(x.OriginalRowIndexValue, y.OriginalRowIndexValue, StringComparison.Ordinal) &&
        string.Equals(x.VariableName, y.VariableName, StringComparison.Ordinal) &&
        string.Equals(x.OriginalVariableName, y.OriginalVariableName, StringComparison.Ordinal) &&
        string.Equals(x.DropdownIdentifierType, y.DropdownIdentifierType, StringComparison.Ordinal) &&
        string.Equals(x.OriginalDropdownIdentifierType, y.OriginalDropdownIdentifierType, StringComparison.Ordinal) &&
        string.Equals(x.DropdownValue, y.DropdownValue, StringComparison.Ordinal) &&
        string.Equals(x.OriginalDropdownValue, y.OriginalDropdownValue, StringComparison.Ordinal) &&
        string.Equals(x.ActionTypeValue, y.ActionTypeValue, StringComparison.Ordinal) &&
        string.Equals(x.OriginalActionTypeValue, y.OriginalActionTypeValue, StringComparison.Ordinal) &&
        string.Equals(x.TextValue, y.TextValue, StringComparison.Ordinal) &&
        string.Equals(x.OriginalTextValue, y.OriginalTextValue, StringComparison.Ordinal) &&
        string.Equals(x.UrlValue, y.UrlValue, StringComparison.Ordinal) &&
        string.Equals(x.OriginalUrlValue, y.OriginalUrlValue, StringComparison.Ordinal) &&
        string.Equals(x.BrowserValue, y.BrowserValue, StringComparison.Ordinal) &&
        string.Equals(x.OriginalBrowserValue, y.OriginalBrowserValue, StringComparison.Ordinal) &&
        string.Equals(x.UsernameValue, y.UsernameValue, StringComparison.Ordinal) &&
        string.Equals(x.OriginalUsernameValue, y.OriginalUsernameValue, StringComparison.Ordinal) &&
        string.Equals(x.PasswordValue, y.PasswordValue, StringComparison.Ordinal) &&
        string.Equals(x.OriginalPasswordValue, y.OriginalPasswordValue, StringComparison.Ordinal) &&
        string.Equals(x.BooleanValue, y.BooleanValue, StringComparison.Ordinal) &&
        string.Equals(x.OriginalBooleanValue, y.OriginalBooleanValue, StringComparison.Ordinal) &&
        string.Equals(x.PanelStateValue, y.PanelStateValue, StringComparison.Ordinal) &&
        string.Equals(x.OriginalPanelStateValue, y.OriginalPanelStateValue, StringComparison.Ordinal) &&
        string.Equals(x.MenuSelector, y.MenuSelector, StringComparison.Ordinal) &&
        string.Equals(x.OriginalMenuSelector, y.OriginalMenuSelector, StringComparison.Ordinal);
}

/// <summary>
/// Declared from least to most severe, so the underlying values are 0, 1 and 2, and numeric
/// comparison follows that order.
/// </summary>
public enum DiagnosticSeverity
{
    Info,
    Warning,
    Error
}

/// <summary>
/// Saved review session: run settings, the selection, and one state per block.
/// </summary>
public sealed class ReviewSessionDocument
{
    /// <summary>
    /// Version 1 is the default; System.Text.Json keeps initializer values for properties absent
    /// from the JSON, so a document without this field reads back as 1.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// The initializer runs on every construction, so a document deserialized without this field
    /// gets the time of loading, not the time of saving.
    /// </summary>
    public DateTime SavedAtUtc { get; set; } = DateTime.UtcNow;

    public string InputFolder { get; set; } = string.Empty;

    public string ZipFilePath { get; set; } = string.Empty;

    public string D365Url { get; set; } = string.Empty;

    public string TempFolder { get; set; } = string.Empty;

    public bool NoLocal { get; set; }

    public string ControllerUrl { get; set; } = string.Empty;

    public bool ImportToControllerEnabled { get; set; }

    public string TeamId { get; set; } = string.Empty;

    public string TargetFolder { get; set; } = string.Empty;

    public string SelectedFlowName { get; set; } = string.Empty;

    /// <summary>
    /// Null when the session was saved with no block selected.
    /// </summary>
    public ReviewSessionBlockSelection? SelectedBlock { get; set; }

    public List<ReviewSessionBlockState> Blocks { get; set; } = [];
}

/// <summary>
/// Abstracts folder and file pickers; every method returns a nullable path, so callers must handle
/// null.
/// </summary>
public interface IFileDialogService
{
    string? BrowseFolder(string? initialPath = null);

    string? SaveTextFile(string defaultFileName, string filter);

    string? SaveFile(string defaultFileName, string filter);

    string? OpenFile(string filter);
}

public sealed class ReviewSessionBlockSelection
{
    public string FlowName { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to -1 rather than 0, so an unset index cannot be mistaken for the first block.
    /// </summary>
    public int BlockIndex { get; set; } = -1;

    public string BlockType { get; set; } = string.Empty;

    public string SourceCommand { get; set; } = string.Empty;

    public string SourceControlName { get; set; } = string.Empty;
}

/// <summary>
/// One persisted block. It carries no PasswordValue property, unlike BlockReviewSnapshot and
/// ReviewHistoryBlockState, so password values are not part of this shape. The indexes default to
/// -1.
/// </summary>
public sealed class ReviewSessionBlockState
{
    public string FlowName { get; set; } = string.Empty;

    public int BlockIndex { get; set; } = -1;

    public int OriginalBlockIndex { get; set; } = -1;

    public int DisplayOrder { get; set; } = -1;

    public bool IsDeleted { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public string SourceCommand { get; set; } = string.Empty;

    public string SourceControlName { get; set; } = string.Empty;

    public string LocatorStrategy { get; set; } = string.Empty;

    public string ControlName { get; set; } = string.Empty;

    public bool UseGridLocator { get; set; }

    public string GridControlName { get; set; } = string.Empty;

    public string GridColumnName { get; set; } = string.Empty;

    public string GridColumnIndexValue { get; set; } = string.Empty;

    public string GridPrimaryKeyColumn { get; set; } = string.Empty;

    public string GridRowMode { get; set; } = string.Empty;

    public string GridRowIndexValue { get; set; } = string.Empty;

    public string RowSelectionMode { get; set; } = string.Empty;

    public string RowIndexValue { get; set; } = string.Empty;

    public string VariableName { get; set; } = string.Empty;

    public string DropdownIdentifierType { get; set; } = string.Empty;

    public string DropdownValue { get; set; } = string.Empty;

    public string TextValue { get; set; } = string.Empty;

    public string UrlValue { get; set; } = string.Empty;

    public string BrowserValue { get; set; } = string.Empty;

    public string UsernameValue { get; set; } = string.Empty;

    public string BooleanValue { get; set; } = string.Empty;

    public string PanelStateValue { get; set; } = string.Empty;

    public string MenuSelector { get; set; } = string.Empty;

    /// <summary>
    /// Per-block flag stored with the session.
    /// </summary>
    public bool WasApplied { get; set; }
}

/// <summary>
/// Saved connection and login preferences, with the same schema version and save time defaults as
/// the session document. Unlike the session document it has no InputFolder, but it adds preferred
/// login URL, browser and user name.
/// </summary>
public sealed class MigrationPreferenceDocument
{
    public int SchemaVersion { get; set; } = 1;

    public DateTime SavedAtUtc { get; set; } = DateTime.UtcNow;

    public string ZipFilePath { get; set; } = string.Empty;

    public string D365Url { get; set; } = string.Empty;

    public string TempFolder { get; set; } = string.Empty;

    public bool NoLocal { get; set; }

    public string ControllerUrl { get; set; } = string.Empty;

    public bool ImportToControllerEnabled { get; set; }

    public string TeamId { get; set; } = string.Empty;

    public string TargetFolder { get; set; } = string.Empty;

    public string PreferredLoginUrl { get; set; } = string.Empty;

    public string PreferredLoginBrowser { get; set; } = string.Empty;

    public string PreferredLoginUsername { get; set; } = string.Empty;
}

/// <summary>
/// Analyze has value 0, so a ReviewHistoryState created without setting its stage reads as Analyze.
/// </summary>
public enum ReviewWorkflowStage
{
    Analyze,
    Review,
    Apply,
    Deliver
}

/// <summary>
/// Developer mode is off unless explicitly set, since a bool defaults to false.
/// </summary>
public sealed class StudioFeatureOptions
{
    public bool ShowDeveloperMode { get; set; }
}

/// <summary>
/// Category names, from Deleted to Dependencies, with underlying values 0 to 4 in declaration
/// order.
/// </summary>
public enum SummaryCategory
{
    Deleted,
    Unmigrated,
    Risky,
    ActiveRow,
    Dependencies
}
