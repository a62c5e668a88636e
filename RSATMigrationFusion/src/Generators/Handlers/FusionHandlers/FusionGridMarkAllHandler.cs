/*
 * Turns a recorded checkbox step into a Fusion checkbox action. HandleMarkAll builds one locator
 * and serializes it to JSON for the checkbox building block added to assets. It then appends the
 * same locator object to stepsJson.Actions, so both outputs describe the same target and value.
 */
using Newtonsoft.Json;
using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;
using System;

namespace RSATMigrationFusion.Generators.Handlers.FusionHandlers
{
    internal static class FusionGridMarkAllHandler
    {
        private const string BrowserActionCheckbox = "CheckmarkCheckbox";
        private const string QueryTypeSelector = "SELECTOR";
        private const string LocatorType = "CheckmarkCheckbox";
        private const string TagNameSpan = "span";
        private const string LocatorFormat = "[data-dyn-controlname=\"{0}\"]";

        internal static void HandleMarkAll(
            Guid flowchartId,
            RsatTestCaseStep step,
            Assets assets,
            D365StepsJSON stepsJson)
        {
            // In grid context the control name becomes the literal ControlType value "Grid".
            // Otherwise a null ControlName becomes empty, which gives the selector
            // [data-dyn-controlname=""].
            var isGridContext = step.ControlType == "Grid";
            var controlName = isGridContext
                ? step.ControlType
                : step.ControlName ?? string.Empty;

            // Only a case-insensitive "true" yields "true", so "TRUE" becomes "true", while null,
            // "1" or "yes" all become "false".
            var checkboxValue = string.Equals(step.Value, "true", StringComparison.OrdinalIgnoreCase)
                ? "true"
                : "false";

            const string blockTitle = "Set Checkbox";

            var locator = new FusionLocator
            {
                ControlName = controlName,
                Id = string.Empty,
                LocatorStrategy = string.Format(LocatorFormat, controlName),
                QueryType = QueryTypeSelector,
                Type = LocatorType,
                Xpath = string.Empty,
                TagName = TagNameSpan,
                BrowserAction = BrowserActionCheckbox,
                Grid = isGridContext
                    ? new GridLocator
                    {
                        RowIndex = 0
                    }
                    : null
            };

            var locatorAsJson = JsonConvert.SerializeObject(locator, Formatting.None);

            D365CheckboxBuildingBlock.Create(flowchartId, blockTitle, locatorAsJson, checkboxValue, assets);

            stepsJson.Actions.Add(new JSONStep
            {
                Description = step.Description ?? string.Empty,
                Locator = locator,
                ActionType = LocatorType,
                IsMultiSelectable = false,
                Value = checkboxValue
            });
        }
    }
}
