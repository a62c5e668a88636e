/*
 * Keeps the migration assets in step with the review edits and records undo history for those
 * edits. When blocks are flagged deleted in the summary flows, RemoveDeletedBlocksFromAssets
 * strips their flow properties, connections, value entities and web element data from the assets.
 * It then rebuilds the header chain, resets canvas positions and reorders the block and property
 * lists to match the visible flow order. The summary flows decide order and deletion, and the
 * assets change in place, except the two reordered lists, which are replaced. The history part
 * snapshots every block's current and original fields into a bounded undo list, skipping
 * duplicates and any capture made while a history state is being applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Services;

namespace RSATMigrationFusion.Studio.Services;

public sealed partial class MigrationWorkbenchService
{
    /// <summary>
    /// Compares type, source command and source control name, all ignoring case. The step id is
    /// checked only when the snapshot has one, so a blank SourceStepId matches any step. A block
    /// with no SourceStep counts as having an empty command and control name.
    /// </summary>
    private static bool IsSnapshotMatch(BlockReviewItem block, BlockReviewSnapshot snapshot)
    {
        return string.Equals(block.Type, snapshot.Type, StringComparison.OrdinalIgnoreCase) &&
               (string.IsNullOrWhiteSpace(snapshot.SourceStepId) || string.Equals(block.SourceStep?.StepId.ToString(), snapshot.SourceStepId, StringComparison.OrdinalIgnoreCase)) &&
               string.Equals(block.SourceStep?.CommandName ?? string.Empty, snapshot.SourceCommand, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(block.SourceStep?.ControlName ?? string.Empty, snapshot.SourceControlName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Collects the id of every block flagged IsDeleted across all summary flows. With no assets,
    /// no flows or no deleted blocks it returns without rebuilding anything.
    /// </summary>
    private static void RemoveDeletedBlocksFromAssets(MigrationRunResult result)
    {
        if (result.Assets == null || result.Summary?.Flows == null)
        {
            return;
        }

        var deletedBlockIds = result.Summary.Flows
            .SelectMany(flow => flow.Blocks)
            .Where(block => block.IsDeleted)
            .Select(block => block.BuildingBlockId)
            .ToHashSet();

        if (deletedBlockIds.Count == 0)
        {
            return;
        }

        RemoveBlocksFromAssets(result, deletedBlockIds);
    }

    /// <summary>
    /// result.Assets is taken as non-null, which the caller has already checked.
    /// </summary>
    private static void RemoveBlocksFromAssets(MigrationRunResult result, ISet<Guid> deletedBlockIds)
    {
        var assets = result.Assets!;
        // These are the ids of every property owned by a deleted block, used to drop connections
        // that touch them at either end.
        var deletedPropertyIds = assets.FlowProperties
            .Where(property => deletedBlockIds.Contains(property.ParentBuildingBlockId))
            .Select(property => property.Id)
            .ToHashSet();

        // These are the value ids of those same properties, header ones included, and they decide
        // which web element entities are removed.
        var referencedValueIds = assets.FlowProperties
            .Where(property => deletedPropertyIds.Contains(property.Id))
            .Select(property => property.ValueId)
            .ToHashSet();

        // These are the same value ids but without header properties, used for the text, boolean
        // and number entities. A value referenced only from a header property therefore stays in
        // those three lists.
        var deletedValueIds = assets.FlowProperties
            .Where(property => deletedBlockIds.Contains(property.ParentBuildingBlockId) && property.Type != FlowPropertyType.Header)
            .Select(property => property.ValueId)
            .ToHashSet();

        // A connection is dropped when either end belongs to a deleted block, including header
        // links that RebuildHeaderFlowConnections recreates afterwards.
        assets.FlowPropertyConnections.RemoveAll(connection =>
            deletedPropertyIds.Contains(connection.OutputFlowPropertyId) ||
            deletedPropertyIds.Contains(connection.InputFlowPropertyId));

        assets.FlowProperties.RemoveAll(property => deletedBlockIds.Contains(property.ParentBuildingBlockId));
        assets.BuildingBlocks.RemoveAll(block => deletedBlockIds.Contains(block.Id));

        assets.LTextEntities.RemoveAll(item => deletedValueIds.Contains(item.Id));
        assets.LBooleanEntities.RemoveAll(item => deletedValueIds.Contains(item.Id));
        assets.LNumberEntities.RemoveAll(item => deletedValueIds.Contains(item.Id));

        // Info ids must be read before the web element entities are removed, since they are only
        // reachable through those entities.
        var deletedWebElementInfoIds = assets.LWebElementEntities
            .Where(item => referencedValueIds.Contains(item.Id))
            .Select(item => item.WebElementInfoId)
            .ToHashSet();
        assets.LWebElementEntities.RemoveAll(item => referencedValueIds.Contains(item.Id));
        // This is computed after the removal, so it holds only infos still used by surviving
        // entities. For example, if removed entity E1 and kept entity E2 both point at info W,
        // then W is in both sets and survives.
        var referencedWebElementInfoIds = assets.LWebElementEntities
            .Select(item => item.WebElementInfoId)
            .ToHashSet();
        assets.WebElementInfos.RemoveAll(item => deletedWebElementInfoIds.Contains(item.Id) && !referencedWebElementInfoIds.Contains(item.Id));

        // These steps run after removal, so the header chain, positions and order reflect only
        // surviving blocks. Positions and order are read from the summary flows.
        RebuildHeaderFlowConnections(result);
        RebuildFlowBlockPositions(result);
        ReorderAssetCollections(result);
    }

    /// <summary>
    /// Replaces every header-to-header connection with a new chain that follows each flow's visible
    /// block order.
    /// </summary>
    private static void RebuildHeaderFlowConnections(MigrationRunResult result)
    {
        if (result.Assets == null)
        {
            return;
        }

        var assets = result.Assets;
        var headerPropertyIds = assets.FlowProperties
            .Where(property => property.Type == FlowPropertyType.Header)
            .Select(property => property.Id)
            .ToHashSet();

        // Only links whose two ends are both header properties are dropped, so connections between
        // a header and a non-header property are kept.
        assets.FlowPropertyConnections.RemoveAll(connection =>
            headerPropertyIds.Contains(connection.OutputFlowPropertyId) &&
            headerPropertyIds.Contains(connection.InputFlowPropertyId));

        var loadVariableBlockIds = assets.BuildingBlocks
            .Where(block => block.Type == BuildingBlockType.LoadVariable)
            .Select(block => block.Id)
            .ToHashSet();

        // Blocks of type LoadVariable never join the header chain. When a block has
        // several header properties, only the first one in list order is used.
        var headerByBlockId = assets.FlowProperties
            .Where(property => property.Type == FlowPropertyType.Header && !loadVariableBlockIds.Contains(property.ParentBuildingBlockId))
            .GroupBy(property => property.ParentBuildingBlockId)
            .ToDictionary(group => group.Key, group => group.First());

        // Each flow is chained on its own, as AssetsGenerator does per test case, so the last
        // visible header of one flow is never linked to the first header of the next. A flow with
        // zero or one visible header gets no chain; its old header links are already removed.
        foreach (var flow in result.Summary?.Flows ?? new List<FlowReviewItem>())
        {
            // Takes non-deleted blocks in DisplayOrder and keeps only those that have a header.
            // Blocks without one, LoadVariable blocks and blocks absent from the assets are
            // skipped, so the chain links across them.
            var visibleHeaders = flow.Blocks
                .Where(block => !block.IsDeleted)
                .OrderBy(block => block.DisplayOrder)
                .Select(block => headerByBlockId.TryGetValue(block.BuildingBlockId, out var header) ? header : null)
                .Where(header => header is not null)
                .Cast<FlowProperty>()
                .ToList();

            // Links each header to the next: headers A, B, C give A→B and B→C. With no headers,
            // Count - 1 is -1 and the loop does not run.
            for (var index = 0; index < visibleHeaders.Count - 1; index++)
            {
                assets.FlowPropertyConnections.Add(new FlowPropertyConnection
                {
                    OutputFlowPropertyId = visibleHeaders[index].Id,
                    InputFlowPropertyId = visibleHeaders[index + 1].Id
                });
            }
        }
    }

    /// <summary>
    /// Lays out each flow's visible blocks on a grid six wide, 200 apart horizontally and 350
    /// vertically, starting at 4500,4500. The index restarts at 0 for each flow, so every flow
    /// starts at the same origin. For example, index 7 gives X = 1*200+4500 = 4700 and Y =
    /// 1*350+4500 = 4850.
    /// </summary>
    private static void RebuildFlowBlockPositions(MigrationRunResult result)
    {
        if (result.Assets == null || result.Summary?.Flows == null)
        {
            return;
        }

        // ToDictionary throws on a repeated key, so asset block ids must be unique.
        var blocksById = result.Assets.BuildingBlocks.ToDictionary(block => block.Id);
        foreach (var flow in result.Summary.Flows)
        {
            var visibleBlocks = flow.Blocks
                .Where(block => !block.IsDeleted)
                .OrderBy(block => block.DisplayOrder)
                .ToList();
            for (var index = 0; index < visibleBlocks.Count; index++)
            {
                // A summary block with no asset block is skipped but still uses up its grid slot,
                // leaving a gap.
                if (!blocksById.TryGetValue(visibleBlocks[index].BuildingBlockId, out var block))
                {
                    continue;
                }

                block.Position = new IntVector2
                {
                    X = (index % 6) * 200 + 4500,
                    Y = (index / 6) * 350 + 4500
                };
            }
        }
    }

    /// <summary>
    /// Sorts asset blocks and properties into summary order: flows in list order, then visible
    /// blocks by DisplayOrder.
    /// </summary>
    private static void ReorderAssetCollections(MigrationRunResult result)
    {
        if (result.Assets == null || result.Summary?.Flows == null)
        {
            return;
        }

        var orderedBlockIds = result.Summary.Flows
            .SelectMany(flow => flow.Blocks
                .Where(block => !block.IsDeleted)
                .OrderBy(block => block.DisplayOrder)
                .Select(block => block.BuildingBlockId))
            .ToList();

        // With nothing visible, both lists keep their current order.
        if (orderedBlockIds.Count == 0)
        {
            return;
        }

        // Maps each block id to its overall position. The same id appearing in two flows would
        // make ToDictionary throw.
        var blockOrder = orderedBlockIds
            .Select((id, index) => new { id, index })
            .ToDictionary(x => x.id, x => x.index);

        // Blocks outside the visible order get int.MaxValue and go to the end. OrderBy is stable,
        // so they keep their relative order.
        result.Assets.BuildingBlocks = result.Assets.BuildingBlocks
            .OrderBy(block => blockOrder.TryGetValue(block.Id, out var order) ? order : int.MaxValue)
            .ToList();

        // Records each property's current index by id, and these ids must be unique. Properties of
        // one block then keep their existing order once grouped by parent.
        var propertyOriginalOrder = result.Assets.FlowProperties
            .Select((property, index) => new { property.Id, index })
            .ToDictionary(x => x.Id, x => x.index);

        result.Assets.FlowProperties = result.Assets.FlowProperties
            .OrderBy(property => blockOrder.TryGetValue(property.ParentBuildingBlockId, out var order) ? order : int.MaxValue)
            .ThenBy(property => propertyOriginalOrder[property.Id])
            .ToList();
    }

    /// <summary>
    /// Copies the editable review fields from a snapshot onto a block, leaving the Original values
    /// and IsEdited unchanged.
    /// </summary>
    private static void ApplySnapshotToBlock(BlockReviewItem target, BlockReviewSnapshot snapshot)
    {
        target.DisplayOrder = snapshot.DisplayOrder;
        target.IsDeleted = snapshot.IsDeleted;
        target.Title = snapshot.Title;
        target.LocatorStrategy = snapshot.LocatorStrategy;
        target.ControlName = snapshot.ControlName;
        target.UseGridLocator = snapshot.UseGridLocator;
        target.GridControlName = snapshot.GridControlName;
        target.GridColumnName = snapshot.GridColumnName;
        target.GridColumnIndexValue = snapshot.GridColumnIndexValue;
        target.GridPrimaryKeyColumn = snapshot.GridPrimaryKeyColumn;
        target.GridRowMode = snapshot.GridRowMode;
        target.GridRowIndexValue = snapshot.GridRowIndexValue;
        target.RowSelectionMode = snapshot.RowSelectionMode;
        target.RowIndexValue = snapshot.RowIndexValue;
        target.VariableName = snapshot.VariableName;
        target.DropdownIdentifierType = snapshot.DropdownIdentifierType;
        target.DropdownValue = snapshot.DropdownValue;
        target.TextValue = snapshot.TextValue;
        target.UrlValue = snapshot.UrlValue;
        target.BrowserValue = snapshot.BrowserValue;
        target.UsernameValue = snapshot.UsernameValue;
        target.PasswordValue = snapshot.PasswordValue;
        target.BooleanValue = snapshot.BooleanValue;
        target.PanelStateValue = snapshot.PanelStateValue;
        target.MenuSelector = snapshot.MenuSelector;
    }

    /// <summary>
    /// Empties both lists and records a baseline. If there is no result with flows yet, the capture
    /// is skipped and undo stays empty.
    /// </summary>
    private void InitializeReviewHistory()
    {
        _undoHistory.Clear();
        _redoHistory.Clear();
        CaptureReviewHistoryState("Initial review state");
    }

    private void CaptureReviewHistoryState(string actionLabel)
    {
        // Captures are ignored while a history state is being applied, so restoring a state
        // neither pushes a new entry nor clears redo.
        if (_isApplyingReviewHistory || Result?.Summary?.Flows == null)
        {
            return;
        }

        var state = BuildReviewHistoryState(actionLabel);
        // A state equal to the last entry, per ReviewHistoryStateComparer, is not added. This
        // return comes before the redo clear, so an action that changes nothing keeps the redo
        // list.
        if (_undoHistory.Count > 0 && ReviewHistoryStateComparer.Instance.Equals(_undoHistory[^1], state))
        {
            return;
        }

        _undoHistory.Add(state);
        // The list is capped at MaxReviewHistoryStates by dropping the oldest entry first.
        if (_undoHistory.Count > MaxReviewHistoryStates)
        {
            _undoHistory.RemoveAt(0);
        }

        // Any newly recorded action discards the redo branch.
        _redoHistory.Clear();
    }

    /// <summary>
    /// Flattens all blocks of all flows into one list, tagging each with its flow name and its
    /// position in that flow's Blocks list rather than its DisplayOrder. OriginalBlockIndex is
    /// filled from OriginalDisplayOrder. Selection is kept as a flow name and block id, with
    /// Guid.Empty when nothing is selected. Both current and Original values are stored, so a
    /// restore brings back the edits and the baseline they are compared against.
    /// </summary>
    private ReviewHistoryState BuildReviewHistoryState(string actionLabel)
    {
        var flows = Result?.Summary?.Flows ?? new List<FlowReviewItem>();
        return new ReviewHistoryState
        {
            ActionLabel = actionLabel,
            SelectedFlowName = SelectedFlow?.Name ?? string.Empty,
            SelectedBlockId = SelectedBlock?.BuildingBlockId ?? Guid.Empty,
            HasPendingEditsToExport = HasPendingEditsToExport,
            HasExportedCurrentPackage = HasExportedCurrentPackage,
            CurrentWorkflowStage = CurrentWorkflowStage,
            Blocks = flows
                .SelectMany(flow => flow.Blocks.Select((block, index) => new ReviewHistoryBlockState
                {
                    FlowName = flow.Name,
                    BlockIndex = index,
                    OriginalBlockIndex = block.OriginalDisplayOrder,
                    DisplayOrder = block.DisplayOrder,
                    OriginalDisplayOrder = block.OriginalDisplayOrder,
                    BuildingBlockId = block.BuildingBlockId,
                    IsDeleted = block.IsDeleted,
                    OriginalIsDeleted = block.OriginalIsDeleted,
                    IsEdited = block.IsEdited,
                    Title = block.Title,
                    OriginalTitle = block.OriginalTitle,
                    LocatorStrategy = block.LocatorStrategy,
                    OriginalLocatorStrategy = block.OriginalLocatorStrategy,
                    ControlName = block.ControlName,
                    OriginalControlName = block.OriginalControlName,
                    UseGridLocator = block.UseGridLocator,
                    OriginalUseGridLocator = block.OriginalUseGridLocator,
                    GridControlName = block.GridControlName,
                    OriginalGridControlName = block.OriginalGridControlName,
                    GridColumnName = block.GridColumnName,
                    OriginalGridColumnName = block.OriginalGridColumnName,
                    GridColumnIndexValue = block.GridColumnIndexValue,
                    OriginalGridColumnIndexValue = block.OriginalGridColumnIndexValue,
                    GridPrimaryKeyColumn = block.GridPrimaryKeyColumn,
                    OriginalGridPrimaryKeyColumn = block.OriginalGridPrimaryKeyColumn,
                    GridRowMode = block.GridRowMode,
                    OriginalGridRowMode = block.OriginalGridRowMode,
                    GridRowIndexValue = block.GridRowIndexValue,
                    OriginalGridRowIndexValue = block.OriginalGridRowIndexValue,
                    RowSelectionMode = block.RowSelectionMode,
                    OriginalRowSelectionMode = block.OriginalRowSelectionMode,
                    RowIndexValue = block.RowIndexValue,
                    OriginalRowIndexValue = block.OriginalRowIndexValue,
                    VariableName = block.VariableName,
                    OriginalVariableName = block.OriginalVariableName,
                    DropdownIdentifierType = block.DropdownIdentifierType,
                    OriginalDropdownIdentifierType = block.OriginalDropdownIdentifierType,
                    DropdownValue = block.DropdownValue,
                    OriginalDropdownValue = block.OriginalDropdownValue,
                    ActionTypeValue = block.ActionTypeValue,
                    OriginalActionTypeValue = block.OriginalActionTypeValue,
                    TextValue = block.TextValue,
                    OriginalTextValue = block.OriginalTextValue,
                    UrlValue = block.UrlValue,
                    OriginalUrlValue = block.OriginalUrlValue,
                    BrowserValue = block.BrowserValue,
                    OriginalBrowserValue = block.OriginalBrowserValue,
                    UsernameValue = block.UsernameValue,
                    OriginalUsernameValue = block.OriginalUsernameValue,
                    PasswordValue = block.PasswordValue,
                    OriginalPasswordValue = block.OriginalPasswordValue,
                    BooleanValue = block.BooleanValue,
                    OriginalBooleanValue = block.OriginalBooleanValue,
                    PanelStateValue = block.PanelStateValue,
                    OriginalPanelStateValue = block.OriginalPanelStateValue,
                    MenuSelector = block.MenuSelector,
                    OriginalMenuSelector = block.OriginalMenuSelector
                }))
                .ToList()
        };
    }
}
