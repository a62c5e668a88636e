/*
 * Turns a reset-filter step into one click block on the filter's clear button, recorded with
 * DeveloperTraceRegistry, plus a matching JSONStep appended to stepsJson.Actions that is described
 * by the step's own description.
 */
namespace RSATMigrationFusion.Generators.Handlers.FusionHandlers;

using Newtonsoft.Json;
using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;

/// <summary>
/// Handles reset filter steps by clicking the filter clear button.
/// Produces a Fusion steps JSON entry with selector-based click locator.
/// </summary>
internal static class FusionFilterResetHandler
{
    private const string BrowserClickAction = "Click";
    private const string QueryTypeSelector = "SELECTOR";
    private const string LocatorTypeButton = "Button";
    private const string TagNameButton = "button";
    private const string LocatorFormat = "[data-dyn-controlname=\"{0}\"]";

    internal static void HandleReset(Guid flowchartId, RsatTestCaseStep step, Assets assets, D365StepsJSON stepsJson)
    {
        // With FilterControlName "Cust", the target is "Cust_ResetFilters". When FilterControlName
        // is blank, the step's ControlName is used unchanged, or an empty string if that is null
        // too.
        var controlName = string.IsNullOrWhiteSpace(step.FilterControlName)
            ? step.ControlName ?? string.Empty
            : step.FilterControlName + "_ResetFilters";

        var title = "Click Clear";
        // Exact attribute match, for example [data-dyn-controlname="Cust_ResetFilters"].
        var locatorStrategy = string.Format(LocatorFormat, controlName);

        var locator = new FusionLocator
        {
            ControlName = controlName,
            Id = string.Empty,
            LocatorStrategy = locatorStrategy,
            QueryType = QueryTypeSelector,
            Type = LocatorTypeButton,
            Xpath = string.Empty,
            TagName = TagNameButton,
            BrowserAction = BrowserClickAction
        };

        var locatorJson = JsonConvert.SerializeObject(locator, Formatting.None);

        var clickResetBlock = D365ClickBuildingBlock.Create(flowchartId, title, locatorJson, assets);
        DeveloperTraceRegistry.RecordFromStep(clickResetBlock.Id, step, nameof(FusionFilterResetHandler), $"AssetsGenerator.HandleStep -> {nameof(FusionFilterResetHandler)}.{nameof(HandleReset)} -> {nameof(D365ClickBuildingBlock)}.{nameof(D365ClickBuildingBlock.Create)}");

        stepsJson.Actions.Add(new JSONStep
        {
            Description = step.Description ?? string.Empty,
            Locator = locator,
            ActionType = BrowserClickAction
        });
    }
}
