/*
 * Turns recorded filter and sort test steps into two parallel outputs: building blocks created in
 * the shared Assets, each recorded with DeveloperTraceRegistry, and matching JSONStep entries
 * appended to stepsJSON.Actions in the same order. HandleFilters chooses a path by the step's
 * command name and does nothing when SetFilterValues is null or empty. The two filter-applying
 * paths can first create a get-variable block, then wire its Result property to the TokenizedText
 * input of the text block, so the typed value can come from a variable. Each path builds a
 * FusionLocator, serializes it to JSON for the block, and reuses the same locator object in the
 * JSON step.
 */
namespace RSATMigrationFusion.Generators.Handlers.FusionHandlers;

using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;
using System.Collections.Generic;
using System;
using Newtonsoft.Json;
using System.Linq;

/// <summary>
/// Handles filter-related test steps for Fusion steps JSON generation.
/// Coordinates between variable retrieval blocks and D365 filter interaction blocks.
/// </summary>
internal static class FusionFilterHandler
{
    /// <summary>
    /// Shape of each entry in the JSON array held in the fifth filter value. All three properties
    /// default to empty strings, so a JSON object that omits a property still yields a non-null
    /// string.
    /// </summary>
    private sealed class FilterRecorderUiValue
    {
        public string FieldLabel { get; set; } = string.Empty;

        public string OperatorLabel { get; set; } = string.Empty;

        public string Values { get; set; } = string.Empty;
    }

    private const string CommandGetFilters = "GetFilters";
    private const string CommandApplyFilters = "ApplyFiltersForTaskRecorder";
    private const string CommandSetSorts = "SetSortsForTaskRecorder";
    private const string CommandApplyFilter = "ApplyFilterForTaskRecorder";

    /// <summary>
    /// {0} is replaced by the control name. The *= operator matches any element whose
    /// data-dyn-controlname contains that name, and the trailing " input" selects the input element
    /// nested inside it.
    /// </summary>
    private const string LocatorTemplate = "[data-dyn-controlname*=\"{0}\"] input";
    private const string FilterButtonType = "FilterButton";
    private const string FieldType = "Field";
    private const string ButtonType = "Button";
    private const string DivTagName = "div";
    private const string InputTagName = "input";
    private const string SelectorQueryType = "SELECTOR";
    private const string BrowserClickAction = "Click";
    private const string BrowserSetTextBoxAction = "SetTextBox";
    private const string OpenKeyword = "Open";

    /// <summary>
    /// Primary entry point for filter step generation.
    /// </summary>
    internal static void HandleFilters(Guid flowchartId, RsatTestCaseStep step, string d365Url, string tempFolder,
        Assets assets, D365StepsJSON stepsJSON)
    {
        // Every handler below indexes into values[0] or values[1], so a step with no filter values
        // is skipped before dispatch. A command name that matches no case also adds nothing.
        if (step.SetFilterValues == null || step.SetFilterValues.Count <= 0)
        {
            return;
        }

        switch (step.CommandName)
        {
            case CommandGetFilters:
                HandleGetFilters(flowchartId, step, d365Url, tempFolder, assets, stepsJSON, step.SetFilterValues);
                break;
            case CommandApplyFilters:
                HandleApplyFilters(flowchartId, step, assets, stepsJSON, step.SetFilterValues);
                break;
            case CommandSetSorts:
                HandleSetSorts(flowchartId, step, d365Url, tempFolder, assets, stepsJSON,
                    step.SetFilterValues);
                break;
            case CommandApplyFilter:
                HandleApplyFilter(flowchartId, step, assets, stepsJSON, step.SetFilterValues);
                break;
        }
    }

