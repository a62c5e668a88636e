/*
 * Restores the workbench's review state from two sources and keeps the user's saved defaults and
 * preflight checks in step with it. An in-memory history snapshot is matched to blocks by
 * BuildingBlockId. A saved session document is matched to a freshly loaded run by flow name and
 * block identity. Preferences are read from and built for a JSON file at _preferencesPath.
 * Preflight checks fill PreflightIssues and PreflightMessages from the current blocks and request.
 * All of these read or write the shared Result, Request, the Selected* properties, the export
 * flags and StatusMessage, so each restore path finishes by resetting selection and refreshing
 * summary state.
 */
using System.IO;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RSATMigrationFusion;
using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Services;

namespace RSATMigrationFusion.Studio.Services;

public sealed partial class MigrationWorkbenchService
{
    /// <summary>
    /// Copies a history snapshot onto the live blocks of Result and then rebuilds selection, flags
    /// and status from it. Snapshot entries whose BuildingBlockId is not in the current flows are
    /// skipped, and blocks with no entry keep their values. BuildingBlockId must be unique across
    /// all flows, because ToDictionary throws on a duplicate key.
    /// </summary>
    private void ApplyReviewHistoryState(ReviewHistoryState state)
    {
        if (Result?.Summary?.Flows == null)
        {
            return;
        }

        // The flag stays raised for the whole restore and is lowered in the finally block, even if
        // a step throws partway.
        _isApplyingReviewHistory = true;
        try
        {
            var blocksById = Result.Summary.Flows
                .SelectMany(flow => flow.Blocks)
                .ToDictionary(block => block.BuildingBlockId);

            foreach (var blockState in state.Blocks)
            {
                if (!blocksById.TryGetValue(blockState.BuildingBlockId, out var block))
                {
                    continue;
                }

                ApplyReviewHistoryBlockState(block, blockState);
            }

            // Restored DisplayOrder values can disagree with list order, so each flow is re-sorted
            // before normalising. For example, orders 2, 0, 1 become list order 0, 1, 2. OrderBy
            // is stable, so ties keep their previous relative order.
            foreach (var flow in Result.Summary.Flows)
            {
                flow.Blocks = flow.Blocks
                    .OrderBy(block => block.DisplayOrder)
                    .ToList();

                NormalizeFlowBlockOrder(flow);
            }

            // The saved flow name is matched case-insensitively. If that flow no longer exists,
            // the first flow is used, or null when there are none.
            SelectedFlow = Result.Summary.Flows.FirstOrDefault(flow => string.Equals(flow.Name, state.SelectedFlowName, StringComparison.OrdinalIgnoreCase)) ??
                           Result.Summary.Flows.FirstOrDefault();
            // The block is looked up by ID only within the chosen flow. A stale or foreign ID
            // falls back to GetDefaultSelectedBlock.
            SelectedBlock = SelectedFlow?.Blocks.FirstOrDefault(block => block.BuildingBlockId == state.SelectedBlockId) ??
                            GetDefaultSelectedBlock(SelectedFlow);
            SelectedSuppressedStep = SelectedFlow?.SuppressedSteps.FirstOrDefault();
            // The diagnostic selection is dropped, and the selected block's DomId is queued so the
            // view can scroll to it.
            SelectedDiagnostic = null;
            _pendingScrollBlockDomId = SelectedBlock?.DomId;

            HasPendingEditsToExport = state.HasPendingEditsToExport;
            HasExportedCurrentPackage = state.HasExportedCurrentPackage;
            CurrentWorkflowStage = state.CurrentWorkflowStage;
            // Preflight results describe the state before the restore, so they are cleared without
            // touching status, because the status is set explicitly two lines later.
            ShowApplySummary = false;

            ClearPreflightState(updateStatus: false);
            RefreshReviewSummaryState();
            StatusMessage = GetReviewHistoryStatusMessage();
        }
        finally
        {
            _isApplyingReviewHistory = false;
        }
    }

