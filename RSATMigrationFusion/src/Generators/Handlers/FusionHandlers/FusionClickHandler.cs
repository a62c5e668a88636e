using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;
using Newtonsoft.Json;
using System;

namespace RSATMigrationFusion.Generators.Handlers.FusionHandlers;

/// <summary>
/// Handles Click commands by creating Click building blocks with Fusion locators.
/// </summary>
internal static class FusionClickHandler
{
    // Description: Provides the default fallback title for click blocks when labels are missing.
    private const string DefaultClickTitle = "Click Element";
    // Description: Formatting string used when a control label is available for click blocks.
    private const string ClickTitleFormat = "Click {0}";
    // Description: Attribute identifying the form element tied to a click event.
    private const string DataDynFormNameAttribute = "data-dyn-form-name";
    // Description: Attribute identifying the control name within a click event payload.
    private const string DataDynControlNameAttribute = "data-dyn-controlname";
    // Description: XPath template for scoping by both form and control context.
    private const string XPathFormat = "//*[@{0}='{1}']//*[@{2}='{3}']";
    // Description: Selector format applied when building locator instructions for the Fusion UI.
    private const string LocatorFormat = "[data-dyn-controlname=\"{0}\"]";
    // Description: Treeitem selector format for navigation elements in Fusion.
    private const string TreeItemLocatorFormat = "[data-dyn-title=\"{0}\"][role=\"treeitem\"]";
    // Description: Selector format for items using data-dyn-title.
    private const string TitleLocatorFormat = "[data-dyn-title=\"{0}\"]";
    private const string ControlTypeTreeItem = "treeitem";
    // Description: Control type descriptor indicating the element should be treated as a button.
    private const string ButtonTypeKeyword = "Button";
    private const string ButtonType = "Button";
    private const string ButtonTagName = "button";
    private const string LinkType = "link";
    private const string LinkTagName = "a";
    private const string SelectorQueryType = "SELECTOR";
    private const string BrowserClickAction = "Click";

    internal static void HandleClick(Guid flowchartId, RsatTestCaseStep step, string d365Url, string tempFolder, Assets assets, D365StepsJSON stepsJSON, bool isNavigation = false)
    {
        string control = step.ControlName ?? string.Empty;
        string form = step.FormName ?? string.Empty;
        string title = GetClickTitle(step.ControlLabel);
        string xpath = string.Format(XPathFormat, DataDynFormNameAttribute, form, DataDynControlNameAttribute, control);
        // Navigation clicks match on data-dyn-title rather than data-dyn-controlname, so the
        // control name must hold the visible title for them to resolve.
        string locatorStrategy = isNavigation 
            ? GetNavigationLocator(step.ControlType, control)
            : string.Format(LocatorFormat, control);
        
        // The element kind comes from the step's ControlType, not from the locator strategy chosen
        // above.
        var (controlType, tagName) = GetControlTypeAndTag(step.ControlType);

        FusionLocator fusionLocator = new()
        {
            ControlName = control,
            Id = string.Empty,
            LocatorStrategy = locatorStrategy,
            QueryType = SelectorQueryType,
            Type = controlType,
            TagName = tagName,
            Xpath = xpath,
            BrowserAction = BrowserClickAction,
        };

        string serializedLocator = JsonConvert.SerializeObject(fusionLocator, Formatting.None);

        BuildingBlock clickBlock = D365ClickBuildingBlock.Create(
            flowchartId,
            title,
            serializedLocator,
            assets);
        DeveloperTraceRegistry.RecordFromStep(
            clickBlock.Id,
            step,
            nameof(FusionClickHandler),
            "AssetsGenerator.HandleStep -> case \"Click/ExecuteHyperlink/TabShown\" -> FusionClickHandler.HandleClick -> D365ClickBuildingBlock.Create");

        stepsJSON.Actions.Add(
            new JSONStep
            {
                Description = step.ControlLabel ?? "",
                Locator = fusionLocator,
                ActionType = fusionLocator.BrowserAction
            });
    }

    private static string GetClickTitle(string? controlLabel)
    {
        return string.IsNullOrWhiteSpace(controlLabel)
            ? DefaultClickTitle
            : string.Format(ClickTitleFormat, controlLabel);
    }

    private static string GetNavigationLocator(string? controlType, string control)
    {
        // Only a ControlType equal to "treeitem", ignoring case, adds the role filter; any other
        // type matches by title alone.
        if (!string.Equals(controlType, ControlTypeTreeItem, StringComparison.OrdinalIgnoreCase))
        {
            return string.Format(TitleLocatorFormat, control);
        }

        return string.Format(TreeItemLocatorFormat, control);
    }

    private static (string ControlType, string TagName) GetControlTypeAndTag(string? controlType)
    {
        // Any ControlType containing "Button", in any case, maps to a button tag, for example
        // "CommandButton"; everything else, including null, is treated as a link.
        if (!string.IsNullOrWhiteSpace(controlType) &&
            controlType.Contains(ButtonTypeKeyword, StringComparison.OrdinalIgnoreCase))
        {
            return (ButtonType, ButtonTagName);
        }

        return (LinkType, LinkTagName);
    }

        /// <summary>
        /// Handles a back-button click event by creating a Click action for the SystemDefinedCloseButton control.
        /// </summary>
        internal static void HandleBackButton(Guid flowchartId, RsatTestCaseStep step, string d365Url, string tempFolder, Assets assets, D365StepsJSON stepsJSON, bool isNavigation = false)
        {
            string control = step.ControlName ?? string.Empty;
            string form = step.FormName ?? string.Empty;
            const string title = "Click Back";
            // The format string has no placeholder, so the selector is always the fixed close
            // button regardless of the step's control.
            string locatorStrategy = string.Format("[data-dyn-controlname=\"SystemDefinedCloseButton\"]", control);
            var locator = new FusionLocator
            {
                ControlName = "SystemDefinedCloseButton",
                Id = step.FormId + "_SystemDefinedCloseButton",
                LocatorStrategy = locatorStrategy,
                QueryType = SelectorQueryType,
                Type = "Button",
                TagName = ButtonTagName,
                BrowserAction = BrowserClickAction
            };
            string serializedLocator = JsonConvert.SerializeObject(locator, Formatting.None);
            BuildingBlock clickBlock = D365ClickBuildingBlock.Create(
                flowchartId,
                title,
                serializedLocator,
                assets);
            DeveloperTraceRegistry.RecordFromStep(
                clickBlock.Id,
                step,
                nameof(FusionClickHandler),
                "AssetsGenerator.HandleStep -> FusionClickHandler.HandleBackButton -> D365ClickBuildingBlock.Create");
            stepsJSON.Actions.Add(new JSONStep
            {
                Description = "Back",
                Locator = locator,
                ActionType = locator.BrowserAction
            });
        }
}