    /// <summary>
    /// Expects values[0] to be the quick-filter field label and values[1] the text to type. Adds a
    /// text-entry block and JSON step for the filter input first, and only then the click on the
    /// quick-filter item that has that label.
    /// </summary>
    private static void HandleApplyFilter(Guid flowchartId, RsatTestCaseStep step, Assets assets,
        D365StepsJSON stepsJSON, IList<string> values)
    {
        var title = "Set Filter";
        var controlName = step.ControlName ?? string.Empty;

        // deterministic selector for the filter input
        var locatorStrategy = string.Format(LocatorTemplate, controlName);

        var locator = new FusionLocator
        {
            ControlName = controlName,
            Id = string.Empty,
            LocatorStrategy = locatorStrategy,
            QueryType = SelectorQueryType,
            Type = FieldType,
            TagName = InputTagName,
            Xpath = string.Empty,
            BrowserAction = BrowserSetTextBoxAction
        };

        // Where does the value come from?
        BuildingBlock? getVariableBlock = null;
        // The get-variable block is created before the text block, but the wire between them is
        // added only after the text block exists, further down.
        if (step.ShouldGetValueFromVariableBlock)
        {
            getVariableBlock = FusionSetGetVariableHandler.HandleGetVariable(flowchartId, step, assets, stepsJSON);
        }

        // Index 1 holds the literal text. It is passed to the block and to the JSON step even when
        // a variable is wired in afterwards.
        var value = values[1];

        var locatorJson = JsonConvert.SerializeObject(locator, Formatting.None);

        var textBlock = SetD365TextBlock.Create(flowchartId, title, locatorJson, assets, value);
        DeveloperTraceRegistry.RecordFromStep(textBlock.Id, step, nameof(FusionFilterHandler), $"AssetsGenerator.HandleStep -> {nameof(FusionFilterHandler)}.{nameof(HandleApplyFilter)} -> {nameof(SetD365TextBlock)}.{nameof(SetD365TextBlock.Create)}");

        stepsJSON.Actions.Add(new JSONStep
        {
            Description = "Filter",
            Locator = locator,
            ActionType = locator.BrowserAction,
            Value = value
        });

        if (getVariableBlock != null)
        {
            AddValueWire(getVariableBlock, textBlock, assets);
        }

        // also: click the apply/quick-filter item
        CreateApplyClickFilter(flowchartId, assets, stepsJSON, values[0], step);
    }

    /// <summary>
    /// Matches a span with the quick-filter field-name class whose whitespace-trimmed text equals
    /// labelName exactly, inside a quick-filter list item. For example, the label "Account" gives
    /// ...normalize-space()='Account'].
    /// </summary>
    private static void CreateApplyClickFilter(Guid flowchartId, Assets assets, D365StepsJSON stepsJSON,
        string labelName, RsatTestCaseStep step)
    {
        var xpath =
            $"//li[contains(@class,'quickFilter-listItem')]//span[@class='quickFilter-listFieldName' and normalize-space()='{labelName}']";

        var locator = new FusionLocator
        {
            ControlName = string.Empty,
            LocatorStrategy = xpath,
            QueryType = "XPATH",
            Type = ButtonType,
            TagName = "span",
            Xpath = xpath,
            BrowserAction = BrowserClickAction
        };

        var locatorJson = JsonConvert.SerializeObject(locator);
        // The block title is "Click " followed by the label. The JSON step uses the bare label as
        // its description.
        var clickBlock = D365ClickBuildingBlock.Create(flowchartId, $"Click {labelName}", locatorJson, assets);
        DeveloperTraceRegistry.RecordFromStep(clickBlock.Id, step, nameof(FusionFilterHandler), $"AssetsGenerator.HandleStep -> {nameof(FusionFilterHandler)}.{nameof(CreateApplyClickFilter)} -> {nameof(D365ClickBuildingBlock)}.{nameof(D365ClickBuildingBlock.Create)}");

        stepsJSON.Actions.Add(new JSONStep
        {
            Description = labelName,
            Locator = locator,
            ActionType = BrowserClickAction
        });
    }

