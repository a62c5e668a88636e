/*
 * Lets the user jump from a dependency to the flow and block that produce or consume it, and
 * applies block edits, with an optional prompt to copy login settings to other login blocks. It
 * also checks the run request, and records edited block state for a saved session and for replay.
 * Export rebuilds a fresh result, replays the recorded edits onto it and drops deleted blocks.
 * Results that exceed workbook capacity, or zips over a byte limit, are split by flows into
 * part-numbered packages. The methods share Result, SelectedFlow, SelectedBlock and
 * _pendingScrollBlockDomId, and call NotifyStateChanged after changing state the view shows.
 */
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using RSATMigrationFusion.Generators;
using RSATMigrationFusion.Services;
using System.Collections.Generic;
using System;
using System.Collections;

namespace RSATMigrationFusion.Studio.Services;

public sealed partial class MigrationWorkbenchService
{
    /// <summary>
    /// Looks up the producer flow by name, ignoring case. When there is no result, the name is
    /// blank or no flow matches, it returns without changing the selection or notifying. The
    /// suppressed-step selection resets to the flow's first suppressed step, or null if it has
    /// none.
    /// </summary>
    public void SelectDependencyProducer(DependencyReviewItem dependency)
    {
        if (Result == null || string.IsNullOrWhiteSpace(dependency.ProducerFlowName))
        {
            return;
        }

        var flow = Result.Summary.Flows.FirstOrDefault(f => string.Equals(f.Name, dependency.ProducerFlowName, StringComparison.OrdinalIgnoreCase));
        if (flow is null)
        {
            return;
        }

        SelectedFlow = flow;

        // Falls back in order: the block tied to the dependency, then the first block whose type
        // is not "Start", then the first block of any type. SelectedBlock is null only when the
        // flow has no blocks.
        SelectedBlock = FindDependencyBlock(flow, dependency, preferProducer: true)
                 ?? flow.Blocks.FirstOrDefault(b => !string.Equals(b.Type, "Start", StringComparison.OrdinalIgnoreCase))
                 ?? flow.Blocks.FirstOrDefault();
        SelectedSuppressedStep = flow.SuppressedSteps.FirstOrDefault();
        // Records which block the view should scroll to. The view reads and clears it once through
        // ConsumePendingScrollBlockDomId; a null selection records null, so there is no scroll.
        _pendingScrollBlockDomId = SelectedBlock?.DomId;
        NotifyStateChanged();
    }

    /// <summary>
    /// Mirrors SelectDependencyProducer for the consumer side: the flow is matched by
    /// ConsumerFlowName, and FindDependencyBlock is called with preferProducer false.
    /// </summary>
    public void SelectDependencyConsumer(DependencyReviewItem dependency)
    {
        if (Result == null || string.IsNullOrWhiteSpace(dependency.ConsumerFlowName))
        {
            return;
        }

        var flow = Result.Summary.Flows.FirstOrDefault(f => string.Equals(f.Name, dependency.ConsumerFlowName, StringComparison.OrdinalIgnoreCase));
        if (flow is null)
        {
            return;
        }

        SelectedFlow = flow;

        SelectedBlock = FindDependencyBlock(flow, dependency, preferProducer: false)
                 ?? flow.Blocks.FirstOrDefault(b => !string.Equals(b.Type, "Start", StringComparison.OrdinalIgnoreCase))
                 ?? flow.Blocks.FirstOrDefault();
        SelectedSuppressedStep = flow.SuppressedSteps.FirstOrDefault();
        _pendingScrollBlockDomId = SelectedBlock?.DomId;
        NotifyStateChanged();
    }

    /// <summary>
    /// Reads the pending id and then clears it, so each scroll request is handed out once. A second
    /// call before the next selection returns null.
    /// </summary>
    public string? ConsumePendingScrollBlockDomId()
    {
        var id = _pendingScrollBlockDomId;
        _pendingScrollBlockDomId = null;
        return id;
    }

