/*
 * Applies the pending review edits to a chosen set of blocks and records what changed. The set is
 * chosen in stages: the selected block, the bulk-edit scope, every pending deletion, or a merge
 * with every pending block across flows. Busy flags and guidance text are set and the UI is
 * notified before the work starts. Each block is then normalized, edited and refreshed in turn,
 * with periodic yields so progress can render. At the end the review summary is refreshed, the
 * package is flagged for export and a history entry is captured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RSATMigrationFusion.Services;

namespace RSATMigrationFusion.Studio.Services;

public sealed partial class MigrationWorkbenchService
{
    public async Task ApplyBlockChangesAsync(bool deletionsOnly = false, bool selectedBlockOnly = false, bool applyLoginCredentialsToAll = false)
    {
        // Returns silently when no flow is selected or another operation is running; IsBusy is set
        // further down, so a second call during an apply is ignored.
        if (SelectedFlow == null || IsBusy)
        {
            return;
        }

        if (!deletionsOnly)
        {
            // Deletion-only runs skip copying the selected block's edits.
            PropagateSelectedBlockEdits();
        }

        List<BlockReviewItem> blocksToApply;
        // A null SelectedBlock falls through to the scope-based branch even when selectedBlockOnly
        // is true.
        if (selectedBlockOnly && SelectedBlock != null)
        {
            blocksToApply = HasPendingChanges(SelectedBlock)
                ? new List<BlockReviewItem> { SelectedBlock }
                : new List<BlockReviewItem>();
        }
        else
        {
            // The "allFlows" scope is matched case-insensitively, and a missing Result, Summary or
            // Flows gives an empty candidate set.
            IEnumerable<BlockReviewItem> candidates = string.Equals(BulkEditScope, "allFlows", StringComparison.OrdinalIgnoreCase)
                ? Result?.Summary?.Flows?.SelectMany(flow => flow.Blocks) ?? Enumerable.Empty<BlockReviewItem>()
                : SelectedFlow.Blocks;
            blocksToApply = candidates.Where(HasPendingChanges).ToList();
        }

        // Deletion-only mode discards the earlier selection and always scans every flow, whatever
        // the scope.
        if (deletionsOnly)
        {
            IEnumerable<BlockReviewItem> allBlocks = Result?.Summary?.Flows?.SelectMany(flow => flow.Blocks) ?? Enumerable.Empty<BlockReviewItem>();
            blocksToApply = allBlocks.Where(IsPendingDeletion).ToList();
        }

        if (applyLoginCredentialsToAll)
        {
            IEnumerable<BlockReviewItem> pendingBlocks = Result?.Summary?.Flows?.SelectMany(flow => flow.Blocks).Where(HasPendingChanges) ?? Enumerable.Empty<BlockReviewItem>();
            // Duplicates are dropped by BuildingBlockId, keeping the first occurrence, so blocks
            // from the earlier selection keep their place ahead of the newly added ones.
            blocksToApply = blocksToApply.Concat(pendingBlocks)
                .GroupBy(b => b.BuildingBlockId)
                .Select(g => g.First())
                .ToList();
        }

        // Nothing is applied and no state changes when the set is empty.
        if (blocksToApply.Count == 0)
        {
            return;
        }

        IsBusy = true;
        IsApplyingBlockChanges = true;
        ErrorMessage = string.Empty;
        ExceptionDetails = string.Empty;
        StatusMessage = blocksToApply.Count == 1 ? "Applying block change" : $"Applying {blocksToApply.Count} block changes";
        CurrentWorkflowStage = ReviewWorkflowStage.Apply;
        UserGuidanceMessage = deletionsOnly
            ? (blocksToApply.Count == 1 ? "Studio is applying the pending block deletion to the reviewed package." : $"Studio is applying {blocksToApply.Count} pending block deletions to the reviewed package.")
            : applyLoginCredentialsToAll
                ? $"Studio is applying login credential changes across {blocksToApply.Count} block(s)."
                : (blocksToApply.Count == 1 ? "Studio is applying the selected block change to the reviewed package." : $"Studio is applying {blocksToApply.Count} reviewed block changes.");
        ShowUserGuidance = true;
        NotifyStateChanged();
        // Yields so the busy state and message can render before the loop runs.
        await Task.Yield();

        AppliedBlocksSummary.Clear();
        try
        {
            for (int index = 0; index < blocksToApply.Count; index++)
            {
                BlockReviewItem block = blocksToApply[index];
                // Labels are read before normalizing and editing, so they describe the block as it
                // was before this apply.
                List<string> changes = GetPendingChangeLabels(block);
                NormalizeReviewBlock(block);
                ApplyEditsToBlock(block);
                RefreshAppliedBlockReviewState(block);
                block.IsEdited = true;
                AppliedBlocksSummary.Add(new AppliedBlockSummaryItem
                {
                    BuildingBlockId = block.BuildingBlockId,
                    FlowName = GetOwningFlowName(block),
                    Title = block.Title,
                    Type = block.Type,
                    Changes = changes
                });

                // Progress updates run only when there are more than 25 blocks: every 25th block
                // and the last one, so 60 blocks report at 25, 50 and 60.
                if (blocksToApply.Count > 25 && ((index + 1) % 25 == 0 || index == blocksToApply.Count - 1))
                {
                    StatusMessage = $"Applying changes {index + 1} of {blocksToApply.Count}";
                    UserGuidanceMessage = applyLoginCredentialsToAll
                        ? $"Studio is applying login credential changes across blocks {index + 1} of {blocksToApply.Count}."
                        : $"Studio is applying reviewed block changes {index + 1} of {blocksToApply.Count}.";
                    NotifyStateChanged();
                    await Task.Yield();
                }
            }

            RefreshReviewSummaryState();
            HasPendingEditsToExport = true;
            HasExportedCurrentPackage = false;
            CurrentWorkflowStage = ReviewWorkflowStage.Apply;
            // Replaces the "Applying ..." status set above, which would otherwise stay after the run.
            StatusMessage = "Review updated";
            ShowApplySummary = true;
            // When credentials were applied to all blocks but none is a login block, the generic
            // change message is shown.
            int loginBlockCount = blocksToApply.Count(IsLoginBlock);
            int deletedBlockCount = blocksToApply.Count(block => block.IsDeleted);
            UserGuidanceMessage = deletionsOnly
                ? (deletedBlockCount == 1 ? "1 block was marked for deletion in the reviewed package. Export the package to persist that removal before importing." : $"{deletedBlockCount} blocks were marked for deletion in the reviewed package. Export the package to persist those removals before importing.")
                : (applyLoginCredentialsToAll && loginBlockCount > 0)
                    ? $"Login credentials were applied to {loginBlockCount} login block(s). Export the package to persist these changes before importing."
                    : (blocksToApply.Count == 1 ? "1 block change was applied to the selected flow. Export the package to persist it before importing." : $"{blocksToApply.Count} block changes were applied to the selected flow. Export the package to persist them before importing.");
            ShowUserGuidance = true;
            CaptureReviewHistoryState(deletionsOnly ? "Apply deletions" : "Apply block changes");
        }
        finally
        {
            // Runs even when a block throws; the exception still propagates, and in that case the
            // summary and the completion messages are not set.
            IsBusy = false;
            IsApplyingBlockChanges = false;
            NotifyStateChanged();
        }
    }
}