    /// <summary>
    /// values[0] is a JSON array of FilterStepValue whose first entry supplies the field name.
    /// values[1], if present, is the grid name, used as the header cell's control name. A click
    /// block and a JSON step are produced only when the description contains "Open" as an ordinal,
    /// case-sensitive match; any other get-filter step adds nothing.
    /// </summary>
    private static void HandleGetFilters(Guid flowchartId, RsatTestCaseStep step, string d365Url, string tempFolder,
        Assets assets, D365StepsJSON stepsJSON, IList<string> values)
    {
        // A JSON null or an empty array leaves first null. The title then becomes "Click " with
        // nothing after it, and the JSON description is empty.
        var first = JsonConvert.DeserializeObject<List<FilterStepValue>>(values[0])?.FirstOrDefault();
        var title = $"Click {first?.FieldName ?? string.Empty}";
        var fieldName = first?.FieldName ?? string.Empty;

        // values[1] holds the grid name
        var gridName = values.ElementAtOrDefault(1) ?? string.Empty;

        // Exact match on the header cell's control name. For example, the grid name "Grid" gives
        // .dyn-headerCell[data-dyn-controlname="Grid"].
        var locatorStrategy = $".dyn-headerCell[data-dyn-controlname=\"{gridName}\"]";

        var locator = new FusionLocator
        {
            ControlName = gridName,
            Id = string.Empty,
            LocatorStrategy = locatorStrategy,
            QueryType = SelectorQueryType,
            Type = FilterButtonType,
            TagName = DivTagName,
            Xpath = string.Empty,
            BrowserAction = BrowserClickAction
        };

        // Only create the block if the step is "open"
        if (step.Description?.Contains(OpenKeyword) == true)
        {
            var locatorJson = JsonConvert.SerializeObject(locator, Formatting.None);
            var clickBlock = D365ClickBuildingBlock.Create(flowchartId, title, locatorJson, assets);
            DeveloperTraceRegistry.RecordFromStep(clickBlock.Id, step, nameof(FusionFilterHandler), $"AssetsGenerator.HandleStep -> {nameof(FusionFilterHandler)}.{nameof(HandleGetFilters)} -> {nameof(D365ClickBuildingBlock)}.{nameof(D365ClickBuildingBlock.Create)}");

            stepsJSON.Actions.Add(new JSONStep
            {
                Description = fieldName,
                Locator = locator,
                ActionType = locator.BrowserAction
            });
        }
    }

