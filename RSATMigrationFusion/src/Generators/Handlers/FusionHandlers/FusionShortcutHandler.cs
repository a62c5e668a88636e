/*
 * Handles RSAT shortcut steps and acts only on those whose description contains the exact,
 * case-sensitive text Edit mode. For such a step it builds a button locator on the step's control,
 * adds a click building block to assets and appends a matching click action to the steps JSON. A
 * step with any other description produces nothing.
 */
using Newtonsoft.Json;
using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;
using System;

namespace RSATMigrationFusion.Generators.Handlers.FusionHandlers
{
    internal static class FusionShortcutHandler
    {
        private const string LocatorTemplate = "[data-dyn-controlname=\"{0}\"]";
        private const string QueryType = "SELECTOR";
        private const string LocatorType = "Button";
        private const string SelectorQueryType = "SELECTOR";
        private const string TagNameInput = "input";
        private const string BrowserClickAction = "Click";

        internal static void HandleShortcuts(Guid flowchartId, RsatTestCaseStep step, string d365Url, string tempFolder, Assets assets, D365StepsJSON stepsJSON)
        {
            // The description is trimmed and null becomes empty, so the check below cannot throw.
            string description = step.Description?.Trim() ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(description) &&
                description.Contains("Edit mode"))
            {
                // Click the edit badge
                string title = "edit icon";

                FusionLocator buildingBlockLocator = new FusionLocator
                {
                    ControlName = "",
                    Id = string.Empty,
                    LocatorStrategy = string.Format(LocatorTemplate, step.ControlName ?? string.Empty),
                    QueryType = SelectorQueryType,
                    Type = LocatorType,
                    TagName = TagNameInput,
                    Xpath = "",
                    BrowserAction = BrowserClickAction
                };

                // Grid context is added only for a positive row index. HasExplicitGridRowSelection
                // is not checked here, and the grid is named after the clicked control itself.
                if (step.GridActionRowIndex > 0)
                {
                    buildingBlockLocator.Grid = new GridLocator()
                    {
                        RowIndex = step.GridActionRowIndex,
                        Strategy = "index",
                        ControlName = step.ControlName ?? string.Empty
                    };
                }

                string locator = JsonConvert.SerializeObject(buildingBlockLocator, Formatting.None);

                // The returned block is not kept; the call is made for the block it adds to
                // assets.
                D365ClickBuildingBlock.Create(flowchartId, title, locator, assets);
                stepsJSON.Actions.Add(new JSONStep
                {
                    Description = title,
                    Locator = buildingBlockLocator,
                    ActionType = buildingBlockLocator.BrowserAction,
                });
            }
        }
    }
}
