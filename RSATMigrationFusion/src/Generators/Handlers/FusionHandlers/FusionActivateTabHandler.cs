using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;
using Newtonsoft.Json;
using System;

namespace RSATMigrationFusion.Generators.Handlers.FusionHandlers;

/// <summary>
/// Handles ActivateTab commands by creating Click building blocks targeted at Fusion tab headers (role="tab").
/// </summary>
internal static class FusionActivateTabHandler
{
    // Description: Provides the default fallback title for activate tab blocks when labels are missing.
    private const string DefaultClickTitle = "Click Element";
    // Description: Formatting string used when a control label is available for activate tab blocks.
    private const string ClickTitleFormat = "Click {0}";
    // Description: Attribute identifying the form element tied to an activate tab action.
    private const string DataDynFormNameAttribute = "data-dyn-form-name";
    // Description: Attribute identifying the control name within an activate tab action.
    private const string DataDynControlNameAttribute = "data-dyn-controlname";
    // Description: XPath template for scoping by both form and control context during a tab click.
    private const string XPathFormat = "//*[@{0}='{1}']//*[@{2}='{3}']";
    // Description: CSS selector format that targets a tab header created by Fusion.
    private const string LocatorFormat = "[data-dyn-controlname=\"{0}\"][role=\"tab\"]";
    // Description: Control type assigned to the generated Fusion locator.
    private const string ButtonType = "Button";
    // Description: HTML tag expected when activating Fusion tabs.
    private const string LiTagName = "li";
    // Description: Query type used when Fusion responds to CSS selector targeting.
    private const string SelectorQueryType = "SELECTOR";
    // Description: Browser action that executes the Fusion tab click.
    private const string BrowserClickAction = "Click";

    /// <summary>
    /// Generates a click block for Fusion tab headers and records the action in the steps JSON.
    /// </summary>
    /// <param name="flowchartId">Identifier of the active flowchart.</param>
    /// <param name="step">ActivateTab step being translated.</param>
    /// <param name="d365Url">Base Fusion URL (unused).</param>
    /// <param name="tempFolder">Output folder supplied by the handler dispatcher (unused but kept for parity).</param>
    /// <param name="assets">Asset registry where the building block is persisted.</param>
    /// <param name="stepsJSON">Legacy JSON artifact appended with the action description.</param>
    internal static void HandleActivateTab(Guid flowchartId, RsatTestCaseStep step, string d365Url, string tempFolder, Assets assets, D365StepsJSON stepsJSON)
    {
        // Missing form or control names become empty strings, so the selector and XPath are still
        // built and simply carry empty attribute values.
        string control = step.ControlName ?? string.Empty;
        string form = step.FormName ?? string.Empty;
        string title = GetClickTitle(step.ControlLabel);
        string xpath = string.Format(XPathFormat, DataDynFormNameAttribute, form, DataDynControlNameAttribute, control);
        // The selector targets the element named after the control plus "_header", so a control
        // "General" yields [data-dyn-controlname="General_header"][role="tab"]; the XPath still
        // scopes by the bare control name.
        string locatorStrategy = string.Format(LocatorFormat, control + "_header");

        FusionLocator fusionLocator = new()
        {
            ControlName = control + "_header",
            Id = string.Empty,
            LocatorStrategy = locatorStrategy,
            QueryType = SelectorQueryType,
            Type = ButtonType,
            TagName = LiTagName,
            Xpath = xpath,
            BrowserAction = BrowserClickAction
        };

        // The locator is serialized compactly for the block, while the same object goes
        // unserialized into the steps list, so both describe one target.
        string serializedLocator = JsonConvert.SerializeObject(fusionLocator, Formatting.None);

        BuildingBlock clickBlock = D365ClickBuildingBlock.Create(
            flowchartId,
            title,
            serializedLocator,
            assets);
        // The trace is recorded only after the block exists, since it is keyed by the new block's
        // Id.
        DeveloperTraceRegistry.RecordFromStep(
            clickBlock.Id,
            step,
            nameof(FusionActivateTabHandler),
            "AssetsGenerator.HandleStep -> FusionActivateTabHandler.HandleActivateTab -> D365ClickBuildingBlock.Create");

        stepsJSON.Actions.Add(
            new JSONStep
            {
                Description = step.ControlLabel ?? "",
                Locator = fusionLocator,
                ActionType = fusionLocator.BrowserAction
            });
    }

    /// <summary>
    /// Chooses an appropriate title for the click block based on the Fusion control label.
    /// </summary>
    /// <param name="controlLabel">Label associated with the Fusion tab control.</param>
    /// <returns>Readable title used in logs and artifacts.</returns>
    private static string GetClickTitle(string? controlLabel)
    {
        // Whitespace-only labels count as missing, so they never produce a title like "Click  ".
        return string.IsNullOrWhiteSpace(controlLabel)
            ? DefaultClickTitle
            : string.Format(ClickTitleFormat, controlLabel);
    }
}