    /// <summary>
    /// Adds, in this order: an optional get-variable block, operator-menu clicks when recorder data
    /// names an operator, a text entry into the filter field, the variable wire, and a click on
    /// Apply. The JSON actions follow the same order, so replay picks the operator before typing
    /// and applies last.
    /// </summary>
    private static void HandleApplyFilters(Guid flowchartId, RsatTestCaseStep step, Assets assets,
        D365StepsJSON stepsJSON, IList<string> values)
    {
        var first = JsonConvert.DeserializeObject<List<FilterStepValue>>(values[0])?.FirstOrDefault();
        // Only the first recorder entry parsed from values[4] is used. Missing or malformed data
        // gives null, which makes CreateFilterOperatorBlocks return without adding anything.
        var recorderValue = TryParseRecorderUiValues(values).FirstOrDefault();

        var ds = first?.MasterFormDataSourceName ?? string.Empty;
        var field = first?.FieldName ?? string.Empty;

        // Title comes from step.Description
        var title = step.Description ?? string.Empty;

        // With FilterControlName "Cust" and field "Acct", the result is
        // FilterField_Cust_Acct_Input. With no FilterControlName and data source "Tbl", it is
        // FilterField_Tbl_Acct_Acct_Input, with the field name written twice.
        var controlName = !string.IsNullOrWhiteSpace(step.FilterControlName)
            ? $"FilterField_{step.FilterControlName}_{field}_Input"
            : $"FilterField_{ds}_{field}_{field}_Input";

        // Contains-match, so any element whose control name includes the built name is selected.
        var locatorStrategy = $"[data-dyn-controlname*=\"{controlName}\"]";

        var locator = new FusionLocator
        {
            ControlName = controlName,
            Id = string.Empty,
            LocatorStrategy = locatorStrategy,
            QueryType = SelectorQueryType,
            Type = FieldType,
            TagName = InputTagName,
            Xpath = string.Empty,
            BrowserAction = BrowserSetTextBoxAction
        };

        BuildingBlock? getVariableBlock = null;
        if (step.ShouldGetValueFromVariableBlock)
        {
            getVariableBlock = FusionSetGetVariableHandler.HandleGetVariable(flowchartId, step, assets, stepsJSON);
        }

        // Called before the text block is created, so the operator clicks come before the typing
        // action in both Assets and stepsJSON.Actions.
        CreateFilterOperatorBlocks(flowchartId, step, assets, stepsJSON, recorderValue);

        // Only the first entry of the first parsed filter value's Values list is typed. If there
        // is no parsed entry, the text is empty.
        var value = first?.Values.FirstOrDefault() ?? string.Empty;

        var locatorJson = JsonConvert.SerializeObject(locator, Formatting.None);
        var textBlock = SetD365TextBlock.Create(flowchartId, title, locatorJson, assets, value);
        DeveloperTraceRegistry.RecordFromStep(textBlock.Id, step, nameof(FusionFilterHandler), $"AssetsGenerator.HandleStep -> {nameof(FusionFilterHandler)}.{nameof(HandleApplyFilters)} -> {nameof(SetD365TextBlock)}.{nameof(SetD365TextBlock.Create)}");

        stepsJSON.Actions.Add(new JSONStep
        {
            Description = title,
            Locator = locator,
            ActionType = locator.BrowserAction,
            Value = value
        });

        if (getVariableBlock != null)
        {
            AddValueWire(getVariableBlock, textBlock, assets);
        }

        // The parsed entry is passed on so that the Apply button name can fall back to data source
        // and field when FilterControlName is blank.
        CreateApplyFilterClick(flowchartId, step, assets, stepsJSON, first);
    }

    /// <summary>
    /// Adds two clicks: one opens the operator dropdown inside the popup whose data-dyn-form-name
    /// equals FilterControlName, and one picks the menu item whose text contains OperatorLabel.
    /// Both are skipped when the operator label is blank or FilterControlName is blank, because the
    /// dropdown XPath is scoped by that name.
    /// </summary>
    private static void CreateFilterOperatorBlocks(
        Guid flowchartId,
        RsatTestCaseStep step,
        Assets assets,
        D365StepsJSON stepsJSON,
        FilterRecorderUiValue? recorderValue)
    {
        if (recorderValue == null || string.IsNullOrWhiteSpace(recorderValue.OperatorLabel))
        {
            return;
        }

        // Derive the target filter form name
        var fieldControlName = step.FilterControlName ?? string.Empty;
        if (string.IsNullOrWhiteSpace(fieldControlName))
        {
            return;
        }

        // Click operator dropdown: button.flyoutButton-Button[aria-haspopup="true"] inside the popup scoped to the field
        var dropdownXpath = $"//*[contains(@class, 'sysPopup') and @data-dyn-form-name='{fieldControlName}']//*[local-name()='button' and contains(@class, 'flyoutButton-Button') and @aria-haspopup='true']";
        var dropdownLocator = new FusionLocator
        {
            ControlName = fieldControlName,
            Id = string.Empty,
            LocatorStrategy = dropdownXpath,
            QueryType = "XPATH",
            Type = "PopupMenu",
            TagName = "button",
            Xpath = dropdownXpath,
            BrowserAction = BrowserClickAction
        };

        var dropdownJson = JsonConvert.SerializeObject(dropdownLocator, Formatting.None);
        // The block title is fixed, but the JSON step below is described by the operator label,
        // which it shares with the next step.
        var dropdownBlock = D365ClickBuildingBlock.Create(flowchartId, "Open filter operator", dropdownJson, assets);
        DeveloperTraceRegistry.RecordFromStep(dropdownBlock.Id, step, nameof(FusionFilterHandler), $"AssetsGenerator.HandleStep -> {nameof(FusionFilterHandler)}.{nameof(CreateFilterOperatorBlocks)} -> {nameof(D365ClickBuildingBlock)}.{nameof(D365ClickBuildingBlock.Create)} (open operator menu)");

        stepsJSON.Actions.Add(new JSONStep
        {
            Description = recorderValue.OperatorLabel,
            Locator = dropdownLocator,
            ActionType = BrowserClickAction
        });

        // Click the operator label in the menu: button[contains(normalize-space(.), '<label>')] with role="menuitem"
        var menuXpath = $"//*[local-name()='button' and contains(normalize-space(.), '{recorderValue.OperatorLabel}') and @role='menuitem']";
        // This XPath is not limited to the popup. It matches any button in the document that has
        // role menuitem and whose normalized text contains OperatorLabel.
        var operatorLocator = new FusionLocator
        {
            ControlName = recorderValue.OperatorLabel,
            Id = string.Empty,
            LocatorStrategy = menuXpath,
            QueryType = "XPATH",
            Type = ButtonType,
            TagName = "button",
            Xpath = menuXpath,
            BrowserAction = BrowserClickAction
        };

        var operatorJson = JsonConvert.SerializeObject(operatorLocator, Formatting.None);
        var operatorBlock = D365ClickBuildingBlock.Create(flowchartId, $"Select operator: {recorderValue.OperatorLabel}", operatorJson, assets);
        DeveloperTraceRegistry.RecordFromStep(operatorBlock.Id, step, nameof(FusionFilterHandler), $"AssetsGenerator.HandleStep -> {nameof(FusionFilterHandler)}.{nameof(CreateFilterOperatorBlocks)} -> {nameof(D365ClickBuildingBlock)}.{nameof(D365ClickBuildingBlock.Create)} (select operator)");

        stepsJSON.Actions.Add(new JSONStep
        {
            Description = recorderValue.OperatorLabel,
            Locator = operatorLocator,
            ActionType = BrowserClickAction
        });
    }

