using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace RSATMigrationFusion.Generators.Handlers.FusionHandlers;

/// <summary>
/// Handles dropdown selection commands by creating input blocks
/// capable of picking values from in-page dropdowns.
/// </summary>
internal static class FusionDropdownHandler
{
    // Description: Formats block titles using the control label associated with the dropdown.
    private const string TitleFormat = "Set {0}";
    // Description: Fallback title used when the dropdown label is unavailable.
    private const string DefaultTitle = "Set Dropdown";
    // Description: Template that targets the dropdown control by its control name.
    private const string LocatorTemplate = "[data-dyn-controlname=\"{0}\"]";
    // Description: Indicates CSS selectors are used for dropdown inputs.
    private const string QueryType = "SELECTOR";
    // Description: Locator type expected for dropdown input controls.
    private const string LocatorType = "Field";
    // Description: Tag name used when interacting with dropdown inputs.
    private const string TagNameInput = "input";
    // Description: Browser action that activates a dropdown while preserving context.
    private const string BrowserAction = "SetComboBoxDynamic";
    // Description: Name of the grid control referenced when dropdown lives within a grid context.
    private const string GridControlName = "Grid";
    // Description: Column index used by the dropdown locator when opening cells inside grids.
    private const int GridColumnIndex = -1;
    // Description: Strategy identifier used for grid locator resolution.
    private const string GridStrategy = "index";
    // Description: XPath template scoping the dropdown input by form and control.
    private const string XPathPattern = "//*[@data-dyn-form-name='{0}']//*[@data-dyn-controlname='{1}']//input";

    /// <summary>
    /// Emits the building block necessary to open and interact with an inline dropdown input.
    /// </summary>
    internal static void HandleDropdown(
        Guid flowchartId,
        RsatTestCaseStep step,
        string d365Url,
        string tempFolder,
        Assets assets,
        D365StepsJSON stepsJSON)
    {
        string? controlLabel = step.ControlLabel;
        string title = !string.IsNullOrWhiteSpace(controlLabel)
            ? string.Format(TitleFormat, controlLabel)
            : DefaultTitle;

        string control = step.ControlName ?? string.Empty;
        string value = step.Value ?? string.Empty;
        string form = step.FormName ?? string.Empty;
        string listContext = step.ListContext ?? string.Empty;

        // Build XPath that scopes the dropdown input by both form and control context.
        _ = string.Format(XPathPattern, form, control);

        // Use a CSS selector that targets the dropdown control on the current page.
        string locatorStrategy = string.Format(LocatorTemplate, control);

        FusionLocator locator = new()
        {
            ControlName = control,
            Id = string.Empty,
            LocatorStrategy = locatorStrategy,
            QueryType = QueryType,
            Type = LocatorType,
            Xpath = string.Empty,
            TagName = TagNameInput,
            BrowserAction = BrowserAction
        };

        // Grid context is inferred by a case-insensitive substring match, so any list context
        // containing "grid" adds grid coordinates, with the list context as the grid name and the
        // label as the column name.
        if (!string.IsNullOrWhiteSpace(listContext) &&
            listContext.Contains(GridControlName, StringComparison.OrdinalIgnoreCase))
        {
            locator.Grid = new GridLocator
            {
                RowIndex = GridLocatorContextHelper.GetResolvedRowIndex(step),
                Strategy = GridStrategy,
                ControlName = listContext,
                ColumnIndex = GridColumnIndex,
                ColumnName = step.ControlLabel ?? string.Empty,
                IsMarkActiveRow = GridLocatorContextHelper.UseMarkActiveRow(step)
            };
        }

        BuildingBlock? optionalValueBlock = null;
        // The variable block is created before the dropdown block so that both exist in the assets
        // when the wire is added at the end.
        if (step.ShouldGetValueFromVariableBlock)
        {
            optionalValueBlock = FusionSetGetVariableHandler.HandleGetVariable(flowchartId, step, assets, stepsJSON);
        }

        string serializedLocator = JsonConvert.SerializeObject(locator, Formatting.None);
        // The selection strategy is fixed before the block is built because the block and the
        // steps entry must both use the same value.
        string identifierType = DetermineIdentifierType(step, value);

        BuildingBlock inputBlock = D365DropdownBuildingBlock.Create(
            flowchartId,
            title,
            serializedLocator,
            value,
            assets,
            identifierType);
        DeveloperTraceRegistry.RecordFromStep(
            inputBlock.Id,
            step,
            nameof(FusionDropdownHandler),
            "AssetsGenerator.HandleStep -> FusionDropdownHandler.HandleDropdown -> D365DropdownBuildingBlock.Create");

        stepsJSON.Actions.Add(new JSONStep
        {
            Description = step.ControlLabel ?? string.Empty,
            Locator = locator,
            ActionType = locator.BrowserAction,
            IsMultiSelectable = false,
            Value = value,
            OptionSelectionStrategy = identifierType
        });

        // Wiring needs both block Ids to be registered, so it has to come after the dropdown block
        // is created.
        if (optionalValueBlock != null)
        {
            AddValueWire(optionalValueBlock, inputBlock, assets);
        }
    }

    /// <summary>
    /// Adds a wire from the GetVariable block containing the value into the text input block.
    /// </summary>
    /// <param name="getVariableBlock">Block that resolves the value to enter.</param>
    /// <param name="textBlock">Input block that consumes the value.</param>
    /// <param name="assets">Asset registry that receives the wire.</param>
    private static void AddValueWire(BuildingBlock getVariableBlock, BuildingBlock textBlock, Assets assets)
    {
        // Both properties are looked up by fixed keys; if either is absent the wire is silently
        // skipped and the dropdown keeps its literal value.
        FlowProperty? outputProperty = assets.FlowProperties
            .Where(pp => pp.ParentBuildingBlockId == getVariableBlock.Id && pp.Key == "Result")
            .FirstOrDefault();

        FlowProperty? inputProperty = assets.FlowProperties
            .Where(pp => pp.ParentBuildingBlockId == textBlock.Id && pp.Key == "DynamicValuesDropdown")
            .FirstOrDefault();

        if (outputProperty != null && inputProperty != null)
        {
            FlowPropertyConnection valueConnection = new()
            {
                OutputFlowPropertyId = outputProperty.Id,
                InputFlowPropertyId = inputProperty.Id
            };
            assets.FlowPropertyConnections.Add(valueConnection);
        }
    }

    /// <summary>
    /// Determines whether to interpret the dropdown value as text or as a zero-based index.
    /// </summary>
    /// <param name="step">Source RSAT step metadata.</param>
    /// <param name="value">Raw value provided in the capture.</param>
    /// <returns><c>Text</c> when the value should be typed; otherwise <c>Index</c>.</returns>
    private static string DetermineIdentifierType(RsatTestCaseStep step, string value)
    {
        // An empty value selects by index rather than by text.
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Index";
        }

        // Popup requests and input-type actions always match by text, even for numeric values such
        // as "3".
        if (string.Equals(step.CommandName, "RequestPopup", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(step.UserActionType, "Input", StringComparison.OrdinalIgnoreCase))
        {
            return "Text";
        }

        // Other numeric strings, including negative ones like "-1", are treated as indexes;
        // everything else is matched as text.
        return int.TryParse(value, out _) ? "Index" : "Text";
    }
}
