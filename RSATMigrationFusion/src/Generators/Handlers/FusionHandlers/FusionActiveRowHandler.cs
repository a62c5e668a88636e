/*
 * Turns a grid row-selection step into a row-selection building block and a matching steps-JSON
 * action. HandleActiveRow reads the row value, has CreateLocator build a locator whose grid part
 * carries either a row index or the mark-active-row flag, serializes that locator for
 * SetD365SelectRowBlock.Create, records a trace against the new block's id, and appends a JSONStep
 * that reuses the same locator and row value.
 */
using Newtonsoft.Json;
using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;
using System;

namespace RSATMigrationFusion.Generators.Handlers.FusionHandlers;

/// <summary>
/// Handles MarkActiveRow and grid row selection steps for Fusion grids by emitting SetD365SelectRow blocks and metadata.
/// </summary>
internal static class FusionActiveRowHandler
{
    private const string DefaultTitle = "Select Row";
    private const string TitleFormat = "Select Row {0}";
    private const string GridLocatorSelector = "[data-dyn-controlname=\"Grid\"]";
    private const string QueryType = "SELECTOR";
    private const string ControlType = "Any";
    private const string TagName = "div";
    private const string BrowserAction = "RowSelection";
    private const string Strategy = "index";

    internal static void HandleActiveRow(
        Guid flowchartId,
        RsatTestCaseStep step,
        string d365Url,
        string tempFolder,
        Assets assets,
        D365StepsJSON stepsJSON)
    {
        // Only the exact, case-sensitive command name "MarkActiveRow" sets this flag; every other
        // command is handled as selecting a row by index.
        bool markActiveRow = step.CommandName == "MarkActiveRow";
        string control = step.ControlName
            ?? String.Empty;
        // Whitespace-only values come back as an empty string, which CreateLocator then reads as
        // row 0.
        string rowIndex = GetRowValue(step);
        FusionLocator locator = CreateLocator(control, rowIndex, markActiveRow);

        string title = GetTitle(step.ControlLabel);
        string serializedLocator = JsonConvert.SerializeObject(locator, Formatting.None);
        // The raw row string is passed on unchanged, even for MarkActiveRow, where the locator's
        // RowIndex is fixed at -1.
        BuildingBlock block = SetD365SelectRowBlock.Create(flowchartId, title, serializedLocator, assets, rowIndex);
        DeveloperTraceRegistry.RecordFromStep(
            block.Id,
            step,
            nameof(FusionActiveRowHandler),
            "AssetsGenerator.HandleStep -> case \"MarkActiveRow\" -> FusionActiveRowHandler.HandleActiveRow -> SetD365SelectRowBlock.Create");

        stepsJSON.Actions.Add(new JSONStep
        {
            Description = step.ControlLabel ?? string.Empty,
            Locator = locator,
            ActionType = locator.BrowserAction,
            Value = rowIndex
        });
    }

    private static FusionLocator CreateLocator(string control, string value, bool markActiveRow)
    {
        // The selector always targets the control named "Grid", while ControlName keeps the step's
        // own control. Example: value "3" gives RowIndex 3, an empty value gives 0, and
        // MarkActiveRow gives -1 whatever the value; a non-numeric value makes Convert.ToInt32
        // throw a FormatException.
        return new FusionLocator
        {
            ControlName = control,
            Id = string.Empty,
            LocatorStrategy = GridLocatorSelector,
            QueryType = QueryType,
            Type = ControlType,
            Xpath = string.Empty,
            TagName = TagName,
            BrowserAction = BrowserAction,
            Grid = new GridLocator
            {
                RowIndex = markActiveRow ? -1 : Convert.ToInt32(String.IsNullOrWhiteSpace(value) ? "0" : value),
                Strategy = Strategy,
                ControlName = control,
                IsMarkActiveRow = markActiveRow
            }
        };
    }

    private static string GetRowValue(RsatTestCaseStep step)
    {
        if (!String.IsNullOrWhiteSpace(step.Value))
        {
            return step.Value;
        }

        return String.Empty;
    }

    private static string GetTitle(string? controlLabel)
    {
        return String.IsNullOrWhiteSpace(controlLabel)
            ? DefaultTitle
            : String.Format(TitleFormat, controlLabel);
    }
}