    /// <summary>
    /// The button name is FilterControlName + "_ApplyFilters", or else
    /// MasterFormDataSourceName_FieldName_ApplyFilters. When first is null, the null parts
    /// interpolate as empty strings, giving "__ApplyFilters".
    /// </summary>
    private static void CreateApplyFilterClick(Guid flowchartId, RsatTestCaseStep step, Assets assets,
        D365StepsJSON stepsJSON, FilterStepValue? first)
    {
        var applyButtonControlName = !string.IsNullOrWhiteSpace(step.FilterControlName)
            ? $"{step.FilterControlName}_ApplyFilters"
            : $"{first?.MasterFormDataSourceName}_{first?.FieldName}_ApplyFilters";

        var locatorStrategy = $"[data-dyn-controlname=\"{applyButtonControlName}\"]";

        // Id and Xpath are not set on this locator, so the serialized JSON carries whatever
        // defaults FusionLocator gives them.
        var locator = new FusionLocator
        {
            ControlName = applyButtonControlName,
            LocatorStrategy = locatorStrategy,
            QueryType = SelectorQueryType,
            Type = ButtonType,
            TagName = ButtonType.ToLower(),
            BrowserAction = BrowserClickAction
        };

        var locatorJson = JsonConvert.SerializeObject(locator);
        var clickBlock = D365ClickBuildingBlock.Create(flowchartId, "Click Apply", locatorJson, assets);
        DeveloperTraceRegistry.RecordFromStep(clickBlock.Id, step, nameof(FusionFilterHandler), $"AssetsGenerator.HandleStep -> {nameof(FusionFilterHandler)}.{nameof(CreateApplyFilterClick)} -> {nameof(D365ClickBuildingBlock)}.{nameof(D365ClickBuildingBlock.Create)}");

        stepsJSON.Actions.Add(new JSONStep
        {
            Description = "Apply",
            Locator = locator,
            ActionType = BrowserClickAction
        });
    }