    /// <summary>
    /// Writes both the current and the Original* value of every field, so any later comparison of
    /// edited against original values reproduces the snapshot exactly. Unlike the session restore,
    /// this copies the password values too.
    /// </summary>
    private static void ApplyReviewHistoryBlockState(BlockReviewItem target, ReviewHistoryBlockState snapshot)
    {
        target.OriginalDisplayOrder = snapshot.OriginalDisplayOrder;
        target.DisplayOrder = snapshot.DisplayOrder;
        target.IsDeleted = snapshot.IsDeleted;
        target.OriginalIsDeleted = snapshot.OriginalIsDeleted;
        target.IsEdited = snapshot.IsEdited;
        target.Title = snapshot.Title;
        target.OriginalTitle = snapshot.OriginalTitle;
        target.LocatorStrategy = snapshot.LocatorStrategy;
        target.OriginalLocatorStrategy = snapshot.OriginalLocatorStrategy;
        target.ControlName = snapshot.ControlName;
        target.OriginalControlName = snapshot.OriginalControlName;
        target.UseGridLocator = snapshot.UseGridLocator;
        target.OriginalUseGridLocator = snapshot.OriginalUseGridLocator;
        target.GridControlName = snapshot.GridControlName;
        target.OriginalGridControlName = snapshot.OriginalGridControlName;
        target.GridColumnName = snapshot.GridColumnName;
        target.OriginalGridColumnName = snapshot.OriginalGridColumnName;
        target.GridColumnIndexValue = snapshot.GridColumnIndexValue;
        target.OriginalGridColumnIndexValue = snapshot.OriginalGridColumnIndexValue;
        target.GridPrimaryKeyColumn = snapshot.GridPrimaryKeyColumn;
        target.OriginalGridPrimaryKeyColumn = snapshot.OriginalGridPrimaryKeyColumn;
        target.GridRowMode = snapshot.GridRowMode;
        target.OriginalGridRowMode = snapshot.OriginalGridRowMode;
        target.GridRowIndexValue = snapshot.GridRowIndexValue;
        target.OriginalGridRowIndexValue = snapshot.OriginalGridRowIndexValue;
        target.RowSelectionMode = snapshot.RowSelectionMode;
        target.OriginalRowSelectionMode = snapshot.OriginalRowSelectionMode;
        target.RowIndexValue = snapshot.RowIndexValue;
        target.OriginalRowIndexValue = snapshot.OriginalRowIndexValue;
        target.VariableName = snapshot.VariableName;
        target.OriginalVariableName = snapshot.OriginalVariableName;
        target.DropdownIdentifierType = snapshot.DropdownIdentifierType;
        target.OriginalDropdownIdentifierType = snapshot.OriginalDropdownIdentifierType;
        target.DropdownValue = snapshot.DropdownValue;
        target.OriginalDropdownValue = snapshot.OriginalDropdownValue;
        target.ActionTypeValue = snapshot.ActionTypeValue;
        target.OriginalActionTypeValue = snapshot.OriginalActionTypeValue;
        target.TextValue = snapshot.TextValue;
        target.OriginalTextValue = snapshot.OriginalTextValue;
        target.UrlValue = snapshot.UrlValue;
        target.OriginalUrlValue = snapshot.OriginalUrlValue;
        target.BrowserValue = snapshot.BrowserValue;
        target.OriginalBrowserValue = snapshot.OriginalBrowserValue;
        target.UsernameValue = snapshot.UsernameValue;
        target.OriginalUsernameValue = snapshot.OriginalUsernameValue;
        target.PasswordValue = snapshot.PasswordValue;
        target.OriginalPasswordValue = snapshot.OriginalPasswordValue;
        target.BooleanValue = snapshot.BooleanValue;
        target.OriginalBooleanValue = snapshot.OriginalBooleanValue;
        target.PanelStateValue = snapshot.PanelStateValue;
        target.OriginalPanelStateValue = snapshot.OriginalPanelStateValue;
        target.MenuSelector = snapshot.MenuSelector;
        target.OriginalMenuSelector = snapshot.OriginalMenuSelector;
    }

