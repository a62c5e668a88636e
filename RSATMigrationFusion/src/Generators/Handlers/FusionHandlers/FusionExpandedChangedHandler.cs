/*
 * Turns one expander step into two outputs: a panel-state block for the flowchart and a matching
 * JSONStep appended to the caller's D365StepsJSON. Both use the same FusionLocator instance, so
 * the block's serialized locator JSON and the step's locator carry identical values.
 */
using System;
using Newtonsoft.Json;
using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;

namespace RSATMigrationFusion.Generators.Handlers.FusionHandlers;

/// <summary>
/// Handles the ExpandedChanged RSAT command — a Dynamics 365 tab/section expander click.
/// Emits a SetD365PanelStateBlock with a direct <c>button</c> XPath locator.
/// </summary>
internal static class FusionExpandedChangedHandler
{
    private const string DefaultExpanderTitle = "Click to expand or collapse";
    private const string ExpanderTitleFormat = "Set {0}";
    private const string DataDynFormNameAttribute = "data-dyn-form-name";
    private const string DataDynControlNameAttribute = "data-dyn-controlname";
    private const string XPathFormat = "//*[@{0}='{1}']//*[@{2}='{3}']";
    private const string ExpanderButtonSuffix = "//button";
    private const string LocatorFormat = "[data-dyn-controlname=\"{0}\"]";
    private const string SelectorQueryType = "SELECTOR";
    private const string ExpanderType = "Expander";
    private const string ExpanderTagName = "button";
    private const string ExpanderBrowserAction = "Expander";

    internal static void HandleExpandedChanged(
        Guid flowchartId,
        RsatTestCaseStep step,
        string d365Url,
        string tempFolder,
        Assets assets,
        D365StepsJSON stepsJSON)
    {
        // Null names become empty strings so the XPath and selector still format. An empty form
        // name yields a predicate that matches an empty attribute value.
        var controlName = step.ControlName ?? string.Empty;
        var formName = step.FormName ?? string.Empty;
        // A label of "General" gives the title "Set General". A null, empty or whitespace label
        // falls back to the default title.
        var expanderTitle = !string.IsNullOrWhiteSpace(step.ControlLabel)
            ? string.Format(ExpanderTitleFormat, step.ControlLabel)
            : DefaultExpanderTitle;
        var toBeExpanded = step.Value == "1"; // Value "1" = expand, "0" = collapse

        // Well-known pattern for FastTab section expanders in D365 Finance.
        var buttonXpath = string.Format(XPathFormat,
            DataDynFormNameAttribute, formName,
            DataDynControlNameAttribute, controlName) + ExpanderButtonSuffix;

        var locator = new FusionLocator
        {
            ControlName = controlName,
            Id = string.Empty,
            LocatorStrategy = string.Format(LocatorFormat, controlName),
            QueryType = SelectorQueryType,
            Type = ExpanderType,
            TagName = ExpanderTagName,
            Xpath = buttonXpath,
            BrowserAction = ExpanderBrowserAction
        };

        var locatorJson = JsonConvert.SerializeObject(locator, Formatting.None);

        // The last argument is the inverse of toBeExpanded, so Value "1" passes false and any
        // other value, including null, passes true.
        SetD365PanelStateBlock.Create(flowchartId, expanderTitle, locatorJson, assets, !toBeExpanded);

        // The step value is toBeExpanded: "1" writes "true" and anything else writes "false".
        stepsJSON.Actions.Add(new JSONStep
        {
            Description = step.ControlLabel ?? "",
            Locator = locator,
            ActionType = locator.BrowserAction,
            Value = step.Value == "1" ? "true" : "false"
        });
    }
}
