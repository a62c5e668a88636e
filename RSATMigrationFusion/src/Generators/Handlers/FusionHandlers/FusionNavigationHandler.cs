/*
 * Converts an RSAT navigation step that follows a grid filter or a row selection into Fusion click
 * actions on a grid row. HandleNavigation first asks IsFilteredGridNavigation whether the step
 * qualifies, and that check excludes lookup pop-ups through IsLookupPopupNavigation. For steps
 * that don't qualify it returns false and emits nothing. A qualifying step produces either a
 * single click on an explicit row index, or a row-selection block followed by a click on the
 * active row. Each block is added to assets and mirrored into stepsJson.Actions in the same order.
 */
using Newtonsoft.Json;
using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;
using System;

namespace RSATMigrationFusion.Generators.Handlers.FusionHandlers
{
    internal static class FusionNavigationHandler
    {
        private const string HyperlinkActionControlName = "hyperlink_click";

        private const string CommandApplyFilter = "ApplyFilterForTaskRecorder";
        private const string CommandApplyFilters = "ApplyFiltersForTaskRecorder";
        private const string CommandChangeSelectedIndexInCache = "ChangeSelectedIndexInCache";
        private const string CommandOpenGridView = "OpenGridView";

        private const string LookupKeyword = "Lookup";
        private const string SysLookupKeyword = "SysLookup";

        private const string GridListContext = "Grid";
        private const string GridControlName = "Grid";

        private const string SelectorQueryType = "SELECTOR";
        private const string LocatorTypeAny = "Any";
        private const string TagNameDiv = "div";
        private const string BrowserClickAction = "Click";
        private const string BrowserRowSelectionAction = "RowSelection";
        private const string GridStrategy = "index";

        /// <summary>
        /// Returns true only after emitting at least the click block. A false result leaves assets
        /// and stepsJson untouched.
        /// </summary>
        internal static bool HandleNavigation(
            Guid flowchartId,
            RsatTestCaseStep step,
            Assets assets,
            D365StepsJSON stepsJson)
        {
            if (!IsFilteredGridNavigation(step))
            {
                return false;
            }

            var controlName = string.IsNullOrWhiteSpace(step.ControlName)
                ? GridControlName
                : step.ControlName;

            // The block title falls back to "Click Selected Row" for a blank description, while
            // the JSON step below keeps the raw description, or empty when it is null.
            var title = string.IsNullOrWhiteSpace(step.Description)
                ? "Click Selected Row"
                : step.Description;

            // A preceding ChangeSelectedIndexInCache means the recording already picked a row, so
            // its GridActionRowIndex is used directly. After ApplyFilter or ApplyFilters no row
            // index is known.
            var hasExplicitSelectedRow = string.Equals(
                step.PreviousStepCommandName,
                CommandChangeSelectedIndexInCache,
                StringComparison.Ordinal);

            // When no row is known, a Select Row block is created first, so it precedes the click
            // in both assets and stepsJson.
            if (!hasExplicitSelectedRow)
            {
                var selectLocator = new FusionLocator
                {
                    ControlName = controlName,
                    Id = string.Empty,
                    LocatorStrategy = $"[data-dyn-controlname=\"{controlName}\"]",
                    QueryType = SelectorQueryType,
                    Type = LocatorTypeAny,
                    TagName = TagNameDiv,
                    Xpath = string.Empty,
                    BrowserAction = BrowserRowSelectionAction,
                    Grid = new GridLocator
                    {
                        RowIndex = -1,
                        Strategy = GridStrategy,
                        ControlName = GridControlName,
                        IsMarkActiveRow = true
                    }
                };

                var selectLocatorJson = JsonConvert.SerializeObject(selectLocator, Formatting.None);
                var selectBlock = SetD365SelectRowBlock.Create(flowchartId, "Select Row", selectLocatorJson, assets, string.Empty);
                // Records the select block's id with its source step and call path. On this path
                // only the select block is recorded, not the click.
                DeveloperTraceRegistry.RecordFromStep(
                    selectBlock.Id,
                    step,
                    "FusionNavigationHandler",
                    "AssetsGenerator.HandleStep -> case \"NavigationAction\" -> FusionNavigationHandler.HandleNavigation -> SetD365SelectRowBlock.Create");

                stepsJson.Actions.Add(new JSONStep
                {
                    Description = "Select Row",
                    Locator = selectLocator,
                    ActionType = selectLocator.BrowserAction
                });
            }

            // The click targets the hyperlink_click control with an empty selector, leaving the
            // row choice to the Grid settings. Example: after ChangeSelectedIndexInCache with
            // GridActionRowIndex 3, RowIndex is 3 and IsMarkActiveRow is false. After
            // ApplyFilters, RowIndex is -1 and IsMarkActiveRow is true.
            var clickLocator = new FusionLocator
            {
                ControlName = HyperlinkActionControlName,
                Id = string.Empty,
                LocatorStrategy = string.Empty,
                QueryType = SelectorQueryType,
                Type = LocatorTypeAny,
                TagName = TagNameDiv,
                Xpath = string.Empty,
                BrowserAction = BrowserClickAction,
                IsRsatMigration = true,
                Grid = new GridLocator
                {
                    RowIndex = hasExplicitSelectedRow
                        ? step.GridActionRowIndex
                        : -1,
                    Strategy = GridStrategy,
                    ControlName = GridControlName,
                    IsMarkActiveRow = !hasExplicitSelectedRow
                }
            };

            var clickLocatorJson = JsonConvert.SerializeObject(clickLocator, Formatting.None);
            D365ClickBuildingBlock.Create(flowchartId, title, clickLocatorJson, assets);

            stepsJson.Actions.Add(new JSONStep
            {
                Description = step.Description ?? string.Empty,
                Locator = clickLocator,
                ActionType = clickLocator.BrowserAction
            });

            return true;
        }

        private static bool IsFilteredGridNavigation(RsatTestCaseStep step)
        {
            // The step must use the command NavigationAction (case-sensitive), have ListContext
            // Grid (any case), and not be a lookup pop-up. After those checks, the previous
            // command decides the result.
            if (!string.Equals(step.CommandName, "NavigationAction", StringComparison.Ordinal))
            {
                return false;
            }

            if (!string.Equals(step.ListContext, GridListContext, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (IsLookupPopupNavigation(step))
            {
                return false;
            }

            return string.Equals(step.PreviousStepCommandName, CommandApplyFilter, StringComparison.Ordinal)
                || string.Equals(step.PreviousStepCommandName, CommandApplyFilters, StringComparison.Ordinal)
                || string.Equals(step.PreviousStepCommandName, CommandChangeSelectedIndexInCache, StringComparison.Ordinal);
        }

        /// <summary>
        /// Only row selections inside a lookup form count as pop-ups. Example: FormId "CustLookup"
        /// after ChangeSelectedIndexInCache returns true, so the navigation is declined. The same
        /// FormId after ApplyFilter returns false and is still handled.
        /// </summary>
        private static bool IsLookupPopupNavigation(RsatTestCaseStep step)
        {
            if (!string.Equals(step.PreviousStepCommandName, CommandChangeSelectedIndexInCache, StringComparison.Ordinal))
            {
                return false;
            }

            // Guards the Contains calls below against a null or blank FormId.
            if (string.IsNullOrWhiteSpace(step.FormId))
            {
                return false;
            }

            return step.FormId.Contains(LookupKeyword, StringComparison.OrdinalIgnoreCase)
                || step.FormId.Contains(SysLookupKeyword, StringComparison.OrdinalIgnoreCase);
        }
    }
}