    /// <summary>
    /// Order decides precedence. An exported package reports "Package exported" even when
    /// HasPendingEditsToExport is also true.
    /// </summary>
    private string GetReviewHistoryStatusMessage()
    {
        if (Result == null)
        {
            return "Idle";
        }

        if (HasExportedCurrentPackage)
        {
            return "Package exported";
        }

        if (HasPendingEditsToExport)
        {
            return "Review updated";
        }

        return "Review ready";
    }

    /// <summary>
    /// Null session fields become empty strings so Request never holds null here. ApiKey is always
    /// reset to empty instead of being taken from the session.
    /// </summary>
    private void ApplyReviewSessionRequest(ReviewSessionDocument session)
    {
        Request.InputFolder = session.InputFolder ?? string.Empty;
        Request.ZipFilePath = session.ZipFilePath ?? string.Empty;
        Request.D365Url = session.D365Url ?? string.Empty;
        Request.TempFolder = session.TempFolder ?? string.Empty;
        Request.ControllerUrl = session.ControllerUrl ?? string.Empty;
        Request.ApiKey = string.Empty;
        Request.TeamId = session.TeamId ?? string.Empty;
        Request.TargetFolder = session.TargetFolder ?? string.Empty;
        Request.NoLocal = session.NoLocal;
        ImportToControllerEnabled = session.ImportToControllerEnabled;
    }

    /// <summary>
    /// Result is pointed at the new run while the session is applied and put back to the previous
    /// value in finally, even on an exception. The selection, export flags and summary set here
    /// stay in place after the swap back.
    /// </summary>
    private void RestoreReviewSessionState(ReviewSessionDocument session, MigrationRunResult result)
    {
        var previousResult = Result;
        Result = result;
        try
        {
            // Session block states are grouped by flow name, case-insensitively. A group whose
            // flow is absent from the new run is skipped entirely.
            foreach (var flowGroup in session.Blocks.GroupBy(block => block.FlowName, StringComparer.OrdinalIgnoreCase))
            {
                var targetFlow = result.Summary.Flows.FirstOrDefault(flow => string.Equals(flow.Name, flowGroup.Key, StringComparison.OrdinalIgnoreCase));
                if (targetFlow == null)
                {
                    continue;
                }

                // Tracks the blocks that have already received a state in this flow, so two
                // similar saved states cannot both land on the same block; the second goes to the
                // next matching block.
                var usedBlockIds = new HashSet<Guid>();
                foreach (var blockState in flowGroup)
                {
                    var target = FindTargetBlockForSessionState(targetFlow, blockState, usedBlockIds);
                    if (target == null)
                    {
                        continue;
                    }

                    ApplySessionStateToBlock(target, blockState);

                    // Only states marked as applied are normalised, pushed through
                    // ApplyEditsToBlock and flagged as edited. Other states restore field values
                    // without marking the block edited.
                    if (blockState.WasApplied)
                    {
                        NormalizeReviewBlock(target);
                        ApplyEditsToBlock(target);
                        target.IsEdited = true;
                    }

                    usedBlockIds.Add(target.BuildingBlockId);
                }

                // Restored DisplayOrder values may reorder blocks, so the list is re-sorted and
                // renormalised per flow, as in the history restore.
                targetFlow.Blocks = targetFlow.Blocks
                    .OrderBy(block => block.DisplayOrder)
                    .ToList();

                NormalizeFlowBlockOrder(targetFlow);
            }

            SelectedFlow = result.Summary.Flows.FirstOrDefault(flow => string.Equals(flow.Name, session.SelectedFlowName, StringComparison.OrdinalIgnoreCase)) ??
                           result.Summary.Flows.FirstOrDefault();
            // If no saved selection matches, the first block of the selected flow is used, or null
            // when the flow has no blocks.
            SelectedBlock = ResolveSelectedBlock(session, SelectedFlow) ?? SelectedFlow?.Blocks.FirstOrDefault();
            SelectedSuppressedStep = SelectedFlow?.SuppressedSteps.FirstOrDefault();
            SelectedDiagnostic = null;
            _pendingScrollBlockDomId = SelectedBlock?.DomId;

            // Pending edits are derived from the blocks rather than from the session, so the flag
            // is true exactly when at least one block in any flow is edited. A restored session
            // never counts as exported.
            HasPendingEditsToExport = result.Summary.Flows.SelectMany(flow => flow.Blocks).Any(block => block.IsEdited);
            HasExportedCurrentPackage = false;
            RefreshReviewSummaryState();
        }
        finally
        {
            Result = previousResult;
        }
    }