    /// <summary>
    /// Checks run in order. If the selected block is marked deleted and has pending changes, only
    /// that block is applied and the login prompt is skipped. Otherwise, if a login prompt is
    /// needed, it is shown and nothing is applied yet; the user's answer goes on to
    /// ConfirmApplyLoginEditsToAll or ApplyLoginEditsToSelectedFlowOnly. In every other case the
    /// changes are applied without copying login settings.
    /// </summary>
    public async Task ApplySelectedBlockEdits()
    {
        if (SelectedFlow is null)
        {
            return;
        }

        if (SelectedBlock is not null && SelectedBlock.IsDeleted && HasPendingSelectedBlockChanges())
        {
            await ApplyBlockChangesAsync(applyLoginCredentialsToAll: false, selectedBlockOnly: true);
            return;
        }

        if (ShouldPromptForLoginPropagation())
        {
            // Shows the number of login blocks the choice would touch, as GetAllLoginBlocks counts
            // them.
            LoginPropagationTargetCount = GetAllLoginBlocks().Count;
            ShowLoginPropagationPrompt = true;
            NotifyStateChanged();
            return;
        }

        await ApplyBlockChangesAsync(applyLoginCredentialsToAll: false);
    }

    /// <summary>
    /// Does nothing when there is no result or no deletion is pending. Otherwise it applies only
    /// the pending deletions and leaves other pending edits as they are.
    /// </summary>
    public async Task ApplyAllPendingDeletions()
    {
        if (Result is null || !HasPendingDeletionChanges)
        {
            return;
        }

        await ApplyBlockChangesAsync(applyLoginCredentialsToAll: false, deletionsOnly: true);
    }

    /// <summary>
    /// Needs a pending login source block; without one it returns and leaves the prompt open. The
    /// settings are copied to all login blocks before the apply runs, so the apply includes the
    /// copies. The prompt closes only after the apply finishes, so it stays open if the apply
    /// throws.
    /// </summary>
    public async Task ConfirmApplyLoginEditsToAll()
    {
        if (GetPendingLoginSettingsSourceBlock() is null)
        {
            return;
        }

        PropagateSelectedLoginSettingsToAll();
        await ApplyBlockChangesAsync(applyLoginCredentialsToAll: true);
        ShowLoginPropagationPrompt = false;
        NotifyStateChanged();
    }

    /// <summary>
    /// Applies the edits without copying login settings, then closes the prompt.
    /// </summary>
    public async Task ApplyLoginEditsToSelectedFlowOnly()
    {
        await ApplyBlockChangesAsync(applyLoginCredentialsToAll: false);
        ShowLoginPropagationPrompt = false;
        NotifyStateChanged();
    }

    public void DismissLoginPropagationPrompt()
    {
        ShowLoginPropagationPrompt = false;
        NotifyStateChanged();
    }

    public void DismissApplySummary()
    {
        ShowApplySummary = false;
        NotifyStateChanged();
    }

