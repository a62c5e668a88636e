/*
 * Turns recorded RSAT steps that read from or write to test variables into Fusion building blocks,
 * and appends matching entries to the steps JSON. HandleGetVariable creates one variable-load
 * block and records an action with no locator. HandleSetVariable reads text from the step's
 * control through a locator built by CreateLocator, saves that text under the variable name with a
 * second block, and links the two blocks through AddValueWire. Both handlers take the variable
 * name from the step value via GetVariableName, and both add to the assets and stepsJSON
 * collections they are given.
 */
using Newtonsoft.Json;
using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;
using System;
using System.Linq;

namespace RSATMigrationFusion.Generators.Handlers.FusionHandlers
{
    internal static class FusionSetGetVariableHandler
    {
        private const string BrowserActionGet = "Get";
        private const string InputControlType = "Input";
        private const string GridListContext = "Grid";
        private const string LocatorFormat = "[data-dyn-controlname=\"{0}\"]";
        private const string QueryType = "SELECTOR";
        private const string DefaultLocatorType = "Any";
        private const string InputLocatorType = "Input";
        private const string DefaultTagName = "span";
        private const string InputTagName = "input";
        private const int UnknownColumnIndex = -1;
        private const string GridStrategy = "index";

        internal static BuildingBlock HandleGetVariable(Guid flowchartId, RsatTestCaseStep step, Assets assets, D365StepsJSON stepsJSON)
        {
            string variableName = GetVariableName(step.Value);
            string title = "Get variable";
            BuildingBlock block = LoadVariableBuildingBlock.Create(flowchartId, title, variableName, assets);

            stepsJSON.Actions.Add(new JSONStep
            {
                Description = step.ControlLabel ?? "",
                Locator = null,
                ActionType = string.Empty,
                IsMultiSelectable = false,
                Value = string.Empty,
            });

            return block;
        }

        internal static void HandleSetVariable(Guid flowchartId, RsatTestCaseStep step, Assets assets, D365StepsJSON stepsJSON)
        {
            string variableName = GetVariableName(step.Value);
            // The title falls back to "Get value" when the label is null, empty or whitespace; a
            // label of Amount gives "Get Amount".
            string title = !string.IsNullOrWhiteSpace(step.ControlLabel)
                ? $"Get {step.ControlLabel}"
                : "Get value";

            FusionLocator locator = CreateLocator(step);
            string locatorJson = JsonConvert.SerializeObject(locator, Formatting.None);

            BuildingBlock getVariableBlock = GetD365TextBlock.Create(flowchartId, title, locatorJson, assets, string.Empty);
            BuildingBlock saveVariableBlock = SaveVariableBuildingBlock.Create(flowchartId, "Set variable", string.Empty, variableName, assets);

            // This must run after both Create calls, because the wire looks up flow properties by
            // the ids of the two new blocks in assets.
            AddValueWire(getVariableBlock, saveVariableBlock, assets);

            // Each set step appends two entries: first the read action with its locator and a Get
            // validation type, then an entry with no locator, like the one HandleGetVariable adds.
            stepsJSON.Actions.Add(new JSONStep
            {
                Description = step.ControlLabel ?? "",
                Locator = locator,
                ActionType = locator.BrowserAction,
                IsMultiSelectable = false,
                Value = string.Empty,
                ValidateGetActionType = BrowserActionGet
            });

            stepsJSON.Actions.Add(new JSONStep
            {
                Description = step.ControlLabel ?? "",
                Locator = null,
                ActionType = string.Empty,
                IsMultiSelectable = false,
                Value = string.Empty,
            });
        }

        /// <summary>
        /// Trims whitespace, then any double quotes, then one pair of {{ }} braces, so a quoted
        /// {{Order}} gives Order. A bare {{}} is only four characters, fails the length check and
        /// is returned unchanged. Null or whitespace input gives an empty string.
        /// </summary>
        private static string GetVariableName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string trimmed = value.Trim().Trim('"');
            if (trimmed.StartsWith("{{") && trimmed.EndsWith("}}") && trimmed.Length > 4)
            {
                return trimmed[2..^2];
            }

            return trimmed;
        }

        private static FusionLocator CreateLocator(RsatTestCaseStep step)
        {
            string control = step.ControlName ?? string.Empty;
            // The comparison ignores case, so input or INPUT also get the input tag and the Input
            // locator type; every other control type gets a span tag and type Any.
            bool isInput = string.Equals(step.ControlType, InputControlType, StringComparison.OrdinalIgnoreCase);

            FusionLocator locator = new FusionLocator
            {
                ControlName = control,
                Id = string.Empty,
                LocatorStrategy = string.Format(LocatorFormat, control),
                QueryType = QueryType,
                Type = isInput ? InputLocatorType : DefaultLocatorType,
                Xpath = string.Empty,
                TagName = isInput ? InputTagName : DefaultTagName,
                BrowserAction = BrowserActionGet
            };

            // Grid context comes only from a ListContext that contains Grid in any case. The grid
            // is named by ListContext itself and the column by the control label.
            if (!string.IsNullOrWhiteSpace(step.ListContext) && step.ListContext.Contains(GridListContext, StringComparison.OrdinalIgnoreCase))
            {
                locator.Grid = new GridLocator
                {
                    RowIndex = GridLocatorContextHelper.GetResolvedRowIndex(step),
                    ColumnIndex = UnknownColumnIndex,
                    ColumnName = step.ControlLabel ?? string.Empty,
                    ControlName = step.ListContext,
                    Strategy = GridStrategy,
                    IsMarkActiveRow = GridLocatorContextHelper.UseMarkActiveRow(step)
                };
            }

            return locator;
        }

        /// <summary>
        /// Connects the read block's Found output to the save block's TokenizedText input.
        /// FirstOrDefault takes the first match; if either property is not found, no connection is
        /// added and no error is raised.
        /// </summary>
        private static void AddValueWire(BuildingBlock getBlock, BuildingBlock saveBlock, Assets assets)
        {
            FlowProperty? output = assets.FlowProperties.FirstOrDefault(a => a.ParentBuildingBlockId == getBlock.Id && a.Key == "Found");
            FlowProperty? input = assets.FlowProperties.FirstOrDefault(a => a.ParentBuildingBlockId == saveBlock.Id && a.Key == "TokenizedText");

            if (output != null && input != null)
            {
                assets.FlowPropertyConnections.Add(new FlowPropertyConnection
                {
                    OutputFlowPropertyId = output.Id,
                    InputFlowPropertyId = input.Id
                });
            }
        }
    }
}