    /// <summary>
    /// Picks the block that should receive a saved state. The stored index is tried first:
    /// OriginalBlockIndex if it is zero or more, otherwise BlockIndex. For example,
    /// OriginalBlockIndex -1 and BlockIndex 3 try Blocks[3]. If that index is out of range, already
    /// used or not a match, the first unused matching block in list order is taken. Returns null
    /// when nothing matches.
    /// </summary>
    private static BlockReviewItem? FindTargetBlockForSessionState(FlowReviewItem targetFlow, ReviewSessionBlockState state, ISet<Guid> usedBlockIds)
    {
        var preferredIndex = state.OriginalBlockIndex >= 0 ? state.OriginalBlockIndex : state.BlockIndex;
        if (preferredIndex >= 0 && preferredIndex < targetFlow.Blocks.Count)
        {
            var preferred = targetFlow.Blocks[preferredIndex];
            if (!usedBlockIds.Contains(preferred.BuildingBlockId) && IsSessionStateMatch(preferred, state))
            {
                return preferred;
            }
        }

        return targetFlow.Blocks.FirstOrDefault(block =>
            !usedBlockIds.Contains(block.BuildingBlockId) &&
            IsSessionStateMatch(block, state));
    }

    /// <summary>
    /// Identity is the block type plus the source step's command and control name, all compared
    /// case-insensitively. A block without a SourceStep is compared as empty strings for both
    /// source fields.
    /// </summary>
    private static bool IsSessionStateMatch(BlockReviewItem block, ReviewSessionBlockState state)
    {
        return string.Equals(block.Type, state.Type, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(block.SourceStep?.CommandName ?? string.Empty, state.SourceCommand, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(block.SourceStep?.ControlName ?? string.Empty, state.SourceControlName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sets only the current values; the Original* values stay as the freshly loaded run built
    /// them. A negative saved DisplayOrder keeps the block's existing order. The password is always
    /// cleared rather than restored from the session.
    /// </summary>
    private static void ApplySessionStateToBlock(BlockReviewItem target, ReviewSessionBlockState state)
    {
        target.DisplayOrder = state.DisplayOrder >= 0 ? state.DisplayOrder : target.DisplayOrder;
        target.IsDeleted = state.IsDeleted;
        target.Title = state.Title;
        target.LocatorStrategy = state.LocatorStrategy;
        target.ControlName = state.ControlName;
        target.UseGridLocator = state.UseGridLocator;
        target.GridControlName = state.GridControlName;
        target.GridColumnName = state.GridColumnName;
        target.GridColumnIndexValue = state.GridColumnIndexValue;
        target.GridPrimaryKeyColumn = state.GridPrimaryKeyColumn;
        target.GridRowMode = state.GridRowMode;
        target.GridRowIndexValue = state.GridRowIndexValue;
        target.RowSelectionMode = state.RowSelectionMode;
        target.RowIndexValue = state.RowIndexValue;
        target.VariableName = state.VariableName;
        target.DropdownIdentifierType = state.DropdownIdentifierType;
        target.DropdownValue = state.DropdownValue;
        target.TextValue = state.TextValue;
        target.UrlValue = state.UrlValue;
        target.BrowserValue = state.BrowserValue;
        target.UsernameValue = state.UsernameValue;
        target.PasswordValue = string.Empty;
        target.BooleanValue = state.BooleanValue;
        target.PanelStateValue = state.PanelStateValue;
        target.MenuSelector = state.MenuSelector;
    }

    /// <summary>
    /// Uses the same identity test as IsSessionStateMatch, against the saved selection's fields.
    /// Returns null when there is no flow or no saved selection. It does not consult used IDs, so
    /// any block that matches can be returned.
    /// </summary>
    private static BlockReviewItem? ResolveSelectedBlock(ReviewSessionDocument session, FlowReviewItem? selectedFlow)
    {
        if (selectedFlow == null || session.SelectedBlock == null)
        {
            return null;
        }

        // The saved index is trusted only if it is in range and the block there has the same
        // identity. Otherwise the first matching block in the flow wins.
        if (session.SelectedBlock.BlockIndex >= 0 &&
            session.SelectedBlock.BlockIndex < selectedFlow.Blocks.Count)
        {
            var indexedMatch = selectedFlow.Blocks[session.SelectedBlock.BlockIndex];
            if (string.Equals(indexedMatch.Type, session.SelectedBlock.BlockType, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(indexedMatch.SourceStep?.CommandName ?? string.Empty, session.SelectedBlock.SourceCommand, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(indexedMatch.SourceStep?.ControlName ?? string.Empty, session.SelectedBlock.SourceControlName, StringComparison.OrdinalIgnoreCase))
            {
                return indexedMatch;
            }
        }

        return selectedFlow.Blocks.FirstOrDefault(block =>
            string.Equals(block.Type, session.SelectedBlock.BlockType, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(block.SourceStep?.CommandName ?? string.Empty, session.SelectedBlock.SourceCommand, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(block.SourceStep?.ControlName ?? string.Empty, session.SelectedBlock.SourceControlName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds the document to persist from the current request and a login block. That block is the
    /// selected block when it is a login block, otherwise the first login block found across all
    /// flows.
    /// </summary>
    private MigrationPreferenceDocument BuildPreferenceDocument()
    {
        var loginBlock = SelectedBlock != null && IsLoginBlock(SelectedBlock)
            ? SelectedBlock
            : Result?.Summary?.Flows?
                .SelectMany(flow => flow.Blocks)
                .FirstOrDefault(IsLoginBlock);

        return new MigrationPreferenceDocument
        {
            SavedAtUtc = DateTime.UtcNow,
            ZipFilePath = Request.ZipFilePath,
            D365Url = Request.D365Url,
            TempFolder = Request.TempFolder,
            ControllerUrl = Request.ControllerUrl,
            TeamId = Request.TeamId,
            TargetFolder = Request.TargetFolder,
            NoLocal = Request.NoLocal,
            ImportToControllerEnabled = ImportToControllerEnabled,
            PreferredLoginUrl = loginBlock?.UrlValue ?? Request.D365Url,
            PreferredLoginBrowser = loginBlock?.BrowserValue ?? string.Empty,
            PreferredLoginUsername = loginBlock?.UsernameValue ?? string.Empty
        };
    }

    /// <summary>
    /// On load, only the non-destination settings are applied. Controller URL, team, target folder
    /// and the D365 URL keep whatever Request already holds.
    /// </summary>
    private void LoadStoredPreferences()
    {
        var preferences = ReadStoredPreferences();
        if (preferences == null)
        {
            return;
        }

        ApplyPreferencesToRequest(preferences, includeDestinationSettings: false, includeD365Url: false);
    }

    /// <summary>
    /// Returns null both when the file does not exist and when reading or parsing throws for any
    /// reason, so callers cannot tell a missing file from a corrupt one.
    /// </summary>
    private MigrationPreferenceDocument? ReadStoredPreferences()
    {
        if (!File.Exists(_preferencesPath))
        {
            return null;
        }

        try
        {
            return JsonConvert.DeserializeObject<MigrationPreferenceDocument>(File.ReadAllText(_preferencesPath, Encoding.UTF8));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Blank or whitespace strings in the preferences never overwrite Request, so a partial file
    /// keeps the existing values. NoLocal and ImportToControllerEnabled are always overwritten
    /// because they are not strings. With includeDestinationSettings false, ControllerUrl, TeamId
    /// and TargetFolder are left untouched even when the file has values for them.
    /// </summary>
    private void ApplyPreferencesToRequest(MigrationPreferenceDocument preferences, bool includeDestinationSettings = true, bool includeD365Url = true)
    {
        if (!string.IsNullOrWhiteSpace(preferences.ZipFilePath))
        {
            Request.ZipFilePath = preferences.ZipFilePath;
        }

        if (includeD365Url && !string.IsNullOrWhiteSpace(preferences.D365Url))
        {
            Request.D365Url = preferences.D365Url;
        }

        if (!string.IsNullOrWhiteSpace(preferences.TempFolder))
        {
            Request.TempFolder = preferences.TempFolder;
        }

        if (includeDestinationSettings && !string.IsNullOrWhiteSpace(preferences.ControllerUrl))
        {
            Request.ControllerUrl = preferences.ControllerUrl;
        }

        if (includeDestinationSettings && !string.IsNullOrWhiteSpace(preferences.TeamId))
        {
            Request.TeamId = preferences.TeamId;
        }

        if (includeDestinationSettings && !string.IsNullOrWhiteSpace(preferences.TargetFolder))
        {
            Request.TargetFolder = preferences.TargetFolder;
        }

        Request.NoLocal = preferences.NoLocal;
        ImportToControllerEnabled = preferences.ImportToControllerEnabled;
    }

    /// <summary>
    /// Appends to PreflightIssues and PreflightMessages without clearing them first, so callers
    /// that rerun it must clear beforehand. A deleted block yields only warning messages and skips
    /// every other check. Any other block can raise several issues at once.
    /// </summary>
    private void AddPreflightMessages(bool includeImportSettings)
    {
        if (Result?.Summary?.Flows == null)
        {
            return;
        }

        foreach (var flow in Result.Summary.Flows)
        {
            foreach (var block in flow.Blocks)
            {
                if (block.IsDeleted)
                {
                    foreach (var warning in GetDeleteWarnings(block))
                    {
                        AddPreflightMessage(flow.Name, block.Title, warning);
                    }

                    continue;
                }

                // A login block raises a separate issue for each blank field among URL, browser,
                // username and password. Up to four issues can come from one block.
                if (IsLoginBlock(block))
                {
                    if (string.IsNullOrWhiteSpace(block.UrlValue))
                    {
                        AddPreflightIssue(flow.Name, block.Title, "Enter a D365 URL before exporting or sending this package.", "Open the login block and fill in D365 URL.");
                    }

                    if (string.IsNullOrWhiteSpace(block.BrowserValue))
                    {
                        AddPreflightIssue(flow.Name, block.Title, "Choose which browser Leapwork should start for this login block.", "Open the login block and choose Browser to start.");
                    }

                    if (string.IsNullOrWhiteSpace(block.UsernameValue))
                    {
                        AddPreflightIssue(flow.Name, block.Title, "Enter a username for this login block.", "Open the login block and enter Username.");
                    }

                    if (string.IsNullOrWhiteSpace(block.PasswordValue))
                    {
                        AddPreflightIssue(flow.Name, block.Title, "Enter a password for this login block.", "Open the login block and enter Password.");
                    }
                }

                // In "index" mode the row index must parse as an int. For example, "3" and "-1"
                // pass, while "" or "row3" raise an issue.
                if (string.Equals(block.Type, "SetD365SelectRow", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(block.RowSelectionMode, "index", StringComparison.OrdinalIgnoreCase) &&
                    !int.TryParse(block.RowIndexValue, out _))
                {
                    AddPreflightIssue(flow.Name, block.Title, "Enter a numeric row index or switch this block to Active row.", "Open the Select Row block and fix Row selection mode or Row index.");
                }

                if (block.UseGridLocator &&
                    string.Equals(block.GridRowMode, "index", StringComparison.OrdinalIgnoreCase) &&
                    !int.TryParse(block.GridRowIndexValue, out _))
                {
                    AddPreflightIssue(flow.Name, block.Title, "Enter a numeric grid row index or switch this locator to Active row.", "Open the grid locator section and fix Row targeting or Specific row.");
                }

                if (!string.IsNullOrWhiteSpace(block.LocatorJson))
                {
                    try
                    {
                        // The parsed locator is discarded. The call only proves that LocatorJson
                        // parses; any exception becomes one issue.
                        _ = JsonConvert.DeserializeObject<FusionLocator>(block.LocatorJson);
                    }
                    catch
                    {
                        AddPreflightIssue(flow.Name, block.Title, "The locator for this block is not valid JSON.", "Open the block and correct Locator strategy or Control name.");
                    }
                }
            }
        }

        // The controller URL check runs only when import settings are requested, and it is
        // reported without a flow or block scope.
        if (includeImportSettings && string.IsNullOrWhiteSpace(Request.ControllerUrl))
        {
            AddPreflightIssue(string.Empty, string.Empty, "Enter a Leapwork Controller URL before sending the package.", "Open Leapwork destination settings and fill in Controller URL.");
        }
    }

    /// <summary>
    /// Records an issue in both lists. The message text is prefixed by scope: no flow gives the
    /// bare message; a flow without a block title gives "Flow 'A': msg"; both give "Flow 'A' block
    /// 'B': msg".
    /// </summary>
    private void AddPreflightIssue(string flowName, string blockTitle, string message, string fixHint)
    {
        PreflightIssues.Add(new PreflightIssue
        {
            FlowName = flowName,
            BlockTitle = blockTitle,
            Message = message,
            FixHint = fixHint
        });

        var scopedMessage = string.IsNullOrWhiteSpace(flowName)
            ? message
            : string.IsNullOrWhiteSpace(blockTitle)
                ? $"Flow '{flowName}': {message}"
                : $"Flow '{flowName}' block '{blockTitle}': {message}";

        PreflightMessages.Add(scopedMessage);
    }

    /// <summary>
    /// Adds only the scoped text, with no PreflightIssue, so delete warnings appear as messages but
    /// do not add to the issue list.
    /// </summary>
    private void AddPreflightMessage(string flowName, string blockTitle, string message)
    {
        var scopedMessage = string.IsNullOrWhiteSpace(flowName)
            ? message
            : string.IsNullOrWhiteSpace(blockTitle)
                ? $"Flow '{flowName}': {message}"
                : $"Flow '{flowName}' block '{blockTitle}': {message}";

        PreflightMessages.Add(scopedMessage);
    }

    /// <summary>
    /// Returns early when both lists are already empty, so status is left alone in that case even
    /// when updateStatus is true.
    /// </summary>
    private void ClearPreflightState(bool updateStatus)
    {
        if (PreflightMessages.Count == 0 && PreflightIssues.Count == 0)
        {
            return;
        }

        PreflightMessages.Clear();
        PreflightIssues.Clear();

        if (!updateStatus)
        {
            return;
        }

        // Status is reset only when it still reads "Preflight failed", compared
        // case-insensitively. Any other status message is kept unchanged.
        if (string.Equals(StatusMessage, "Preflight failed", StringComparison.OrdinalIgnoreCase))
        {
            StatusMessage = Result == null ? "Idle" : HasPendingEditsToExport ? "Review updated" : "Review ready";
        }
    }
}