    /// <summary>
    /// Clears earlier messages and preflight state first, so the list reflects only this check, and
    /// normalizes the zip path before testing it. Problems add up rather than stopping early; an
    /// empty ValidationMessages list means the request passed. Import settings are checked only
    /// when the caller asks for them and sending to the controller is enabled.
    /// </summary>
    public void ValidateCurrentRequest(bool includeImportSettings = false)
    {
        ValidationMessages.Clear();
        ClearPreflightState(updateStatus: false);
        // Normalizing before the checks means the extension and directory tests run on the path
        // that will actually be used.
        Request.ZipFilePath = NormalizeZipFilePath(Request.ZipFilePath);

        if (string.IsNullOrWhiteSpace(Request.InputFolder))
        {
            ValidationMessages.Add("RSAT Input Folder is required.");
        }
        else if (!Directory.Exists(Request.InputFolder))
        {
            ValidationMessages.Add($"RSAT Input Folder '{Request.InputFolder}' does not exist.");
        }

        if (string.IsNullOrWhiteSpace(Request.ZipFilePath))
        {
            ValidationMessages.Add("Output Zip File is required.");
        }
        else
        {
            if (!string.Equals(Path.GetExtension(Request.ZipFilePath), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                ValidationMessages.Add("Output Zip File must end with .zip.");
            }

            // A bare file name such as "out.zip" has an empty directory part, so the directory
            // check is skipped for it.
            var zipDirectory = Path.GetDirectoryName(Request.ZipFilePath);
            if (!string.IsNullOrWhiteSpace(zipDirectory) && !Directory.Exists(zipDirectory))
            {
                ValidationMessages.Add($"Output Zip File directory '{zipDirectory}' does not exist.");
            }
        }

        if (includeImportSettings && ImportToControllerEnabled && string.IsNullOrWhiteSpace(Request.ControllerUrl))
        {
            ValidationMessages.Add("Leapwork Controller URL is required when Send to Leapwork is enabled.");
        }

        if (includeImportSettings && ImportToControllerEnabled && string.IsNullOrWhiteSpace(Request.ApiKey))
        {
            ValidationMessages.Add("API Key is required when the Leapwork Controller URL is set.");
        }

        if (includeImportSettings && ImportToControllerEnabled && string.IsNullOrWhiteSpace(Request.TeamId))
        {
            ValidationMessages.Add("Team ID is required when Send to Leapwork is enabled.");
        }

        if (includeImportSettings && ImportToControllerEnabled && string.IsNullOrWhiteSpace(Request.TargetFolder))
        {
            ValidationMessages.Add("Target Folder is required when the Leapwork Controller URL is set.");
        }

        // The timeout is a whole-second minimum: 29 fails and 30 passes.
        if (includeImportSettings && ImportToControllerEnabled && Request.ControllerTimeoutSeconds < 30)
        {
            ValidationMessages.Add("Controller send timeout must be at least 30 seconds.");
        }
    }

    /// <summary>
    /// Clears preflight state and updates the status message, unlike the silent clear inside
    /// ValidateCurrentRequest.
    /// </summary>
    public void InvalidatePreflightState()
    {
        ClearPreflightState(updateStatus: true);
        NotifyStateChanged();
    }

    /// <summary>
    /// Validation here leaves out import settings, so only folder and zip path messages can show
    /// up.
    /// </summary>
    public void NormalizeOutputZipPath()
    {
        Request.ZipFilePath = NormalizeZipFilePath(Request.ZipFilePath);
        ValidateCurrentRequest();
        NotifyStateChanged();
    }

    /// <summary>
    /// Re-applies the stored edits for every block marked IsEdited in all flows, so the assets
    /// match the reviewed blocks. It does nothing when there is no result or flow list.
    /// </summary>
    private void EnsureEditedAssetsAreApplied()
    {
        if (Result?.Summary?.Flows is null)
        {
            return;
        }

        foreach (var flow in Result.Summary.Flows)
        {
            foreach (var block in flow.Blocks.Where(block => block.IsEdited))
            {
                ApplyEditsToBlock(block);
            }
        }
    }

    /// <summary>
    /// The selected block is stored by its position in the selected flow, found by matching
    /// BuildingBlockId. The position is -1 when nothing is selected or the block is no longer in
    /// the flow.
    /// </summary>
    private ReviewSessionDocument BuildReviewSessionDocument()
    {
        var selectedBlockIndex = SelectedFlow is null || SelectedBlock is null
            ? -1
            : SelectedFlow.Blocks.FindIndex(block => block.BuildingBlockId == SelectedBlock.BuildingBlockId);

        return new ReviewSessionDocument
        {
            SavedAtUtc = DateTime.UtcNow,
            InputFolder = Request.InputFolder,
            ZipFilePath = Request.ZipFilePath,
            D365Url = Request.D365Url,
            TempFolder = Request.TempFolder,
            ControllerUrl = Request.ControllerUrl,
            TeamId = Request.TeamId,
            TargetFolder = Request.TargetFolder,
            NoLocal = Request.NoLocal,
            ImportToControllerEnabled = ImportToControllerEnabled,
            SelectedFlowName = SelectedFlow?.Name ?? string.Empty,
            SelectedBlock = SelectedBlock is null
                ? null
                : new ReviewSessionBlockSelection
                {
                    FlowName = SelectedFlow?.Name ?? string.Empty,
                    BlockIndex = selectedBlockIndex,
                    BlockType = SelectedBlock.Type,
                    SourceCommand = SelectedBlock.SourceStep?.CommandName ?? string.Empty,
                    SourceControlName = SelectedBlock.SourceStep?.ControlName ?? string.Empty
                },
            Blocks = CaptureReviewSessionBlockStates()
        };
    }

    /// <summary>
    /// Records every block that has been applied (IsEdited) or still has pending changes, keyed by
    /// flow name and current list position. OriginalDisplayOrder and DisplayOrder are kept so a
    /// reordered block can be placed again. WasApplied separates applied edits from pending ones.
    /// Unlike CaptureAppliedReviewSnapshots, these states carry no password value and no source
    /// step id.
    /// </summary>
    private List<ReviewSessionBlockState> CaptureReviewSessionBlockStates()
    {
        if (Result?.Summary?.Flows is null)
        {
            return new List<ReviewSessionBlockState>();
        }

        return Result.Summary.Flows
            .SelectMany(flow => flow.Blocks.Select((block, index) => new { FlowName = flow.Name, Block = block, Index = index }))
            .Where(x => x.Block.IsEdited || HasPendingChanges(x.Block))
            .Select(x => new ReviewSessionBlockState
            {
                FlowName = x.FlowName,
                BlockIndex = x.Index,
                OriginalBlockIndex = x.Block.OriginalDisplayOrder,
                DisplayOrder = x.Block.DisplayOrder,
                IsDeleted = x.Block.IsDeleted,
                Title = x.Block.Title,
                Type = x.Block.Type,
                SourceCommand = x.Block.SourceStep?.CommandName ?? string.Empty,
                SourceControlName = x.Block.SourceStep?.ControlName ?? string.Empty,
                LocatorStrategy = x.Block.LocatorStrategy,
                ControlName = x.Block.ControlName,
                UseGridLocator = x.Block.UseGridLocator,
                GridControlName = x.Block.GridControlName,
                GridColumnName = x.Block.GridColumnName,
                GridColumnIndexValue = x.Block.GridColumnIndexValue,
                GridPrimaryKeyColumn = x.Block.GridPrimaryKeyColumn,
                // Sub-grid
                GridRowMode = x.Block.GridRowMode,
                GridRowIndexValue = x.Block.GridRowIndexValue,
                RowSelectionMode = x.Block.RowSelectionMode,
                RowIndexValue = x.Block.RowIndexValue,
                VariableName = x.Block.VariableName,
                DropdownIdentifierType = x.Block.DropdownIdentifierType,
                DropdownValue = x.Block.DropdownValue,
                TextValue = x.Block.TextValue,
                UrlValue = x.Block.UrlValue,
                BrowserValue = x.Block.BrowserValue,
                UsernameValue = x.Block.UsernameValue,
                BooleanValue = x.Block.BooleanValue,
                PanelStateValue = x.Block.PanelStateValue,
                // Menu Navigation
                MenuSelector = x.Block.MenuSelector,
                WasApplied = x.Block.IsEdited
            })
            .ToList();
    }

    /// <summary>
    /// Selects the same blocks as CaptureReviewSessionBlockStates: applied or still pending. It
    /// adds the source step id, which helps match blocks in a fresh result, and the password value,
    /// which replay needs to rebuild login blocks. The snapshots exist only in memory for
    /// BuildFreshExportResultsAsync.
    /// </summary>
    private List<BlockReviewSnapshot> CaptureAppliedReviewSnapshots()
    {
        if (Result?.Summary?.Flows is null)
        {
            return new List<BlockReviewSnapshot>();
        }

        return Result.Summary.Flows
            .SelectMany(flow => flow.Blocks.Select((block, index) => new
            {
                FlowName = flow.Name,
                Block = block,
                Index = index
            }))
            .Where(x => x.Block.IsEdited || HasPendingChanges(x.Block))
            .Select(x => new BlockReviewSnapshot
            {
                FlowName = x.FlowName,
                BlockIndex = x.Index,
                OriginalBlockIndex = x.Block.OriginalDisplayOrder,
                DisplayOrder = x.Block.DisplayOrder,
                SourceStepId = x.Block.SourceStep?.StepId.ToString() ?? string.Empty,
                IsDeleted = x.Block.IsDeleted,
                Title = x.Block.Title,
                Type = x.Block.Type,
                SourceCommand = x.Block.SourceStep?.CommandName ?? string.Empty,
                SourceControlName = x.Block.SourceStep?.ControlName ?? string.Empty,
                LocatorStrategy = x.Block.LocatorStrategy,
                ControlName = x.Block.ControlName,
                UseGridLocator = x.Block.UseGridLocator,
                GridControlName = x.Block.GridControlName,
                GridColumnName = x.Block.GridColumnName,
                GridColumnIndexValue = x.Block.GridColumnIndexValue,
                GridPrimaryKeyColumn = x.Block.GridPrimaryKeyColumn,
                // Sub-grid
                GridRowMode = x.Block.GridRowMode,
                GridRowIndexValue = x.Block.GridRowIndexValue,
                RowSelectionMode = x.Block.RowSelectionMode,
                RowIndexValue = x.Block.RowIndexValue,
                VariableName = x.Block.VariableName,
                DropdownIdentifierType = x.Block.DropdownIdentifierType,
                DropdownValue = x.Block.DropdownValue,
                TextValue = x.Block.TextValue,
                UrlValue = x.Block.UrlValue,
                BrowserValue = x.Block.BrowserValue,
                UsernameValue = x.Block.UsernameValue,
                PasswordValue = x.Block.PasswordValue,
                BooleanValue = x.Block.BooleanValue,
                PanelStateValue = x.Block.PanelStateValue,
                // Menu Navigation
                MenuSelector = x.Block.MenuSelector
            })
            .ToList();
    }

    /// <summary>
    /// Points Result at the fresh result for the duration, so helpers that read Result work on it.
    /// The finally block puts back the previous result even if a step throws.
    /// </summary>
    private void ReplayAppliedReviewSnapshots(MigrationRunResult freshResult, IEnumerable<BlockReviewSnapshot> snapshots)
    {
        var previousResult = Result;
        Result = freshResult;
        try
        {
            // Flow names are grouped ignoring case. A flow missing from the fresh result is
            // skipped, and its snapshots are dropped.
            foreach (var flowGroup in snapshots.GroupBy(s => s.FlowName, StringComparer.OrdinalIgnoreCase))
            {
                var targetFlow = freshResult.Summary.Flows
                    .FirstOrDefault(f => string.Equals(f.Name, flowGroup.Key, StringComparison.OrdinalIgnoreCase));
                if (targetFlow is null) continue;

                // Tracks blocks already claimed in this flow, so two snapshots can never map to
                // the same fresh block.
                var usedBlockIds = new HashSet<Guid>();
                foreach (var snapshot in flowGroup)
                {
                    var targetBlock = FindTargetBlockForSnapshot(targetFlow, snapshot, usedBlockIds);
                    if (targetBlock is null) continue;
                    ApplySnapshotToBlock(targetBlock, snapshot);
                    NormalizeReviewBlock(targetBlock);
                    ApplyEditsToBlock(targetBlock);
                    // Marks the block as edited after the apply, so later captures and
                    // EnsureEditedAssetsAreApplied treat it as an applied edit.
                    targetBlock.IsEdited = true;
                    usedBlockIds.Add(targetBlock.BuildingBlockId);
                }

                // Sorts by the replayed display order. The sort is stable, so blocks with equal
                // order keep their current relative position; NormalizeFlowBlockOrder then
                // renumbers the flow.
                targetFlow.Blocks = targetFlow.Blocks
                    .OrderBy(block => block.DisplayOrder)
                    .ToList();
                NormalizeFlowBlockOrder(targetFlow);
            }
        }
        finally
        {
            Result = previousResult;
        }
    }

    /// <summary>
    /// Snapshots are taken from the current result before the fresh run, because the fresh result
    /// starts without any review edits. The run request is rebuilt, and PrepareForReview runs on a
    /// worker thread with AppendLog as its log sink. Edits are replayed, deleted blocks are removed
    /// from the assets, and the result is split if it exceeds workbook capacity.
    /// </summary>
    private async Task<IReadOnlyList<MigrationRunResult>> BuildFreshExportResultsAsync(bool assignUniqueSendArtifacts = false)
    {
        var appliedSnapshots = CaptureAppliedReviewSnapshots();
        var freshRequest = BuildRunRequest(false);
        if (assignUniqueSendArtifacts)
        {
            AssignUniqueSendArtifacts(freshRequest);
        }
        var freshResult = await Task.Run(() =>
        {
            return _migrationService.PrepareForReview(freshRequest, AppendLog);
        });

        ReplayAppliedReviewSnapshots(freshResult, appliedSnapshots);
        RemoveDeletedBlocksFromAssets(freshResult);
        return SplitOversizedExportResult(freshResult);
    }

    /// <summary>
    /// A result without assets, or with at most one flow, cannot be split. If such a result's
    /// assets exceed workbook capacity, the validator's message is thrown as an
    /// InvalidOperationException. A multi-flow result that fits is returned as is. Otherwise it is
    /// split recursively by flows, and each chunk gets artifacts from its position and the total
    /// count.
    /// </summary>
    private static IReadOnlyList<MigrationRunResult> SplitOversizedExportResult(MigrationRunResult freshResult)
    {
        if (freshResult.Assets is null || freshResult.Summary.Flows.Count <= 1)
        {
            if (freshResult.Assets is not null &&
                !FilesGenerator.TryValidateWorkbookCapacity(freshResult.Assets, out var workbookFailureMessage))
            {
                throw new InvalidOperationException(workbookFailureMessage!);
            }

            return new[] { freshResult };
        }

        if (FilesGenerator.TryValidateWorkbookCapacity(freshResult.Assets, out _))
        {
            return new[] { freshResult };
        }

        var results = SplitExportChunkRecursive(freshResult, freshResult.Summary.Flows);
        for (var i = 0; i < results.Count; i++)
        {
            ApplyChunkArtifacts(results[i], i, results.Count);
        }

        return results;
    }

    /// <summary>
    /// Writes one package on a worker thread. If the zip is over the limit and holds more than one
    /// flow, the zip is deleted, the flows are halved and each half is exported by a recursive
    /// call, and the results come back as one flat list. Example: 5 flows over the limit split into
    /// 2 and 3, and if the 3-flow part is still too big it splits into 1 and 2. A single-flow
    /// package is returned even when it is over the limit.
    /// </summary>
    private async Task<List<MigrationRunResult>> ExportPackageWithSizeSplittingAsync(
        MigrationRunResult exportResult,
        int packageIndex,
        int totalPackages,
        long maxZipChunkSizeBytes)
    {
        StatusMessage = totalPackages == 1
            ? "Exporting edited package"
            : $"Exporting package {packageIndex} of {totalPackages}";
        UserGuidanceMessage = totalPackages == 1
            ? "Studio is writing your reviewed package."
            : $"Studio is writing package {packageIndex} of {totalPackages}.";
        ShowUserGuidance = true;
        NotifyStateChanged();

        await Task.Run(() => _migrationService.ExportPackage(exportResult, AppendLog));

        if (!NeedsZipSizeSplit(exportResult, maxZipChunkSizeBytes))
        {
            return new List<MigrationRunResult> { exportResult };
        }

        // Converts bytes to megabytes, rounded to two places, for the log: 15,728,640 bytes gives
        // 15 MB.
        var actualSizeMb = Math.Round(new FileInfo(exportResult.ZipFilePath).Length / 1024d / 1024d, 2);
        var limitMb = Math.Round(maxZipChunkSizeBytes / 1024d / 1024d, 2);
        AppendLog($"Package '{Path.GetFileName(exportResult.ZipFilePath)}' is {actualSizeMb} MB and will be split into smaller parts because it exceeded the {limitMb} MB limit for this operation.");
        TryDeleteFile(exportResult.ZipFilePath);

        var splitResults = SplitResultInHalf(exportResult);
        var finalResults = new List<MigrationRunResult>();
        for (var index = 0; index < splitResults.Count; index++)
        {
            finalResults.AddRange(await ExportPackageWithSizeSplittingAsync(splitResults[index], index + 1, splitResults.Count, maxZipChunkSizeBytes));
        }

        return finalResults;
    }

    /// <summary>
    /// False when the package has one flow or the zip file was not written, so the recursion in
    /// ExportPackageWithSizeSplittingAsync always ends.
    /// </summary>
    private static bool NeedsZipSizeSplit(MigrationRunResult result, long maxZipChunkSizeBytes)
    {
        return result.Summary.Flows.Count > 1 &&
               File.Exists(result.ZipFilePath) &&
               new FileInfo(result.ZipFilePath).Length > maxZipChunkSizeBytes;
    }

    private static List<MigrationRunResult> SplitResultInHalf(MigrationRunResult source)
    {
        if (source.Summary.Flows.Count <= 1)
        {
            return new List<MigrationRunResult> { source };
        }

        // Integer division puts the smaller half first for odd counts: 5 flows become 2 and 3.
        // Both halves are non-empty because this line is reached only when there are at least two
        // flows.
        var splitIndex = source.Summary.Flows.Count / 2;
        var firstFlows = source.Summary.Flows.Take(splitIndex).ToList();
        var secondFlows = source.Summary.Flows.Skip(splitIndex).ToList();

        var results = new List<MigrationRunResult>
        {
            CreateChunkResult(source, firstFlows),
            CreateChunkResult(source, secondFlows)
        };

        ApplyNestedChunkArtifacts(source, results);
        return results;
    }

    /// <summary>
    /// Gives each child its own temp folder and zip path next to the parent's, so parts never
    /// overwrite each other. Example: parent "C:\out\pkg.zip" gives "C:\out\pkg-part-1.zip" and
    /// "C:\out\pkg-part-2.zip", and splitting part 1 again gives "pkg-part-1-part-1.zip". Temp
    /// folders nest the same way as "part-N" subfolders.
    /// </summary>
    private static void ApplyNestedChunkArtifacts(MigrationRunResult parent, IReadOnlyList<MigrationRunResult> children)
    {
        // A blank parent temp folder or zip path falls back to a fixed location under the system
        // temp path.
        var parentTempRoot = string.IsNullOrWhiteSpace(parent.TempFolder)
            ? Path.Combine(Path.GetTempPath(), "RSATMigrationFusion", "temp")
            : parent.TempFolder;
        var parentZip = string.IsNullOrWhiteSpace(parent.ZipFilePath)
            ? Path.Combine(Path.GetTempPath(), "RSATMigrationFusion", "migrated.zip")
            : parent.ZipFilePath;

        var zipDirectory = Path.GetDirectoryName(parentZip);
        if (string.IsNullOrWhiteSpace(zipDirectory))
        {
            zipDirectory = Path.GetTempPath();
        }

        var zipBaseName = Path.GetFileNameWithoutExtension(parentZip);
        if (string.IsNullOrWhiteSpace(zipBaseName))
        {
            zipBaseName = "migrated";
        }

        var zipExtension = Path.GetExtension(parentZip);
        if (string.IsNullOrWhiteSpace(zipExtension))
        {
            zipExtension = ".zip";
        }

        for (var index = 0; index < children.Count; index++)
        {
            var partNumber = index + 1;
            var child = children[index];
            child.TempFolder = Path.Combine(parentTempRoot, $"part-{partNumber}");
            // Both the result and its request are updated, so the export and any rebuilt request
            // use the same paths.
            child.Request.TempFolder = child.TempFolder;
            child.ZipFilePath = Path.Combine(zipDirectory, $"{zipBaseName}-part-{partNumber}{zipExtension}");
            child.Request.ZipFilePath = child.ZipFilePath;
        }
    }

    /// <summary>
    /// A failed delete leaves the oversized zip on disk, but splitting still goes on because the
    /// parts are written under different names.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best effort cleanup only.
        }
    }
}
