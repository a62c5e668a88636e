/*
 * Splits a migration result into smaller export results when its assets exceed the workbook
 * capacity that FilesGenerator checks, then gives each part its own file paths. The recursive
 * splitter halves the flow list until each part passes the check, and CreateChunkResult and
 * CreateChunkAssets build each part from the full source. Assets are followed from flowcharts to
 * building blocks, properties and value entities, so a part carries only records reachable from
 * its flows. Items are copied before they are changed, so hierarchy rewiring and per-part paths
 * leave the source result untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RSATMigrationFusion.Generators;
using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Services;

namespace RSATMigrationFusion.Studio.Services;

public sealed partial class MigrationWorkbenchService
{
    /// <summary>
    /// Returns parts in the same order as the input flows: the left half's parts come before the
    /// right half's. A part is accepted when it has no assets or passes the capacity check.
    /// Otherwise it is halved again, so 5 flows split into 2 and 3, and the 3 split into 1 and 2.
    /// </summary>
    private static List<MigrationRunResult> SplitExportChunkRecursive(
        MigrationRunResult source,
        IReadOnlyList<FlowReviewItem> flows)
    {
        var chunk = CreateChunkResult(source, flows);
        if (chunk.Assets is null || FilesGenerator.TryValidateWorkbookCapacity(chunk.Assets, out _))
        {
            return new List<MigrationRunResult> { chunk };
        }

        // A single flow that still exceeds capacity cannot be split further, so the export stops
        // here.
        if (flows.Count <= 1)
        {
            throw new InvalidOperationException(
                $"Flow '{flows[0].Name}' is too large to export in Leapwork's Excel-based package format. Split the RSAT scope or reduce generated content for that flow and try again.");
        }

        var splitAt = flows.Count / 2;
        var leftFlows = flows.Take(splitAt).ToList();
        var rightFlows = flows.Skip(splitAt).ToList();

        var results = SplitExportChunkRecursive(source, leftFlows);
        results.AddRange(SplitExportChunkRecursive(source, rightFlows));
        return results;
    }

    /// <summary>
    /// The name set ignores case, and the same set later filters flowcharts by title. Summary
    /// totals are recomputed from the selected flows only. For flows with 10 and 6 blocks, 2 and 1
    /// of them unmigrated, TotalBlocks is 16, UnmigratedBlocks is 3 and MigratedBlocks is 13.
    /// </summary>
    private static MigrationRunResult CreateChunkResult(MigrationRunResult source, IReadOnlyList<FlowReviewItem> selectedFlows)
    {
        var selectedFlowNames = selectedFlows.Select(flow => flow.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var flowItems = selectedFlows.Select(CloneFlowReviewItem).ToList();

        // The request is cloned so that later path changes for this part do not alter the source
        // request. The zip and temp paths are copied as they are and are renamed later only when
        // there is more than one part.
        return new MigrationRunResult
        {
            Request = CloneRequest(source.Request),
            ZipFilePath = source.ZipFilePath,
            TempFolder = source.TempFolder,
            Summary = new MigrationSummary
            {
                TotalTestCases = flowItems.Count,
                TotalBlocks = flowItems.Sum(flow => flow.TotalBlocks),
                MigratedBlocks = flowItems.Sum(flow => flow.TotalBlocks - flow.UnmigratedBlocks),
                UnmigratedBlocks = flowItems.Sum(flow => flow.UnmigratedBlocks),
                RiskyBlocks = flowItems.Sum(flow => flow.RiskyBlocks),
                ActiveRowSelections = flowItems.Sum(flow => flow.ActiveRowSelections),
                VariableDependencies = flowItems.Sum(flow => flow.VariableDependencies),
                Flows = flowItems
            },
            Logs = new List<string>(source.Logs),
            Assets = source.Assets is null ? null : CreateChunkAssets(source, selectedFlowNames),
            RecorderJsons = source.RecorderJsons
                .Where(item => selectedFlowNames.Contains(item.TestCaseName ?? string.Empty)
                               || selectedFlowNames.Contains(item.TestCaseId ?? string.Empty))
                .ToList()
        };
    }

    /// <summary>
    /// Each filter depends on the ids kept by the previous one, so the order of these steps
    /// matters. Selected flowcharts give building blocks by FlowchartId, building blocks give
    /// properties by ParentBuildingBlockId, and properties give value entities by ValueId.
    /// </summary>
    private static Assets CreateChunkAssets(MigrationRunResult source, ISet<string> selectedFlowNames)
    {
        var sourceAssets = source.Assets!;

        var selectedFlowcharts = sourceAssets.Flowcharts
            .Where(flow => selectedFlowNames.Contains(flow.Title))
            .Select(CloneAssetItem)
            .ToList();
        var selectedFlowchartIds = selectedFlowcharts.Select(flow => flow.Id).ToHashSet();

        var selectedBuildingBlocks = sourceAssets.BuildingBlocks
            .Where(item => selectedFlowchartIds.Contains(item.FlowchartId))
            .Select(CloneAssetItem)
            .ToList();
        var selectedBuildingBlockIds = selectedBuildingBlocks.Select(item => item.Id).ToHashSet();

        var selectedProperties = sourceAssets.FlowProperties
            .Where(item => selectedBuildingBlockIds.Contains(item.ParentBuildingBlockId))
            .Select(CloneAssetItem)
            .ToList();

        var selectedPropertyIds = selectedProperties.Select(item => item.Id).ToHashSet();

        // Value entities belong to this part when one of its properties points at them.
        var selectedValueIds = selectedProperties
            .Where(item => item.ValueId.HasValue)
            .Select(item => item.ValueId!.Value)
            .ToHashSet();

        // Entities are kept only if a property of this part points at them.
        var selectedWebElements = sourceAssets.LWebElementEntities
            .Where(item => selectedValueIds.Contains(item.Id))
            .Select(CloneAssetItem)
            .ToList();
        // Web element infos are matched on the same ids as the kept web element entities.
        var selectedWebElementInfoIds = selectedWebElements.Select(item => item.Id).ToHashSet();

        // Locators and remembered variables are not filtered, so every part receives a full copy
        // of them.
        return new Assets
        {
            FlowTreeHierarchy = CreateChunkHierarchy(sourceAssets.FlowTreeHierarchy, selectedFlowcharts.Select(flow => flow.MetadataId).ToHashSet()),
            Flowcharts = selectedFlowcharts,
            Locators = new List<string>(sourceAssets.Locators),
            BuildingBlocks = selectedBuildingBlocks,
            FlowProperties = selectedProperties,
            LTextEntities = sourceAssets.LTextEntities
                .Where(item => selectedValueIds.Contains(item.Id))
                .Select(CloneAssetItem)
                .ToList(),
            LBooleanEntities = sourceAssets.LBooleanEntities
                .Where(item => selectedValueIds.Contains(item.Id))
                .Select(CloneAssetItem)
                .ToList(),
            LNumberEntities = sourceAssets.LNumberEntities
                .Where(item => selectedValueIds.Contains(item.Id))
                .Select(CloneAssetItem)
                .ToList(),
            LWebElementEntities = selectedWebElements,
            WebElementInfos = sourceAssets.WebElementInfos
                .Where(item => item.Id != Guid.Empty && selectedWebElementInfoIds.Contains(item.Id))
                .Select(CloneAssetItem)
                .ToList(),
            FlowPropertyConnections = sourceAssets.FlowPropertyConnections
                .Where(item => selectedPropertyIds.Contains(item.OutputFlowPropertyId)
                               && selectedPropertyIds.Contains(item.InputFlowPropertyId))
                .Select(CloneAssetItem)
                .ToList(),
            RememberedVariables = new Dictionary<string, Guid>(sourceAssets.RememberedVariables)
        };
    }

    /// <summary>
    /// The output keeps only the tree items whose MetadataId belongs to a selected flowchart, plus
    /// all of their ancestors. Items stay in source order, and sibling links are rebuilt for the
    /// reduced tree. ToDictionary throws if two source items share an Id.
    /// </summary>
    private static List<FlowTreeHierarchyItem> CreateChunkHierarchy(
        IReadOnlyList<FlowTreeHierarchyItem> sourceItems,
        ISet<Guid> selectedMetadataIds)
    {
        var sourceById = sourceItems.ToDictionary(item => item.Id);
        var includedIds = sourceItems
            .Where(item => selectedMetadataIds.Contains(item.MetadataId))
            .Select(item => item.Id)
            .ToHashSet();

        // The loop runs over a snapshot because adding ancestors changes includedIds, and changing
        // a HashSet while enumerating it throws.
        foreach (var itemId in includedIds.ToList())
        {
            AddAncestorHierarchyItemIds(itemId, sourceById, includedIds);
        }

        var sourceOrder = sourceItems
            .Select((item, index) => new { item.Id, index })
            .ToDictionary(x => x.Id, x => x.index);

        var chunkItems = sourceItems
            .Where(item => includedIds.Contains(item.Id))
            .Select(CloneAssetItem)
            .ToList();

        // Rebuilds each parent's sibling chain from source order so that links skip excluded
        // items. If siblings A, B and C are under one parent and B is excluded, C's
        // PreviousSiblingId becomes A. Root items are grouped together under a null parent. Only
        // the clones are changed.
        foreach (var group in chunkItems.GroupBy(item => item.ParentId))
        {
            FlowTreeHierarchyItem? previous = null;
            foreach (var item in group.OrderBy(item => sourceOrder[item.Id]))
            {
                item.PreviousSiblingId = previous?.Id;
                previous = item;
            }
        }

        return chunkItems;
    }

    /// <summary>
    /// Climbs the ParentId chain and stops when a parent is missing or already included. The stop
    /// loses nothing, because an included parent either walks upward in its own loop pass or was
    /// added by a walk that is still climbing. It also ends the climb if the chain loops back on
    /// itself.
    /// </summary>
    private static void AddAncestorHierarchyItemIds(
        Guid itemId,
        IReadOnlyDictionary<Guid, FlowTreeHierarchyItem> sourceById,
        ISet<Guid> includedIds)
    {
        if (!sourceById.TryGetValue(itemId, out var item))
        {
            return;
        }

        var parentId = item.ParentId;
        while (parentId.HasValue)
        {
            var currentParentId = parentId.Value;
            if (!sourceById.TryGetValue(currentParentId, out var parent) || !includedIds.Add(parent.Id))
            {
                break;
            }

            parentId = parent.ParentId;
        }
    }

    /// <summary>
    /// Does nothing for a single part. For more parts, the 1-based part number is added to the
    /// paths. Index 1 with "out/migrated.zip" gives "out/migrated-part-2.zip", and the temp folder
    /// becomes "&lt;temp&gt;/part-2". Missing pieces fall back to the system temp path, "migrated"
    /// and ".zip". The request copy is updated to the same paths.
    /// </summary>
    private static void ApplyChunkArtifacts(MigrationRunResult result, int index, int totalChunks)
    {
        if (totalChunks <= 1)
        {
            return;
        }

        var chunkNumber = index + 1;
        var baseTempFolder = string.IsNullOrWhiteSpace(result.TempFolder)
            ? Path.Combine(Path.GetTempPath(), "RSATMigrationFusion", "temp")
            : result.TempFolder;
        result.TempFolder = Path.Combine(baseTempFolder, $"part-{chunkNumber}");
        result.Request.TempFolder = result.TempFolder;

        var baseZipPath = string.IsNullOrWhiteSpace(result.ZipFilePath)
            ? Path.Combine(Path.GetTempPath(), "RSATMigrationFusion", "migrated.zip")
            : result.ZipFilePath;
        var zipDirectory = Path.GetDirectoryName(baseZipPath);
        if (string.IsNullOrWhiteSpace(zipDirectory))
        {
            zipDirectory = Path.GetTempPath();
        }

        var zipFileName = Path.GetFileNameWithoutExtension(baseZipPath);
        if (string.IsNullOrWhiteSpace(zipFileName))
        {
            zipFileName = "migrated";
        }

        var zipExtension = Path.GetExtension(baseZipPath);
        if (string.IsNullOrWhiteSpace(zipExtension))
        {
            zipExtension = ".zip";
        }

        result.ZipFilePath = Path.Combine(zipDirectory, $"{zipFileName}-part-{chunkNumber}{zipExtension}");
        result.Request.ZipFilePath = result.ZipFilePath;
    }

    /// <summary>
    /// Copies the fields one level deep, so the chunk's path changes stay on its own request.
    /// </summary>
    private static MigrationRequest CloneRequest(MigrationRequest request)
    {
        return new MigrationRequest
        {
            InputFolder = request.InputFolder,
            ZipFilePath = request.ZipFilePath,
            D365Url = request.D365Url,
            TempFolder = request.TempFolder,
            ControllerUrl = request.ControllerUrl,
            ApiKey = request.ApiKey,
            TeamId = request.TeamId,
            TargetFolder = request.TargetFolder,
            ControllerTimeoutSeconds = request.ControllerTimeoutSeconds,
            NoLocal = request.NoLocal
        };
    }

    /// <summary>
    /// Dependencies are rebuilt as new objects. Blocks and SuppressedSteps are new lists that hold
    /// the same element instances.
    /// </summary>
    private static FlowReviewItem CloneFlowReviewItem(FlowReviewItem flow)
    {
        return new FlowReviewItem
        {
            Name = flow.Name,
            TotalBlocks = flow.TotalBlocks,
            UnmigratedBlocks = flow.UnmigratedBlocks,
            RiskyBlocks = flow.RiskyBlocks,
            ActiveRowSelections = flow.ActiveRowSelections,
            VariableDependencies = flow.VariableDependencies,
            Dependencies = flow.Dependencies.Select(dependency => new DependencyReviewItem
            {
                VariableName = dependency.VariableName,
                ProducerTestCaseId = dependency.ProducerTestCaseId,
                ProducerFlowName = dependency.ProducerFlowName,
                ConsumerFlowName = dependency.ConsumerFlowName,
                ConsumerStepId = dependency.ConsumerStepId,
                ConsumerStepDescription = dependency.ConsumerStepDescription
            }).ToList(),
            Blocks = flow.Blocks.ToList(),
            SuppressedSteps = flow.SuppressedSteps.ToList()
        };
    }

    /// <summary>
    /// Calls object.MemberwiseClone through reflection, so the copy is shallow and nested reference
    /// members stay shared with the source.
    /// </summary>
    private static T CloneAssetItem<T>(T source) where T : class
    {
        return (T)typeof(object)
            .GetMethod(nameof(MemberwiseClone), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(source, null)!;
    }

    /// <summary>
    /// Checks first the block at OriginalBlockIndex, or at BlockIndex when that is negative. For
    /// example, an OriginalBlockIndex of -1 with a BlockIndex of 3 tries position 3 first. That
    /// block is taken if it is unused and matches. Otherwise the first unused matching block in
    /// list order is returned, or null if there is none.
    /// </summary>
    private static BlockReviewItem? FindTargetBlockForSnapshot(
        FlowReviewItem targetFlow,
        BlockReviewSnapshot snapshot,
        ISet<Guid> usedBlockIds)
    {
        var preferredIndex = snapshot.OriginalBlockIndex >= 0 ? snapshot.OriginalBlockIndex : snapshot.BlockIndex;
        if (preferredIndex >= 0 && preferredIndex < targetFlow.Blocks.Count)
        {
            var preferred = targetFlow.Blocks[preferredIndex];
            if (!usedBlockIds.Contains(preferred.BuildingBlockId) && IsSnapshotMatch(preferred, snapshot))
            {
                return preferred;
            }
        }

        return targetFlow.Blocks.FirstOrDefault(block =>
            !usedBlockIds.Contains(block.BuildingBlockId) && IsSnapshotMatch(block, snapshot));
    }
}
