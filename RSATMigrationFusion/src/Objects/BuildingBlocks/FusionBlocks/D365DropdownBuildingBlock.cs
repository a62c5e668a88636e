/*
 * Builds a SetD365Dropdown block by the same steps as the combobox builder. It positions and
 * registers the block, then appends header, set-value-by, value and locator flow properties, each
 * parented to the block's Id. Each valued property is linked to a new LTextEntity by sharing one
 * fresh Guid as ValueId and entity Id. Here identifierType has no default. In the Text case the
 * value is stored as a Dictionary property keyed DynamicValuesDropdown rather than as a ComboBox
 * property.
 */
#region

using System;

#endregion

namespace RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;

internal static class D365DropdownBuildingBlock
{
    private const BuildingBlockType BlockType = BuildingBlockType.SetD365Dropdown; // "SetD365Dropdown"
    private const string HeaderKey = "Header";
    private const string DropdownKey = "DynamicValuesDropdown";
    private const string LocatorKey = "HeadlessRecorderLocator";
    private const string LTypeSignal = "LSignal";
    private const string LTypeText = "LText";
    private const string TokenizedTextKey = "TokenizedText";
    private const string LTextEntityValue = "LeapTest.Entities.LValues.LTextEntity";
    private const string SortOrderHeader = "0";
    /// <summary>
    /// Used only by the Text-case DynamicValuesDropdown entry; the Index-case parent and child stay
    /// at "0".
    /// </summary>
    private const string SortOrderDropdown = "1";
    private const string SortOrderLocator = "0";

    /// <summary>
    ///     Creates a D365 Dropdown Fusion block with the given parameters, adding all necessary flow properties.
    /// </summary>
    internal static BuildingBlock Create(Guid flowchartId, string title, string locator, string value, Assets assets, string identifierType)
    {
        // Position is computed from the flowchart id and the current assets before this block
        // joins assets.BuildingBlocks.
        IntVector2 nextBlockPosition = Helpers.CalculateNextBlockPosition(flowchartId, assets);

        BuildingBlock block = new()
        {
            FlowchartId = flowchartId,
            Title = title,
            Position = nextBlockPosition,
            Type = BlockType
        };

        assets.BuildingBlocks.Add(block);

        // All four helpers receive block.Id rather than the block, so their records refer back to
        // it only by that id.
        AddHeader(block.Id, title, assets);
        AddDropdownSetValueBy(block.Id, assets, identifierType);
        AddDropdownValue(block.Id, value, assets, identifierType);
        AddLocator(block.Id, locator, assets);

        return block;
    }

    private static void AddHeader(Guid blockId, string title, Assets assets)
    {
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = blockId,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Header,
            Key = HeaderKey,
            Title = title,
            SortOrder = SortOrderHeader,
            ValueId = null,
            LType = LTypeSignal,
            Value = string.Empty,
            ConnectedTo = string.Empty
        });
    }

    /// <summary>
    /// identifierType is stored unchanged as the text of the D365OptionSetValueBy Dictionary entry,
    /// so it records what the caller passed even when it is neither "Text" nor "Index".
    /// </summary>
    private static void AddDropdownSetValueBy(Guid blockId, Assets assets, string identifierType)
    {
        var textValueId = Guid.NewGuid();

        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = blockId,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Dictionary,
            Key = "D365OptionSetValueBy",
            Title = "",
            SortOrder = SortOrderHeader,
            ValueId = textValueId,
            LType = LTypeText,
            Value = LTextEntityValue,
            ConnectedTo = string.Empty
        });

        assets.LTextEntities.Add(new LTextEntity
        {
            Id = textValueId,
            Value = identifierType
        });
    }

    private static void AddDropdownValue(Guid blockId, string value, Assets assets, string identifierType)
    {
        // Only the exact string "Text" takes this branch; null, "Index" or any other casing fall
        // through to the index form below.
        if (identifierType == "Text")
        {
            var textValueId = Guid.NewGuid();

            assets.FlowProperties.Add(new FlowProperty
            {
                ParentBuildingBlockId = blockId,
                ParentFlowPropertyId = null,
                Type = FlowPropertyType.Dictionary,
                Key = DropdownKey,
                Title = string.Empty,
                SortOrder = SortOrderDropdown,
                ValueId = textValueId,
                LType = LTypeText,
                Value = LTextEntityValue,
                ConnectedTo = string.Empty
            });

            // For value "Net 30" the entity text becomes "Options: Net 30: Net 30 SelectedValue:
            // Net 30".
            assets.LTextEntities.Add(new LTextEntity
            {
                Id = textValueId,
                Value = $"Options: {value}: {value} SelectedValue: {value}"
            });
        }
        else
        {
            // A value-less TypeTextBlock keyed "Index" that serves only as the parent of the
            // TokenizedText entry added next.
            FlowProperty parentProp = new()
            {
                ParentBuildingBlockId = blockId,
                ParentFlowPropertyId = null,
                Type = FlowPropertyType.TypeTextBlock,
                Key = "Index",
                Title = string.Empty,
                SortOrder = SortOrderHeader,
                ValueId = null,
                LType = LTypeSignal,
                Value = string.Empty,
                ConnectedTo = string.Empty
            };

            // Added to the list before the child is created; the child takes its
            // ParentFlowPropertyId from this object's Id.
            assets.FlowProperties.Add(parentProp);

            Guid textValueId = Guid.NewGuid();

            assets.FlowProperties.Add(new FlowProperty
            {
                ParentBuildingBlockId = blockId,
                ParentFlowPropertyId = parentProp.Id,
                Type = FlowPropertyType.TokenizedText,
                Key = TokenizedTextKey,
                Title = string.Empty,
                SortOrder = SortOrderHeader,
                ValueId = textValueId,
                LType = LTypeText,
                Value = LTextEntityValue,
                ConnectedTo = string.Empty
            });

            // In the index form the raw value, for example "2", is stored with no Options wrapper.
            assets.LTextEntities.Add(new LTextEntity
            {
                Id = textValueId,
                Value = value
            });
        }
    }

    /// <summary>
    /// Stores the locator verbatim in an LTextEntity under the HeadlessRecorderLocator key, with
    /// the same "0" sort order as the header.
    /// </summary>
    private static void AddLocator(Guid blockId, string locator, Assets assets)
    {
        var textValueId = Guid.NewGuid();

        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = blockId,
            ParentFlowPropertyId = null,
            Key = LocatorKey,
            Title = string.Empty,
            Type = FlowPropertyType.Text,
            SortOrder = SortOrderLocator,
            ValueId = textValueId,
            LType = LTypeText,
            Value = LTextEntityValue,
            ConnectedTo = string.Empty
        });

        assets.LTextEntities.Add(new LTextEntity
        {
            Id = textValueId,
            Value = locator
        });
    }
}