    /// <summary>
    /// Adds one click on a sort button named from direction, data source and field. For example,
    /// Operator "GreaterThan", DataSourceName "Tbl" and FieldName "Name" give the control name
    /// Descending_Tbl_Name and the id __Descending_Tbl_Name. Unlike the filter paths, this uses
    /// DataSourceName rather than MasterFormDataSourceName.
    /// </summary>
    private static void HandleSetSorts(Guid flowchartId, RsatTestCaseStep step, string d365Url, string tempFolder,
        Assets assets, D365StepsJSON stepsJSON, IList<string> values)
    {
        var first = JsonConvert.DeserializeObject<List<FilterStepValue>>(values[0])?.FirstOrDefault();

        var description = step.Description ?? string.Empty;
        var field = first?.FieldName ?? string.Empty;
        var datasource = first?.DataSourceName ?? string.Empty;

        // Only the exact string "GreaterThan" maps to Descending. Any other operator, or no parsed
        // entry at all, gives Ascending.
        var direction = first?.Operator == "GreaterThan" ? "Descending" : "Ascending";
        var position = $"{direction}_{datasource}_{field}";

        var controlName = $"{position}";
        var id = $"__{position}";

        var locatorStrategy = $"[data-dyn-controlname=\"{controlName}\"]";

        var locator = new FusionLocator
        {
            ControlName = controlName,
            Id = id,
            LocatorStrategy = locatorStrategy,
            QueryType = SelectorQueryType,
            Type = ButtonType,
            TagName = ButtonType.ToLower(),
            Xpath = string.Empty,
            BrowserAction = BrowserClickAction
        };

        var locatorJson = JsonConvert.SerializeObject(locator, Formatting.None);
        var clickBlock = D365ClickBuildingBlock.Create(flowchartId, description, locatorJson, assets);
        DeveloperTraceRegistry.RecordFromStep(clickBlock.Id, step, nameof(FusionFilterHandler), $"AssetsGenerator.HandleStep -> {nameof(FusionFilterHandler)}.{nameof(HandleSetSorts)} -> {nameof(D365ClickBuildingBlock)}.{nameof(D365ClickBuildingBlock.Create)}");

        stepsJSON.Actions.Add(new JSONStep
        {
            Description = description,
            Locator = locator,
            ActionType = locator.BrowserAction
        });
    }

    /// <summary>
    /// Links the GetVariable output to the SetD365TextBlock input.
    /// </summary>
    private static void AddValueWire(BuildingBlock getVariableBlock, BuildingBlock textBlock, Assets assets)
    {
        // Takes the first flow property keyed "Result" on the variable block and the first keyed
        // "TokenizedText" on the text block. Both lookups depend on the blocks having already
        // added their properties to assets.FlowProperties.
        var outProp = assets.FlowProperties
            .Where(a => a.ParentBuildingBlockId == getVariableBlock.Id && a.Key == "Result")
            .FirstOrDefault();

        var inProp = assets.FlowProperties
            .Where(a => a.ParentBuildingBlockId == textBlock.Id && a.Key == "TokenizedText")
            .FirstOrDefault();

        // If either property is missing, no connection is added and no error is raised.
        if (outProp is not null && inProp is not null)
        {
            var connection = new FlowPropertyConnection
            {
                OutputFlowPropertyId = outProp.Id,
                InputFlowPropertyId = inProp.Id
            };
            assets.FlowPropertyConnections.Add(connection);
        }
    }

    /// <summary>
    /// values[4] is optional. Fewer than five entries, blank text, a JSON null, or any exception
    /// during deserialization all yield an empty list, so callers can use FirstOrDefault directly.
    /// </summary>
    private static List<FilterRecorderUiValue> TryParseRecorderUiValues(IList<string> values)
    {
        if (values.Count < 5 || string.IsNullOrWhiteSpace(values[4]))
        {
            return [];
        }

        try
        {
            return JsonConvert.DeserializeObject<List<FilterRecorderUiValue>>(values[4]) ?? [];
        }
        catch
        {
            return [];
        }
    }
}
