/*
 * Supports a block review workbench over the flows in Result.Summary.Flows. It finds login blocks,
 * copies edits from SelectedBlock onto matching blocks in the selected flow or in every flow,
 * trims and compares block fields against their Original snapshots to detect pending changes, and
 * reorders blocks while Start, login and Pass blocks keep their places. Each move renumbers
 * DisplayOrder, recomputes HasPendingEditsToExport across all flows and picks the workflow stage
 * from it. Only then does it invalidate preflight state and record a history entry. Delete
 * warnings and flow readiness labels are built from the same block data and from PreflightIssues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RSATMigrationFusion.Services;

namespace RSATMigrationFusion.Studio.Services;

public sealed partial class MigrationWorkbenchService
{
    /// <summary>
    /// Flattens every flow's blocks and keeps the login-type ones. A null Result, Summary or Flows
    /// yields an empty list rather than null, so callers can iterate without checks.
    /// </summary>
    private List<BlockReviewItem> GetAllLoginBlocks()
    {
        return Result?.Summary?.Flows?
                   .SelectMany(flow => flow.Blocks)
                   .Where(IsLoginBlock)
                   .ToList()
               ?? new List<BlockReviewItem>();
    }

    /// <summary>
    /// Pushes the fields changed on SelectedBlock onto its matching peers, with BulkEditScope
    /// choosing how far the edit spreads.
    /// </summary>
    private void PropagateSelectedBlockEdits()
    {
        if (SelectedBlock is null || SelectedFlow is null)
        {
            return;
        }

        // Login blocks never take part in bulk propagation, whatever the scope.
        if (IsLoginBlock(SelectedBlock))
        {
            return;
        }

        // The scope is compared case-insensitively, so "None" also turns propagation off.
        if (string.Equals(BulkEditScope, "none", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Only "allFlows" widens the search to every flow. Any other value, including an
        // unrecognised one, limits it to SelectedFlow.
        foreach (var matchingBlock in GetMatchingBlocks(SelectedBlock, string.Equals(BulkEditScope, "allFlows", StringComparison.OrdinalIgnoreCase)))
        {
            CopyChangedEditableFields(SelectedBlock, matchingBlock);
        }
    }

    /// <summary>
    /// Builds the candidate pool for propagation. A null Result, Summary, Flows or SelectedFlow
    /// gives an empty pool rather than an exception.
    /// </summary>
    private IEnumerable<BlockReviewItem> GetMatchingBlocks(BlockReviewItem sourceBlock, bool acrossAllFlows)
    {
        IEnumerable<BlockReviewItem> candidateBlocks = acrossAllFlows
            ? Result?.Summary?.Flows?.SelectMany(flow => flow.Blocks) ?? Enumerable.Empty<BlockReviewItem>()
            : SelectedFlow?.Blocks ?? Enumerable.Empty<BlockReviewItem>();

        // The source is excluded by BuildingBlockId, so it never copies onto itself. The filter is
        // lazy and runs while targets are being written. This holds because matching reads only
        // Type, SourceStep and the Original values, and CopyChangedEditableFields writes none of
        // them.
        return candidateBlocks.Where(target =>
            target.BuildingBlockId != sourceBlock.BuildingBlockId &&
            IsMatchingBlock(sourceBlock, target));
    }

    /// <summary>
    /// The cheap checks run first: type, then command name, then the composite key. Each comparison
    /// ignores case.
    /// </summary>
    private static bool IsMatchingBlock(BlockReviewItem source, BlockReviewItem target)
    {
        if (!string.Equals(source.Type, target.Type, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A missing SourceStep counts as an empty command name, so two blocks without a source
        // step pass this stage.
        if (!string.Equals(source.SourceStep?.CommandName ?? string.Empty, target.SourceStep?.CommandName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var sourceKey = GetBlockMatchKey(source);
        var targetKey = GetBlockMatchKey(target);
        return string.Equals(sourceKey, targetKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The parts are joined with '|', so a block with form "F", control "C" and no other values
    /// gives "F|C|||". The key takes the last applied ControlName and Title, so a block still
    /// matches its peers while an edit of either is pending.
    /// </summary>
    private static string GetBlockMatchKey(BlockReviewItem block)
    {
        return string.Join("|", new[]
        {
            block.SourceStep?.FormId ?? string.Empty,
            block.SourceStep?.ControlName ?? string.Empty,
            block.SourceStep?.ControlLabel ?? string.Empty,
            block.OriginalControlName ?? string.Empty,
            block.OriginalTitle ?? string.Empty
        });
    }

    /// <summary>
    /// Copies a field only when the source's current value differs, by ordinal case-sensitive
    /// comparison, from the source's own Original value. Fields left untouched on the source keep
    /// the target's values. For example, if source Title changed from "A" to "B" and ControlName
    /// did not, the target gets Title "B" and keeps its own ControlName. The target's Original
    /// values are not written, so the target then shows pending changes. DisplayOrder and IsDeleted
    /// are never copied.
    /// </summary>
    private static void CopyChangedEditableFields(BlockReviewItem source, BlockReviewItem target)
    {
        // The comparison is ordinal, so a change only in letter case, such as "Save" to "save",
        // still counts and is copied.
        if (!string.Equals(source.Title, source.OriginalTitle, StringComparison.Ordinal))
        {
            target.Title = source.Title;
        }

        if (!string.Equals(source.LocatorStrategy, source.OriginalLocatorStrategy, StringComparison.Ordinal))
        {
            target.LocatorStrategy = source.LocatorStrategy;
        }

        if (!string.Equals(source.ControlName, source.OriginalControlName, StringComparison.Ordinal))
        {
            target.ControlName = source.ControlName;
        }

        // UseGridLocator is a bool, so plain inequality decides whether it is copied.
        if (source.UseGridLocator != source.OriginalUseGridLocator)
        {
            target.UseGridLocator = source.UseGridLocator;
        }

        if (!string.Equals(source.GridControlName, source.OriginalGridControlName, StringComparison.Ordinal))
        {
            target.GridControlName = source.GridControlName;
        }

        if (!string.Equals(source.GridColumnName, source.OriginalGridColumnName, StringComparison.Ordinal))
        {
            target.GridColumnName = source.GridColumnName;
        }

        if (!string.Equals(source.GridColumnIndexValue, source.OriginalGridColumnIndexValue, StringComparison.Ordinal))
        {
            target.GridColumnIndexValue = source.GridColumnIndexValue;
        }

        if (!string.Equals(source.GridPrimaryKeyColumn, source.OriginalGridPrimaryKeyColumn, StringComparison.Ordinal))
        {
            target.GridPrimaryKeyColumn = source.GridPrimaryKeyColumn;
        }

        if (!string.Equals(source.GridRowMode, source.OriginalGridRowMode, StringComparison.Ordinal))
        {
            target.GridRowMode = source.GridRowMode;
        }

        if (!string.Equals(source.GridRowIndexValue, source.OriginalGridRowIndexValue, StringComparison.Ordinal))
        {
            target.GridRowIndexValue = source.GridRowIndexValue;
        }

        if (!string.Equals(source.RowSelectionMode, source.OriginalRowSelectionMode, StringComparison.Ordinal))
        {
            target.RowSelectionMode = source.RowSelectionMode;
        }

        if (!string.Equals(source.RowIndexValue, source.OriginalRowIndexValue, StringComparison.Ordinal))
        {
            target.RowIndexValue = source.RowIndexValue;
        }

        if (!string.Equals(source.VariableName, source.OriginalVariableName, StringComparison.Ordinal))
        {
            target.VariableName = source.VariableName;
        }

        if (!string.Equals(source.DropdownIdentifierType, source.OriginalDropdownIdentifierType, StringComparison.Ordinal))
        {
            target.DropdownIdentifierType = source.DropdownIdentifierType;
        }

        if (!string.Equals(source.DropdownValue, source.OriginalDropdownValue, StringComparison.Ordinal))
        {
            target.DropdownValue = source.DropdownValue;
        }

        if (!string.Equals(source.TextValue, source.OriginalTextValue, StringComparison.Ordinal))
        {
            target.TextValue = source.TextValue;
        }

        if (!string.Equals(source.UrlValue, source.OriginalUrlValue, StringComparison.Ordinal))
        {
            target.UrlValue = source.UrlValue;
        }

        if (!string.Equals(source.BrowserValue, source.OriginalBrowserValue, StringComparison.Ordinal))
        {
            target.BrowserValue = source.BrowserValue;
        }

        if (!string.Equals(source.UsernameValue, source.OriginalUsernameValue, StringComparison.Ordinal))
        {
            target.UsernameValue = source.UsernameValue;
        }

        if (!string.Equals(source.PasswordValue, source.OriginalPasswordValue, StringComparison.Ordinal))
        {
            target.PasswordValue = source.PasswordValue;
        }

        if (!string.Equals(source.BooleanValue, source.OriginalBooleanValue, StringComparison.Ordinal))
        {
            target.BooleanValue = source.BooleanValue;
        }

        if (!string.Equals(source.PanelStateValue, source.OriginalPanelStateValue, StringComparison.Ordinal))
        {
            target.PanelStateValue = source.PanelStateValue;
        }

        if (!string.Equals(source.MenuSelector, source.OriginalMenuSelector, StringComparison.Ordinal))
        {
            target.MenuSelector = source.MenuSelector;
        }
    }

    /// <summary>
    /// Returns null when there is no selected flow or no block with pending login changes.
    /// </summary>
    private BlockReviewItem? GetPendingLoginSettingsSourceBlock()
    {
        if (SelectedFlow is null)
        {
            return null;
        }

        // The selected block wins when it has pending login changes. Otherwise the first such
        // block in the selected flow's list order is used.
        return SelectedBlock is not null && HasPendingLoginSettingChanges(SelectedBlock)
            ? SelectedBlock
            : SelectedFlow.Blocks.FirstOrDefault(HasPendingLoginSettingChanges);
    }

    /// <summary>
    /// Writes cleaned values back onto the block so that no text field stays null.
    /// </summary>
    private static void NormalizeReviewBlock(BlockReviewItem reviewBlock)
    {
        // Most text fields are trimmed, matching the trim HasPendingChanges applies before its
        // comparison.
        reviewBlock.Title = reviewBlock.Title?.Trim() ?? string.Empty;
        reviewBlock.LocatorStrategy = reviewBlock.LocatorStrategy?.Trim() ?? string.Empty;
        reviewBlock.ControlName = reviewBlock.ControlName?.Trim() ?? string.Empty;
        reviewBlock.GridControlName = reviewBlock.GridControlName?.Trim() ?? string.Empty;
        reviewBlock.GridColumnName = reviewBlock.GridColumnName?.Trim() ?? string.Empty;
        reviewBlock.GridColumnIndexValue = reviewBlock.GridColumnIndexValue?.Trim() ?? string.Empty;
        reviewBlock.GridPrimaryKeyColumn = reviewBlock.GridPrimaryKeyColumn?.Trim() ?? string.Empty;
        reviewBlock.GridRowMode = reviewBlock.GridRowMode?.Trim() ?? string.Empty;
        reviewBlock.GridRowIndexValue = reviewBlock.GridRowIndexValue?.Trim() ?? string.Empty;
        reviewBlock.RowSelectionMode = reviewBlock.RowSelectionMode?.Trim() ?? string.Empty;
        reviewBlock.RowIndexValue = reviewBlock.RowIndexValue?.Trim() ?? string.Empty;
        reviewBlock.VariableName = reviewBlock.VariableName?.Trim() ?? string.Empty;
        reviewBlock.DropdownIdentifierType = reviewBlock.DropdownIdentifierType?.Trim() ?? string.Empty;
        // DropdownValue, TextValue, UsernameValue and PasswordValue are only null-coalesced and
        // never trimmed, so surrounding spaces in them survive. HasPendingChanges also leaves
        // these four untrimmed.
        reviewBlock.DropdownValue = reviewBlock.DropdownValue ?? string.Empty;
        reviewBlock.TextValue = reviewBlock.TextValue ?? string.Empty;
        reviewBlock.UrlValue = reviewBlock.UrlValue?.Trim() ?? string.Empty;
        reviewBlock.BrowserValue = reviewBlock.BrowserValue?.Trim() ?? string.Empty;
        reviewBlock.UsernameValue = reviewBlock.UsernameValue ?? string.Empty;
        reviewBlock.PasswordValue = reviewBlock.PasswordValue ?? string.Empty;
        // Booleans are stored in canonical form, "True", "False" or empty.
        reviewBlock.BooleanValue = NormalizeBooleanValue(reviewBlock.BooleanValue);
        reviewBlock.PanelStateValue = reviewBlock.PanelStateValue?.Trim() ?? string.Empty;
        reviewBlock.MenuSelector = reviewBlock.MenuSelector?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Traces: null or "  " gives "". "TRUE" gives "True". "false" gives "False". " true " is not
    /// an exact case-insensitive match, so it falls through and gives "true". "yes" gives "yes".
    /// </summary>
    private static string NormalizeBooleanValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        if (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
        {
            return "True";
        }

        if (string.Equals(value, "false", StringComparison.OrdinalIgnoreCase))
        {
            return "False";
        }

        return value.Trim();
    }

    /// <summary>
    /// Reports whether any editable field, DisplayOrder or IsDeleted differs from its Original
    /// value. Current values get the same trim and null handling as NormalizeReviewBlock, but
    /// Original values are compared as stored. For example, Title "  Save " against Original "Save"
    /// counts as unchanged. An Original with surrounding spaces never matches a trimmed current
    /// value.
    /// </summary>
    private static bool HasPendingChanges(BlockReviewItem reviewBlock)
    {
        return !(string.Equals(reviewBlock.Title?.Trim() ?? string.Empty, reviewBlock.OriginalTitle, StringComparison.Ordinal)
            && string.Equals(reviewBlock.LocatorStrategy?.Trim() ?? string.Empty, reviewBlock.OriginalLocatorStrategy, StringComparison.Ordinal)
            && string.Equals(reviewBlock.ControlName?.Trim() ?? string.Empty, reviewBlock.OriginalControlName, StringComparison.Ordinal)
            && reviewBlock.UseGridLocator == reviewBlock.OriginalUseGridLocator
            && string.Equals(reviewBlock.GridControlName?.Trim() ?? string.Empty, reviewBlock.OriginalGridControlName, StringComparison.Ordinal)
            && string.Equals(reviewBlock.GridColumnName?.Trim() ?? string.Empty, reviewBlock.OriginalGridColumnName, StringComparison.Ordinal)
            && string.Equals(reviewBlock.GridColumnIndexValue?.Trim() ?? string.Empty, reviewBlock.OriginalGridColumnIndexValue, StringComparison.Ordinal)
            && string.Equals(reviewBlock.GridPrimaryKeyColumn?.Trim() ?? string.Empty, reviewBlock.OriginalGridPrimaryKeyColumn, StringComparison.Ordinal)
            && string.Equals(reviewBlock.GridRowMode?.Trim() ?? string.Empty, reviewBlock.OriginalGridRowMode, StringComparison.Ordinal)
            && string.Equals(reviewBlock.GridRowIndexValue?.Trim() ?? string.Empty, reviewBlock.OriginalGridRowIndexValue, StringComparison.Ordinal)
            && string.Equals(reviewBlock.RowSelectionMode?.Trim() ?? string.Empty, reviewBlock.OriginalRowSelectionMode, StringComparison.Ordinal)
            && string.Equals(reviewBlock.RowIndexValue?.Trim() ?? string.Empty, reviewBlock.OriginalRowIndexValue, StringComparison.Ordinal)
            && string.Equals(reviewBlock.VariableName?.Trim() ?? string.Empty, reviewBlock.OriginalVariableName, StringComparison.Ordinal)
            && string.Equals(reviewBlock.DropdownIdentifierType?.Trim() ?? string.Empty, reviewBlock.OriginalDropdownIdentifierType, StringComparison.Ordinal)
            && string.Equals(reviewBlock.DropdownValue ?? string.Empty, reviewBlock.OriginalDropdownValue, StringComparison.Ordinal)
            && string.Equals(reviewBlock.TextValue ?? string.Empty, reviewBlock.OriginalTextValue, StringComparison.Ordinal)
            && string.Equals(reviewBlock.UrlValue?.Trim() ?? string.Empty, reviewBlock.OriginalUrlValue, StringComparison.Ordinal)
            && string.Equals(reviewBlock.BrowserValue?.Trim() ?? string.Empty, reviewBlock.OriginalBrowserValue, StringComparison.Ordinal)
            && string.Equals(reviewBlock.UsernameValue ?? string.Empty, reviewBlock.OriginalUsernameValue, StringComparison.Ordinal)
            && string.Equals(reviewBlock.PasswordValue ?? string.Empty, reviewBlock.OriginalPasswordValue, StringComparison.Ordinal)
            && string.Equals(NormalizeBooleanValue(reviewBlock.BooleanValue), NormalizeBooleanValue(reviewBlock.OriginalBooleanValue), StringComparison.Ordinal)
            && string.Equals(reviewBlock.PanelStateValue?.Trim() ?? string.Empty, reviewBlock.OriginalPanelStateValue, StringComparison.Ordinal)
            && string.Equals(reviewBlock.MenuSelector?.Trim() ?? string.Empty, reviewBlock.OriginalMenuSelector, StringComparison.Ordinal)
            && reviewBlock.DisplayOrder == reviewBlock.OriginalDisplayOrder
            && reviewBlock.IsDeleted == reviewBlock.OriginalIsDeleted);
    }

    /// <summary>
    /// Limited to login blocks and to the four connection fields. Title, DisplayOrder and the other
    /// fields are ignored here.
    /// </summary>
    private static bool HasPendingLoginSettingChanges(BlockReviewItem reviewBlock)
    {
        return IsLoginBlock(reviewBlock)
            && (!string.Equals(reviewBlock.UrlValue?.Trim() ?? string.Empty, reviewBlock.OriginalUrlValue, StringComparison.Ordinal)
                || !string.Equals(reviewBlock.BrowserValue?.Trim() ?? string.Empty, reviewBlock.OriginalBrowserValue, StringComparison.Ordinal)
                || !string.Equals(reviewBlock.UsernameValue ?? string.Empty, reviewBlock.OriginalUsernameValue, StringComparison.Ordinal)
                || !string.Equals(reviewBlock.PasswordValue ?? string.Empty, reviewBlock.OriginalPasswordValue, StringComparison.Ordinal));
    }

    /// <summary>
    /// A block only counts when it is deleted now and was not deleted originally. A block that
    /// started out deleted is not pending deletion.
    /// </summary>
    private static bool IsPendingDeletion(BlockReviewItem reviewBlock)
    {
        return reviewBlock.IsDeleted && reviewBlock.IsDeleted != reviewBlock.OriginalIsDeleted;
    }

    /// <summary>
    /// Matches the login block type regardless of case.
    /// </summary>
    private static bool IsLoginBlock(BlockReviewItem reviewBlock)
    {
        return string.Equals(reviewBlock.Type, "StartD365Browser", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Start, login and Pass blocks keep their positions. The move bounds below are computed around
    /// them.
    /// </summary>
    private static bool IsFixedFlowOrderBlock(BlockReviewItem reviewBlock)
    {
        return string.Equals(reviewBlock.Type, "Start", StringComparison.OrdinalIgnoreCase)
            || string.Equals(reviewBlock.Type, "StartD365Browser", StringComparison.OrdinalIgnoreCase)
            || string.Equals(reviewBlock.Type, "Pass", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For [Start, Login, Click, Pass] this returns 2. It returns 0 when every block is fixed or
    /// the list is empty.
    /// </summary>
    private static int GetFirstMovableBlockIndex(FlowReviewItem flow)
    {
        var index = flow.Blocks.FindIndex(block => !IsFixedFlowOrderBlock(block));
        return index < 0 ? 0 : index;
    }

    /// <summary>
    /// For [Start, Login, Click, Pass] this returns 2. It returns Count - 1 when every block is
    /// fixed, which is -1 for an empty list.
    /// </summary>
    private static int GetLastMovableBlockIndex(FlowReviewItem flow)
    {
        for (var index = flow.Blocks.Count - 1; index >= 0; index--)
        {
            if (!IsFixedFlowOrderBlock(flow.Blocks[index]))
            {
                return index;
            }
        }

        return flow.Blocks.Count - 1;
    }

    /// <summary>
    /// Blocks are found by BuildingBlockId rather than by reference. The result is -1 when the
    /// block is not in the flow.
    /// </summary>
    private static int GetBlockIndex(FlowReviewItem flow, BlockReviewItem block)
    {
        return flow.Blocks.FindIndex(candidate => candidate.BuildingBlockId == block.BuildingBlockId);
    }

    /// <summary>
    /// Moves the selected block by the signed direction. Negative means up and positive means down.
    /// </summary>
    private void MoveSelectedBlock(int direction)
    {
        if (SelectedFlow is null || SelectedBlock is null || direction == 0)
        {
            return;
        }

        if (direction < 0 && !CanMoveSelectedBlockUp() || direction > 0 && !CanMoveSelectedBlockDown())
        {
            return;
        }

        var currentIndex = GetBlockIndex(SelectedFlow, SelectedBlock);
        if (currentIndex < 0)
        {
            return;
        }

        // The direction is added as given, so its magnitude sets how many positions the block
        // moves.
        var targetIndex = currentIndex + direction;
        if (targetIndex < 0 || targetIndex >= SelectedFlow.Blocks.Count)
        {
            return;
        }

        // Removing and then inserting at the target index swaps the block with its neighbour when
        // the step is one.
        var movedBlock = SelectedFlow.Blocks[currentIndex];
        SelectedFlow.Blocks.RemoveAt(currentIndex);
        SelectedFlow.Blocks.Insert(targetIndex, movedBlock);
        // Renumbering lets HasPendingChanges compare the new positions with OriginalDisplayOrder.
        NormalizeFlowBlockOrder(SelectedFlow);

        // This is recomputed over every flow rather than set to true, because a move back to the
        // original order can clear all pending edits.
        HasPendingEditsToExport = Result?.Summary?.Flows
            .SelectMany(flow => flow.Blocks)
            .Any(HasPendingChanges) == true;
        // Any reorder makes an earlier export stale.
        HasExportedCurrentPackage = false;
        // Pending edits send the user to Apply. Otherwise the stage is Deliver.
        CurrentWorkflowStage = HasPendingEditsToExport ? ReviewWorkflowStage.Apply : ReviewWorkflowStage.Deliver;
        UserGuidanceMessage = $"'{movedBlock.Title}' was moved {(direction < 0 ? "up" : "down")} in the flow review order.";
        ShowUserGuidance = true;
        // The moved block is stored so it can be scrolled into view.
        _pendingScrollBlockDomId = movedBlock.DomId;

        // These run last, so preflight invalidation and the history snapshot see the final order.
        InvalidatePreflightState();
        CaptureReviewHistoryState(direction < 0 ? "Move block up" : "Move block down");
    }

    /// <summary>
    /// Checks the insertion position as it will be after the selected block is removed. Example
    /// with [Start, A, B, C, Pass]: moving A (index 1) after C (index 3) gives 4, reduced to 3.
    /// That is within the movable range 1..3 and differs from 1, so the move is allowed. Moving A
    /// before B gives 2, reduced to 1, which equals the current index, so this no-op is rejected.
    /// </summary>
    private bool CanMoveSelectedBlockRelativeTo(BlockReviewItem targetBlock, bool insertAfter)
    {
        if (SelectedFlow is null || SelectedBlock is null || targetBlock is null)
        {
            return false;
        }

        if (SelectedBlock.BuildingBlockId == targetBlock.BuildingBlockId)
        {
            return false;
        }

        // Fixed blocks can neither be dragged nor serve as drop anchors.
        if (IsFixedFlowOrderBlock(SelectedBlock) || IsFixedFlowOrderBlock(targetBlock))
        {
            return false;
        }

        var currentIndex = GetBlockIndex(SelectedFlow, SelectedBlock);
        var targetIndex = GetBlockIndex(SelectedFlow, targetBlock);
        if (currentIndex < 0 || targetIndex < 0)
        {
            return false;
        }

        var insertionIndex = insertAfter ? targetIndex + 1 : targetIndex;
        // Removing an earlier block shifts every later index down by one.
        if (currentIndex < insertionIndex)
        {
            insertionIndex--;
        }

        // The bounds come from the list before removal. In the example above they are 1 and 3.
        return insertionIndex >= GetFirstMovableBlockIndex(SelectedFlow)
            && insertionIndex <= GetLastMovableBlockIndex(SelectedFlow)
            && insertionIndex != currentIndex;
    }

    /// <summary>
    /// Performs the move that CanMoveSelectedBlockRelativeTo approved, using the same index
    /// arithmetic.
    /// </summary>
    private void MoveSelectedBlockRelativeTo(BlockReviewItem targetBlock, bool insertAfter)
    {
        if (!CanMoveSelectedBlockRelativeTo(targetBlock, insertAfter) || SelectedFlow is null || SelectedBlock is null || targetBlock is null)
        {
            return;
        }

        // Indices are looked up again by BuildingBlockId so they match the list as it is now.
        var currentIndex = GetBlockIndex(SelectedFlow, SelectedBlock);
        var targetIndex = GetBlockIndex(SelectedFlow, targetBlock);
        if (currentIndex < 0 || targetIndex < 0)
        {
            return;
        }

        var movedBlock = SelectedFlow.Blocks[currentIndex];
        SelectedFlow.Blocks.RemoveAt(currentIndex);

        // This repeats the adjustment in the Can check after the actual removal, so both compute
        // the same position.
        var insertionIndex = insertAfter ? targetIndex + 1 : targetIndex;
        if (currentIndex < insertionIndex)
        {
            insertionIndex--;
        }

        // Clamping keeps Insert within the list's range of 0 to Count after removal.
        if (insertionIndex < 0)
        {
            insertionIndex = 0;
        }

        if (insertionIndex > SelectedFlow.Blocks.Count)
        {
            insertionIndex = SelectedFlow.Blocks.Count;
        }

        SelectedFlow.Blocks.Insert(insertionIndex, movedBlock);
        // What follows is the same bookkeeping as MoveSelectedBlock: renumber, recompute the
        // pending flag and stage, guide, scroll target, then history.
        NormalizeFlowBlockOrder(SelectedFlow);

        HasPendingEditsToExport = Result?.Summary?.Flows
            .SelectMany(flow => flow.Blocks)
            .Any(HasPendingChanges) == true;
        HasExportedCurrentPackage = false;
        CurrentWorkflowStage = HasPendingEditsToExport ? ReviewWorkflowStage.Apply : ReviewWorkflowStage.Deliver;
        UserGuidanceMessage = insertAfter
            ? $"'{movedBlock.Title}' was moved after '{targetBlock.Title}'."
            : $"'{movedBlock.Title}' was moved before '{targetBlock.Title}'.";
        ShowUserGuidance = true;
        _pendingScrollBlockDomId = movedBlock.DomId;

        InvalidatePreflightState();
        CaptureReviewHistoryState(insertAfter ? "Move block after" : "Move block before");
    }

    /// <summary>
    /// After this, each block's DisplayOrder equals its list position, counted from 0.
    /// </summary>
    private static void NormalizeFlowBlockOrder(FlowReviewItem flow)
    {
        for (var index = 0; index < flow.Blocks.Count; index++)
        {
            flow.Blocks[index].DisplayOrder = index;
        }
    }

    public bool CanDeleteSelectedBlock()
    {
        return SelectedBlock is not null && CanDeleteBlock(SelectedBlock);
    }

    /// <summary>
    /// Only Start and Pass are protected. A login block is fixed in order but can still be deleted,
    /// and GetDeleteWarnings warns about it.
    /// </summary>
    private static bool CanDeleteBlock(BlockReviewItem reviewBlock)
    {
        return !string.Equals(reviewBlock.Type, "Start", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(reviewBlock.Type, "Pass", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Collects warning messages for the user before deleting. An empty list means nothing notable
    /// was found.
    /// </summary>
    private List<string> GetDeleteWarnings(BlockReviewItem reviewBlock)
    {
        var warnings = new List<string>();

        if (IsLoginBlock(reviewBlock))
        {
            warnings.Add("This is the login block for the flow. Removing it can prevent the remaining steps from opening or reaching D365.");
        }

        // The producer check applies only to SaveVariable blocks with a non-blank variable name.
        if (string.Equals(reviewBlock.Type, "SaveVariable", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(reviewBlock.VariableName))
        {
            // Counts dependencies in every flow whose variable name matches this block's and whose
            // producer is this block's owning flow, ignoring case. A null Result gives 0.
            var consumerCount = Result?.Summary.Flows
                .SelectMany(flow => flow.Dependencies)
                .Count(dependency =>
                    string.Equals(dependency.VariableName, reviewBlock.VariableName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(dependency.ProducerFlowName, GetOwningFlowName(reviewBlock), StringComparison.OrdinalIgnoreCase)) ?? 0;
            if (consumerCount > 0)
            {
                warnings.Add($"This variable is consumed by {consumerCount} downstream step(s). Removing the producer can break those consumers.");
            }
        }

        if (string.Equals(reviewBlock.Type, "LoadVariable", StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add("This block consumes a saved variable. Removing it can change the value passed into the next migrated action.");
        }

        // Any warning already on the block adds one general caution, whatever the block's type.
        if (reviewBlock.Warnings.Count > 0)
        {
            warnings.Add("This block already has migration warnings. Review the downstream flow after deleting it.");
        }

        return warnings;
    }

    /// <summary>
    /// Blocked takes precedence when any preflight issue names this flow, compared without case.
    /// Needs review follows if any unmigrated, risky or variable-dependency count is above zero.
    /// Otherwise the flow is Ready.
    /// </summary>
    public string GetFlowReadinessLabel(FlowReviewItem flow)
    {
        if (PreflightIssues.Any(issue => string.Equals(issue.FlowName, flow.Name, StringComparison.OrdinalIgnoreCase)))
        {
            return "Blocked";
        }

        if (flow.UnmigratedBlocks > 0 || flow.RiskyBlocks > 0 || flow.VariableDependencies > 0)
        {
            return "Needs review";
        }

        return "Ready";
    }

    /// <summary>
    /// Turns the label into a CSS-style class, so "Needs review" becomes "needsreview" and
    /// "Blocked" becomes "blocked".
    /// </summary>
    public string GetFlowReadinessClass(FlowReviewItem flow)
    {
        return GetFlowReadinessLabel(flow).Replace(" ", string.Empty).ToLowerInvariant();
    }
}
