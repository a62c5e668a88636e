using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;
using Newtonsoft.Json;
using System;

namespace RSATMigrationFusion.Generators.Handlers.FusionHandlers;

/// <summary>
/// Handles RequestClose/RequestSubPageClose by emitting the Fusion close click.
/// </summary>
internal static class FusionCloseHandler
{
    // Description: Default title used when emitting a forced close action.
    private const string DefaultTitle = "Close";
    // Description: Title used for the explicit back button fallback when no control name is captured.
    private const string BackTitle = "Click Back";
    // Description: Fallback control name for the Fusion back button when generating absent control metadata.
    private const string DefaultBackControl = "SystemDefinedCloseButton";
    // Description: Selector format for Fusion close buttons referenced by their control name.
    private const string LocatorFormat = "[data-dyn-controlname=\"{0}\"]";
    // Description: Query type applied when locating a Fusion control via CSS.
    private const string QueryType = "SELECTOR";
    // Description: Control type expected when interacting with close buttons.
    private const string ControlTypeButton = "Button";
    // Description: HTML tag associated with Fusion close buttons.
    private const string TagNameButton = "button";
    // Description: Browser action that triggers the close button.
    private const string BrowserActionClick = "Click";

    /// <summary>
    /// Emits a Click action for RequestClose/RequestSubPageClose events, falling back to the back button when no control name is captured.
    /// </summary>
    /// <returns>True when the close action is handled and no further translation is needed.</returns>
    internal static bool HandleRequestClose(Guid flowchartId, RsatTestCaseStep step, string d365Url, string tempFolder, Assets assets, D365StepsJSON stepsJSON)
    {
        // Both branches return true, so callers always treat a close step as fully handled.
        string control = step.ControlName;
        // Null, empty or whitespace control names fall back to the system close button with a
        // "Click Back" title.
        if (string.IsNullOrWhiteSpace(control))
        {
            // Emit a back click when the close command omits a control name.
            CreateClickStep(flowchartId, BackTitle, DefaultBackControl, d365Url, tempFolder, assets, stepsJSON, DefaultBackControl, step);
            return true;
        }

        CreateClickStep(flowchartId, DefaultTitle, control, d365Url, tempFolder, assets, stepsJSON, control, step);
        return true;
    }

    /// <summary>
    /// Creates a generic Click step targeted at the close controls Fusion exposes.
    /// </summary>
    /// <param name="flowchartId">Identifier of the Flowchart the building block belongs to.</param>
    /// <param name="title">Descriptive title applied to the Click building block.</param>
    /// <param name="controlName">Name of the Fusion control that will receive the click.</param>
    /// <param name="d365Url">Base Fusion URL (unused but kept for future parity).</param>
    /// <param name="tempFolder">Temporary artifact folder injected by the dispatcher.</param>
    /// <param name="assets">Asset registry that stores the produced building block.</param>
    /// <param name="stepsJSON">Legacy JSON artifact appended with the Click action.</param>
    /// <param name="controlId">Identifier of the close control (unused).</param>
    private static void CreateClickStep(Guid flowchartId, string title, string controlName, string d365Url, string tempFolder, Assets assets, D365StepsJSON stepsJSON, string controlId, RsatTestCaseStep step)
    {
        FusionLocator locator = new()
        {
            ControlName = controlName,
            Id = "_" + controlName,
            LocatorStrategy = string.Format(LocatorFormat, controlName),
            QueryType = QueryType,
            Type = ControlTypeButton,
            TagName = TagNameButton,
            BrowserAction = BrowserActionClick,
            Xpath = string.Empty,
        };
        string serializedLocator = JsonConvert.SerializeObject(locator, Formatting.None);
        BuildingBlock clickBlock = D365ClickBuildingBlock.Create(
            flowchartId,
            title,
            serializedLocator,
            assets);
        DeveloperTraceRegistry.RecordFromStep(clickBlock.Id,
            step,
            nameof(FusionCloseHandler),
            "AssetsGenerator.HandleStep -> FusionCloseHandler.HandleRequestClose -> D365ClickBuildingBlock.Create");
        stepsJSON.Actions.Add(new JSONStep
        {
            Description = title == BackTitle ? "Back" : title,
            Locator = locator,
            ActionType = BrowserActionClick,
        });
    }
}
