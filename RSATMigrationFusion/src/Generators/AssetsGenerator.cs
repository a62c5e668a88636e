/*
 * Turns recorded RSAT test cases into one merged Assets model of flows, plus one recorder JSON per
 * successful test case. Generate processes test cases in parallel, each into its own Assets,
 * D365StepsJSON and grid context, then merges the results one by one in input order. For each test
 * case it builds a flow with a start block and a login block. It then makes one handler dispatch
 * per non-noise step, keyed on action type plus command, and ends with a pass block and a chain of
 * header property connections. Around each dispatch, two passes remember which grid a form last
 * used, so later checkbox validations with no list context can be tied to that grid's row.
 * DeveloperTraceRegistry is a process-wide, lock-guarded map from block id to source-step details,
 * emptied at the start of each Generate call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Objects.BuildingBlocks;
using RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;
using RSATMigrationFusion.Generators.Handlers.FusionHandlers;
using RSATMigrationFusion.Generators.Handlers;
using RSATMigrationFusion.Services;

namespace RSATMigrationFusion.Generators
{
    public static class AssetsGenerator
    {
        /// <summary>
        /// Failures are kept to one test case: a thrown exception is logged and that case
        /// contributes neither assets nor a recorder JSON, so the returned list can be shorter than
        /// testCases and its positions need not match.
        /// </summary>
        public static (Assets assets, List<RecorderJson> recorderJsons) Generate(List<RsatTestCase> testCases, string d365Url, string tempFolder)
        {
            // The registry is static and outlives each call, so clearing here removes traces left
            // by any earlier run.
            DeveloperTraceRegistry.Clear();
            // The second argument fills both {1} slots, so 3 cases give plural "flows" and "test
            // cases" while 1 case gives neither plural.
            NLogger.Logger.Info("Creating Leapwork flow{1} for {0} test case{1}.", testCases.Count, testCases.Count > 1 ? "s" : string.Empty);
            var assets = new Assets();

            var recorderJsons = new List<RecorderJson>();
            // Each worker writes only its own slot, so no lock is needed, and reading the array
            // afterwards keeps the output in input order whatever order the workers finish in.
            var testCaseResults = new TestCaseGenerationResult[testCases.Count];

            Parallel.For(0, testCases.Count, index =>
            {
                var testCase = testCases[index];
                try
                {
                    testCaseResults[index] = ProcessTestCase(testCase, d365Url, tempFolder);
                }
                catch (Exception ex)
                {
                    NLogger.Logger.Error(ex, "Failed processing test case '{TestCaseId}'. Continuing with next.", testCase.TestCaseId);
                }
            });

            // A null slot means that case threw; merging runs sequentially because MergeAssets
            // mutates the shared target.
            foreach (var result in testCaseResults)
            {
                if (result == null)
                    continue;

                MergeAssets(assets, result.Assets);
                recorderJsons.Add(result.RecorderJson);
            }

            return (assets, recorderJsons);
        }

        /// <summary>
        /// Builds everything in a fresh Assets and context, which lets Generate run calls in
        /// parallel and keeps grid anchors from carrying over between test cases.
        /// </summary>
        private static TestCaseGenerationResult ProcessTestCase(RsatTestCase testCase, string d365Url, string tempFolder)
        {
            var assets = new Assets();
            var d365Json = new D365StepsJSON();
            var context = new TestCaseContext();

            var flow = CreateFlow(testCase, testCase.TestSuiteTitle, assets);
            NLogger.Logger.Info("Creating flow '{FlowId}'.", testCase.TestCaseId);

            // An empty step list gives the login block an empty form name.
            var initialForm = testCase.Steps.FirstOrDefault()?.FormName ?? string.Empty;
            D365LoginBlock.Create(flow.Id, d365Url, initialForm, assets);

            foreach (var step in testCase.Steps)
            {
                HandleStep(step, flow.Id, d365Url, tempFolder, assets, d365Json, context);
            }

            // The pass block follows all step blocks, and the property chain is built last so it
            // covers every header property of this test case and only those, since this Assets
            // holds just this flow.
            PassBuildingBlock.Create(flow.Id, assets);
            CreateGreenFlowPropertyConnections(assets);
            return new TestCaseGenerationResult
            {
                Assets = assets,
                RecorderJson = new RecorderJson
                {
                    TestCaseId = testCase.TestCaseId,
                    TestCaseName = testCase.TestCaseName,
                    TestCaseJson = d365Json
                }
            };
        }

        /// <summary>
        /// Recorder-noise steps are dropped before any context work, so they neither produce blocks
        /// nor update grid anchors.
        /// </summary>
        private static void HandleStep(RsatTestCaseStep step, Guid flowId, string d365Url, string tempFolder, Assets assets, D365StepsJSON d365Json, TestCaseContext context)
        {
            if (step.IsRecorderNoise)
                return;

            // Inference must run before dispatch so the validation handler can read the inferred
            // grid fields set on the step.
            TryInferValidationGridContext(step, context);
            // C# concatenation treats a null part as empty, so a case matches when one part is
            // empty and the other equals the label, or when both join to it exactly; matching is
            // case-sensitive. Example: action null and command "Click" give "Click".
            var handlerKey = step.UserActionType + step.CommandName;

            switch (handlerKey)
            {
                case ("Click"):
                case ("TabShown"):
                case ("ExecuteHyperlink"):
                    FusionClickHandler.HandleClick(flowId, step, d365Url, tempFolder, assets, d365Json, false);
                    break;
                case ("MarkActiveRow"):
                    FusionActiveRowHandler.HandleActiveRow(flowId, step, d365Url, tempFolder, assets, d365Json);
                    break;
                case ("ChangeSelectedIndexInCache"):
                    FusionGridSelectRowHandler.HandleRowSelection(flowId, step, d365Url, tempFolder, assets, d365Json);
                    break;
                case ("ChangeSelectedIndex"):
                    FusionGridSelectRowHandler.HandleRowSelection(flowId, step, d365Url, tempFolder, assets, d365Json);
                    break;
                case ("RequestPopup"):
                    // Descriptions that start with "Click" after trimming go to the click handler;
                    // any other popup is handled as a dropdown.
                    if (IsClickAction(step.Description))
                        FusionClickHandler.HandleClick(flowId, step, d365Url, tempFolder, assets, d365Json, false);
                    else
                        FusionDropdownHandler.HandleDropdown(flowId, step, d365Url, tempFolder, assets, d365Json);
                    break;
                case ("ExpandedChanged"):
                    FusionExpandedChangedHandler.HandleExpandedChanged(flowId, step, d365Url, tempFolder, assets, d365Json);
                    break;
                case ("DisplayMenu"):
                    // A false return from the menu handler leads to a NOT MIGRATED comment block
                    // holding the step's description and value.
                    if (!FusionMenuHandler.HandleDisplayMenu(flowId, step, d365Url, tempFolder, assets, d365Json))
                    {
                        CommentHandler.HandleComment(flowId, "NOT MIGRATED: " + step.Description + " " + step.Value, assets);
                    }
                    break;
                case ("Validation"):
                    FusionValidationHandler.HandleValidation(flowId, step, d365Url, tempFolder, assets, d365Json);
                    break;
                case ("Input"):
                    FusionInputHandler.HandleInput(flowId, step, d365Url, tempFolder, assets, d365Json);
                    break;
                case ("RequestClose"):
                    // Same comment-block fallback as DisplayMenu when the close handler returns
                    // false.
                    if (!FusionCloseHandler.HandleRequestClose(flowId, step, d365Url, tempFolder, assets, d365Json))
                    {
                        CommentHandler.HandleComment(flowId, "NOT MIGRATED: " + step.Description + " " + step.Value, assets);
                    }
                    break;
                case ("ApplyFilterForTaskRecorder"):
                case ("GetFilters"):
                case ("ApplyFiltersForTaskRecorder"):
                case ("SetSortsForTaskRecorder"):
                    FusionFilterHandler.HandleFilters(flowId, step, d365Url, tempFolder, assets, d365Json);
                    break;
                case ("ResetFilterCollectionForTaskRecorder"):
                    FusionFilterResetHandler.HandleReset(flowId, step, assets, d365Json);
                    break;
                case ("ActivateTab"):
                    FusionActivateTabHandler.HandleActivateTab(flowId, step, d365Url, tempFolder, assets, d365Json);
                    break;
                case ("ExecuteShortcuts"):
                    FusionShortcutHandler.HandleShortcuts(flowId, step, d365Url, tempFolder, assets, d365Json);
                    break;
                case ("NavigationAction"):
                    FusionNavigationHandler.HandleNavigation(flowId, step, assets, d365Json);
                    break;
                case ("OpenGridView"):
                    // Looks at the action before the most recent one in d365Json. An exact,
                    // case-sensitive match on QuickFilterControl turns this step into a row
                    // selection with an empty value. Otherwise, including when there are fewer
                    // than two actions, it becomes a back-button click.
                    var previousActionIsQuickFilter = false;
                    if (d365Json.Actions.Count >= 2)
                    {
                        previousActionIsQuickFilter = d365Json.Actions[d365Json.Actions.Count - 2].Locator.ControlName == "QuickFilterControl";
                    }

                    if (previousActionIsQuickFilter)
                    {
                        FusionGridSelectRowHandler.AddRowSelectionBlock(step, flowId, assets, d365Json, "");
                    }
                    else
                    {
                        FusionClickHandler.HandleBackButton(flowId, step, d365Url, tempFolder, assets, d365Json, false);
                    }
                    break;
                case ("FrameOptionValueChanged"):
                    FusionFrameOptionHandler.HandleFrameOptionValueChanged(flowId, step, assets, d365Json);
                    break;
                case ("SetMarkAllRecordsMode"):
                    FusionGridMarkAllHandler.HandleMarkAll(flowId, step, assets, d365Json);
                    break;
                case ("Output"):
                    FusionSetGetVariableHandler.HandleSetVariable(flowId, step, assets, d365Json);
                    break;
                // ResolveChanges produces neither a block nor a comment.
                case ("ResolveChanges"):
                    break;
                default:
                    // Any key not listed above is kept in the flow as a comment block rather than
                    // dropped.
                    CommentHandler.HandleComment(flowId, "NOT MIGRATED: " + step.Description + " " + step.Value, assets);
                    break;
            }

            // Tracking runs after dispatch, so this step's grid state only affects later steps.
            TrackValidationGridContext(step, context);
        }

        /// <summary>
        /// This is a prefix test, so "Clicked" also counts; null or whitespace gives false.
        /// </summary>
        private static bool IsClickAction(string? description)
        {
            return !string.IsNullOrWhiteSpace(description) &&
                   description.Trim().StartsWith("Click", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Applies only to a Validation step on a CheckBox with no list context whose form already
        /// has an anchor with a grid name. It also needs either earlier explicit grid use on that
        /// anchor or a MarkActiveRow on the step just before. Example: anchor {LineGrid, row 3}
        /// plus previous command MarkActiveRow gives the step grid LineGrid, row 3.
        /// </summary>
        private static void TryInferValidationGridContext(RsatTestCaseStep step, TestCaseContext context)
        {
            if (!string.Equals(step.UserActionType, "Validation", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(step.ControlType, "CheckBox", StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrWhiteSpace(step.ListContext) ||
                string.IsNullOrWhiteSpace(step.FormId) ||
                !context.ValidationGridAnchorsByForm.TryGetValue(step.FormId, out var anchor) ||
                string.IsNullOrWhiteSpace(anchor.GridControlName))
            {
                return;
            }

            if (!anchor.HasExplicitGridInteraction && !string.Equals(step.PreviousStepCommandName, "MarkActiveRow", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            step.UseInferredGridContext = true;
            step.InferredGridControlName = anchor.GridControlName;
            // This may be -1 when no row was ever selected on this anchor.
            step.InferredGridRowIndex = anchor.RowIndex;
            // Setting the flag lets later checkbox validations on the same form infer the grid
            // without a fresh MarkActiveRow.
            anchor.HasExplicitGridInteraction = true;
        }

        /// <summary>
        /// Only steps that carry a form id and whose list context contains "Grid", ignoring case,
        /// update anchors.
        /// </summary>
        private static void TrackValidationGridContext(RsatTestCaseStep step, TestCaseContext context)
        {
            if (string.IsNullOrWhiteSpace(step.ListContext) ||
                !step.ListContext.Contains("Grid", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(step.FormId))
            {
                return;
            }

            // A missing anchor, or a different grid on the same form, starts a fresh anchor with
            // row -1 and no explicit interaction, replacing the old one.
            if (!context.ValidationGridAnchorsByForm.TryGetValue(step.FormId, out var anchor) ||
                !string.Equals(step.ListContext, anchor.GridControlName, StringComparison.OrdinalIgnoreCase))
            {
                anchor = new ValidationGridAnchor
                {
                    GridControlName = step.ListContext!,
                    RowIndex = -1,
                    HasExplicitGridInteraction = false
                };

                context.ValidationGridAnchorsByForm[step.FormId] = anchor;
            }

            // Only positive row indexes are stored, so 0 is ignored. MarkActiveRow turns an unset
            // or zero row into -1 but keeps a positive one; for example, row 3 followed by
            // MarkActiveRow stays 3.
            if (step.HasExplicitGridRowSelection && step.GridActionRowIndex > 0)
            {
                anchor.RowIndex = step.GridActionRowIndex;
            }
            else if (string.Equals(step.CommandName, "MarkActiveRow", StringComparison.OrdinalIgnoreCase) &&
                     anchor.RowIndex <= 0)
            {
                anchor.RowIndex = -1;
            }

            // Once set, the flag stays true until the anchor is replaced because a different grid
            // was seen.
            if (IsExplicitGridDataInteraction(step))
            {
                anchor.HasExplicitGridInteraction = true;
            }
        }

        /// <summary>
        /// With no action type, only a RequestPopup command counts. Otherwise an Input, Output or
        /// Validation action, or a RequestPopup command, counts. All comparisons ignore case.
        /// </summary>
        private static bool IsExplicitGridDataInteraction(RsatTestCaseStep step)
        {
            if (string.IsNullOrWhiteSpace(step.UserActionType))
            {
                return string.Equals(step.CommandName, "RequestPopup", StringComparison.OrdinalIgnoreCase);
            }

            return string.Equals(step.UserActionType, "Input", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(step.UserActionType, "Output", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(step.UserActionType, "Validation", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(step.CommandName, "RequestPopup", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Registers the flow in the tree under a folder titled folderTitle, creates the Flowchart
        /// linked through the entry's MetadataId, and adds its start block first.
        /// </summary>
        private static Flowchart CreateFlow(RsatTestCase testCase, string folderTitle, Assets assets)
        {
            // This value is used only when folderTitle is empty: a fresh random Guid that no
            // folder built here carries, so the flow has no folder parent in this Assets.
            var parentFolderId = Guid.NewGuid();

            if (!string.IsNullOrEmpty(folderTitle))
            {
                // Check if flow folder already exists
                var flowfolder = assets.FlowTreeHierarchy.FirstOrDefault(f =>
                    f.Type == FlowTreeHierarchyItemType.Folder && f.Title == folderTitle
                );

                // The title match here is case-sensitive, while MergeAssets folds folders ignoring
                // case. Because ProcessTestCase passes a new Assets, a folder is created for each
                // test case and folded together later in MergeAssets.
                if (flowfolder == null)
                {
                    flowfolder = new FlowTreeHierarchyItem
                    {
                        Title = folderTitle,
                        Description = "",
                        Type = FlowTreeHierarchyItemType.Folder,
                        ParentId = Guid.NewGuid()
                    };

                    assets.FlowTreeHierarchy.Add(flowfolder);
                }

                parentFolderId = flowfolder.Id;
            }

            // A null TestCaseName falls back to the id; an empty name is kept as it is.
            var flowEntry = new FlowTreeHierarchyItem
            {
                Title = testCase.TestCaseName ?? testCase.TestCaseId,
                Description = "",
                Type = FlowTreeHierarchyItemType.Flow,
                ParentId = parentFolderId
            };

            assets.FlowTreeHierarchy.Add(flowEntry);

            var flow = new Flowchart(testCase.TestCaseName ?? testCase.TestCaseId, flowEntry.MetadataId);
            assets.Flowcharts.Add(flow);
            StartBuildingBlock.Create(flow.Id, assets);

            return flow;
        }

        /// <summary>
        /// Chains every header flow property in the order it was added, output of one to input of
        /// the next; properties on LoadVariable blocks are left out of the chain. Example: four
        /// properties A, B, C, D give A to B, B to C, C to D. With fewer than two there is nothing
        /// to connect.
        /// </summary>
        private static void CreateGreenFlowPropertyConnections(Assets assets)
        {
            // The LoadVariable block ids go into a hash set so each property's parent check is a
            // constant-time lookup.
            var loadVariableBlockIds = assets.BuildingBlocks
                .Where(block => block.Type == BuildingBlockType.LoadVariable)
                .Select(block => block.Id)
                .ToHashSet();

            // The order comes straight from FlowProperties, so the chain follows the order in
            // which handlers added properties.
            var orderedProperties = assets.FlowProperties
                .Where(f =>
                    f.Type == FlowPropertyType.Header &&
                    !loadVariableBlockIds.Contains(f.ParentBuildingBlockId))
                .ToArray();

            if (orderedProperties.Length < 2)
                return;

            for (var i = 0; i < orderedProperties.Length - 1; i++)
            {
                var connection = new FlowPropertyConnection
                {
                    OutputFlowPropertyId = orderedProperties[i].Id,
                    InputFlowPropertyId = orderedProperties[i + 1].Id
                };

                assets.FlowPropertyConnections.Add(connection);
            }
        }

        /// <summary>
        /// Folders are folded into target by title, ignoring case, and flows are re-parented
        /// through folderIdMap; every other collection is appended as is. Example: two test cases
        /// in suite "Sales" each bring a folder with its own Id. The first is added, the second
        /// maps to it, and both flows end up under one folder.
        /// </summary>
        private static void MergeAssets(Assets target, Assets source)
        {
            var folderIdMap = new Dictionary<Guid, Guid>();

            foreach (var folder in source.FlowTreeHierarchy.Where(item => item.Type == FlowTreeHierarchyItemType.Folder))
            {
                var existingFolder = target.FlowTreeHierarchy.FirstOrDefault(item =>
                    item.Type == FlowTreeHierarchyItemType.Folder &&
                    string.Equals(item.Title, folder.Title, StringComparison.OrdinalIgnoreCase));

                if (existingFolder == null)
                {
                    target.FlowTreeHierarchy.Add(folder);
                    // Mapping a newly added folder to itself lets the flow loop below treat new
                    // and existing folders the same way.
                    folderIdMap[folder.Id] = folder.Id;
                }
                else
                {
                    folderIdMap[folder.Id] = existingFolder.Id;
                }
            }

            foreach (var flowItem in source.FlowTreeHierarchy.Where(flowItem => flowItem.Type != FlowTreeHierarchyItemType.Folder))
            {
                // ParentId is nullable, and items whose parent is not a source folder keep their
                // ParentId. The source item itself is changed and then shared with target.
                if (flowItem.ParentId is Guid parentId && folderIdMap.TryGetValue(parentId, out var mappedParentId))
                {
                    flowItem.ParentId = mappedParentId;
                }

                target.FlowTreeHierarchy.Add(flowItem);
            }
            target.Flowcharts.AddRange(source.Flowcharts);
            target.Locators.AddRange(source.Locators);
            target.BuildingBlocks.AddRange(source.BuildingBlocks);
            target.FlowProperties.AddRange(source.FlowProperties);
            target.LTextEntities.AddRange(source.LTextEntities);
            target.LBooleanEntities.AddRange(source.LBooleanEntities);
            target.LNumberEntities.AddRange(source.LNumberEntities);
            target.LWebElementEntities.AddRange(source.LWebElementEntities);
            target.WebElementInfos.AddRange(source.WebElementInfos);
            target.FlowPropertyConnections.AddRange(source.FlowPropertyConnections);

            // The first writer wins: since merging follows input order, the earlier test case's
            // value is kept for a repeated key.
            foreach (var rememberedVariable in source.RememberedVariables)
            {
                if (!target.RememberedVariables.ContainsKey(rememberedVariable.Key))
                {
                    target.RememberedVariables[rememberedVariable.Key] = rememberedVariable.Value;
                }
            }
        }

        /// <summary>
        /// Holds, per form, the last grid seen and its row; RowIndex -1 means no usable row.
        /// </summary>
        private sealed class ValidationGridAnchor
        {
            public string GridControlName { get; set; }

            public int RowIndex { get; set; }

            public bool HasExplicitGridInteraction { get; set; }
        }

        private sealed class TestCaseContext
        {
            /// <summary>
            /// Anchors are keyed by FormId, ignoring case, and each test case gets its own
            /// instance.
            /// </summary>
            public Dictionary<string, ValidationGridAnchor> ValidationGridAnchorsByForm { get; } = new(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// In Generate, a null slot stands for a failed case; ProcessTestCase always fills both
        /// properties.
        /// </summary>
        private sealed class TestCaseGenerationResult
        {
            public Assets Assets { get; init; } = new();

            public RecorderJson RecorderJson { get; init; } = new();
        }
    }

    /// <summary>
    /// Every access takes SyncRoot because Generate runs test cases in parallel against this single
    /// static dictionary.
    /// </summary>
    internal static class DeveloperTraceRegistry
    {
        private static readonly object SyncRoot = new();
        private static readonly Dictionary<Guid, DeveloperTraceInfo> Traces = new();

        internal static void Clear()
        {
            lock (SyncRoot)
            {
                Traces.Clear();
            }
        }

        internal static void Record(Guid blockId, DeveloperTraceInfo trace)
        {
            lock (SyncRoot)
            {
                // A later record for the same block id replaces the earlier one.
                Traces[blockId] = trace;
            }
        }

        internal static void RecordFromStep(Guid blockId, RsatTestCaseStep step, string sourceHandler, string creationPath)
        {
            // Null strings from the step become empty strings; the suppression fields and the
            // noise flag are copied as they are.
            Record(blockId, new DeveloperTraceInfo
            {
                SourceStepId = step.Id,
                SourceCommand = step.CommandName ?? string.Empty,
                SourceHandler = sourceHandler,
                CreationPath = creationPath,
                StepDescription = step.Description ?? string.Empty,
                GeneratedActionSignature = step.GeneratedActionSignature ?? string.Empty,
                IsRecorderNoise = step.IsRecorderNoise,
                SuppressionSource = step.SuppressionSource,
                SuppressionReason = step.SuppressionReason,
                SuppressionConfidence = step.SuppressionConfidence
            });
        }

        internal static bool TryGet(Guid blockId, out DeveloperTraceInfo trace)
        {
            lock (SyncRoot)
            {
                if (Traces.TryGetValue(blockId, out var existing))
                {
                    trace = existing;
                    return true;
                }
            }

            // On a miss the out parameter is set outside the lock, so it is assigned on every
            // path.
            trace = null;
            return false;
        }
    }
}
