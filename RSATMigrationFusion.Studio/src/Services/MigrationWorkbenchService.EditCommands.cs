/*
 * Changes the review state of blocks: it tracks field edits, resets them, deletes a block through
 * a confirmation prompt, restores it, and steps through undo and redo. Every path that changes a
 * block ends by recording a history entry with CaptureReviewHistoryState and then calling
 * NotifyStateChanged, so the page redraws and the change can be undone. Deletion takes two calls:
 * PromptDeleteBlock stores the block id, and ConfirmDeleteSelectedBlock looks the block up again
 * by that id. Undo and redo move entries between _undoHistory and _redoHistory, and the newest
 * undo entry always stands for the state now shown.
 */
using Newtonsoft.Json;
using RSATMigrationFusion.Services;

namespace RSATMigrationFusion.Studio.Services;

/// <summary>
/// Review edits, deletion, undo and redo.
/// </summary>
public sealed partial class MigrationWorkbenchService
{
    /// <summary>
    /// True only when a block is selected and HasPendingChanges reports an edit on it.
    /// </summary>
    public bool HasPendingSelectedBlockChanges() => SelectedBlock is not null && HasPendingChanges(SelectedBlock);

    /// <summary>
    /// Called after every edit field; the edit stays on the review item until it is applied.
    /// </summary>
    public void TrackSelectedBlockEdit()
    {
        if (SelectedBlock is null)
        {
            return;
        }

        // HasPendingFlowEdits looks at every block of the selected flow, so an edit leaves the
        // stage unchanged unless some block still differs from its generated values.
        if (HasPendingFlowEdits)
        {
            CurrentWorkflowStage = ReviewWorkflowStage.Apply;
        }

        // Any edit makes earlier preflight results out of date, so they are cleared here and must
        // be produced again.
        ClearPreflightState(updateStatus: true);
        CaptureReviewHistoryState($"Edit '{SelectedBlock.Title}'");
        NotifyStateChanged();
    }

    public void ResetSelectedBlockEdits()
    {
        if (SelectedBlock is null)
        {
            return;
        }

        ResetBlockEdits(SelectedBlock);
        CaptureReviewHistoryState($"Reset '{SelectedBlock.Title}'");
        NotifyStateChanged();
    }

    public void PromptDeleteBlock(BlockReviewItem block)
    {
        SelectBlock(block);
        // The block is selected before the check, so it is shown even when deleting it is refused.
        if (!CanDeleteBlock(block))
        {
            return;
        }

        // The id is stored rather than the block object, and ConfirmDeleteSelectedBlock searches
        // the current Result for it.
        _pendingDeleteBlockId = block.BuildingBlockId;
        PendingDeleteBlockTitle = block.Title;
        PendingDeleteWarnings = GetDeleteWarnings(block);
        ShowDeleteBlockPrompt = true;
        NotifyStateChanged();
    }

    public void ConfirmDeleteSelectedBlock()
    {
        // The block is null when there is no Result or when no block in any flow still has the
        // pending id.
        var block = Result?.Summary.Flows.SelectMany(flow => flow.Blocks)
            .FirstOrDefault(candidate => candidate.BuildingBlockId == _pendingDeleteBlockId);
        // Dismissing clears _pendingDeleteBlockId, so the lookup above has to come first; the
        // prompt closes whether or not a block was found.
        DismissDeleteBlockPrompt();
        if (block is null)
        {
            return;
        }

        SetDeleted(block, true, "Delete block");
    }

    public void DismissDeleteBlockPrompt()
    {
        ShowDeleteBlockPrompt = false;
        _pendingDeleteBlockId = null;
        PendingDeleteBlockTitle = string.Empty;
        PendingDeleteWarnings = new List<string>();
        NotifyStateChanged();
    }

    public void RestoreSelectedBlock()
    {
        // Only a deleted block can be restored; in any other case nothing changes and no history
        // entry is added.
        if (SelectedBlock is { IsDeleted: true })
        {
            SetDeleted(SelectedBlock, false, "Restore block");
        }
    }

    private void SetDeleted(BlockReviewItem block, bool isDeleted, string actionLabel)
    {
        block.IsDeleted = isDeleted;
        SelectedBlock = block;
        // Marking or unmarking a deletion makes an earlier export out of date, so the package has
        // to be exported again.
        HasExportedCurrentPackage = false;
        CurrentWorkflowStage = ReviewWorkflowStage.Apply;
        UserGuidanceMessage = isDeleted
            ? $"'{block.Title}' is marked for deletion. Apply the change, then export or send the package."
            : $"'{block.Title}' was restored.";
        ShowUserGuidance = true;
        ClearPreflightState(updateStatus: true);
        CaptureReviewHistoryState(actionLabel);
        NotifyStateChanged();
    }

    /// <summary>
    /// The newest history entry is the current state, so undo steps back to the one before it and
    /// then shows the block whose change was undone (that entry's selection), not the selection
    /// stored with the earlier state, which can be another flow.
    /// </summary>
    public void UndoReviewChange()
    {
        if (!CanUndoReviewChange || IsBusy)
        {
            return;
        }

        // CanUndoReviewChange needs at least two entries, so one still remains after the removal.
        // For example, with [A, B, C], C moves to redo, B is applied, and C's block is selected.
        var current = _undoHistory[^1];
        _undoHistory.RemoveAt(_undoHistory.Count - 1);
        _redoHistory.Add(current);
        ApplyReviewHistoryState(_undoHistory[^1]);
        // When the flow or block in the undone entry can no longer be found, the selection stays
        // as ApplyReviewHistoryState left it.
        if (FindFlow(current.SelectedFlowName) is { } flow &&
            flow.Blocks.FirstOrDefault(block => block.BuildingBlockId == current.SelectedBlockId) is { } undoneBlock)
        {
            SelectFlow(flow);
            SelectBlock(undoneBlock);
            _pendingScrollBlockDomId = undoneBlock.DomId;
        }

        AppendLog($"Undid: {current.ActionLabel}");
    }

    public void RedoReviewChange()
    {
        if (!CanRedoReviewChange || IsBusy)
        {
            return;
        }

        // Redo applies the entry it moves back, because that entry becomes the newest undo entry
        // and so the current state; unlike undo, it does not reselect a block.
        var next = _redoHistory[^1];
        _redoHistory.RemoveAt(_redoHistory.Count - 1);
        _undoHistory.Add(next);
        ApplyReviewHistoryState(next);
        AppendLog($"Redid: {next.ActionLabel}");
    }
}
