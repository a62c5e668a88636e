/*
 * Builds a SetD365ComboBox building block and appends it, with its flow properties and their
 * stored text values, to the shared Assets lists. Create positions and registers the block, then
 * calls four helpers that each append FlowProperty records pointing back to the block by its Id.
 * Each property that carries a value gets a fresh Guid. That Guid is both its ValueId and the Id
 * of a new LTextEntity, which is how a property is matched to its string. identifierType is stored
 * in a set-value-by entry and also picks the shape of the selected-value entry.
 */
#region

using System;

#endregion

namespace RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;

internal static class D365ComboBoxBuildingBlock
{
    private const BuildingBlockType BlockType = BuildingBlockType.SetD365ComboBox;
    private const string HeaderKey = "Header";
    private const string ComboBoxKey = "ComboboxDropdown";
    private const string LocatorKey = "HeadlessRecorderLocator";
    private const string LTypeSignal = "LSignal";
    private const string LTypeText = "LText";
    private const string TokenizedTextKey = "TokenizedText";
    /// <summary>
    /// Written into a property's Value to mark that its ValueId refers to an LTextEntity, whose
    /// Value holds the actual string.
    /// </summary>
    private const string LTextEntityValue = "LeapTest.Entities.LValues.LTextEntity";
    /// <summary>
    /// Sort orders are strings; only the Text-case combobox entry uses "1", and every other
    /// property of this block uses "0".
    /// </summary>
    private const string SortOrderHeader = "0";
    private const string SortOrderComboBox = "1";
    private const string SortOrderLocator = "0";

    /// <summary>
    /// identifierType defaults to "Index". Only the exact, case-sensitive string "Text" selects the
    /// options-string form, and whatever is passed is also stored verbatim as the set-value-by
    /// text.
    /// </summary>
    internal static BuildingBlock Create(Guid flowchartId, string title, string locator, string value, Assets assets,
        string identifierType = "Index")
    {
        var nextBlockPosition = Helpers.CalculateNextBlockPosition(flowchartId, assets);

        var block = new BuildingBlock
        {
            FlowchartId = flowchartId,
            Title = title, Position = nextBlockPosition,
            Type = BlockType
        };

        assets.BuildingBlocks.Add(block);

        // Records are appended in header, set-value-by, value, locator order; display order is
        // carried separately by each record's SortOrder.
        AddHeaderProperty(block.Id, title, assets);
        AddDropdownSetValueBy(block.Id, assets, identifierType);
        AddComboboxValueProperty(block.Id, value, assets, identifierType);
        AddLocatorProperty(block.Id, locator, assets);

        return block;
    }

    /// <summary>
    /// The header holds the title directly and has no stored value: ValueId is null, LType is
    /// LSignal and no entity is added.
    /// </summary>
    private static void AddHeaderProperty(Guid blockId, string title, Assets assets)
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

    private static void AddDropdownSetValueBy(Guid blockId, Assets assets, string identifierType)
    {
        // One Guid serves as both the property's ValueId and the entity's Id, which is how the two
        // records are matched.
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

    private static void AddComboboxValueProperty(Guid blockId, string value, Assets assets, string identifierType)
    {
        // With "Text", one ComboBox property holds a composed options string. Any other
        // identifierType, including null or "text", adds an Index TypeTextBlock parent plus a
        // TokenizedText child holding the raw value.
        if (identifierType == "Text")
        {
            var textValueId = Guid.NewGuid();

            assets.FlowProperties.Add(new FlowProperty
            {
                ParentBuildingBlockId = blockId,
                ParentFlowPropertyId = null,
                Type = FlowPropertyType.ComboBox,
                Key = ComboBoxKey,
                Title = string.Empty,
                SortOrder = SortOrderComboBox,
                ValueId = textValueId,
                LType = LTypeText,
                Value = LTextEntityValue,
                ConnectedTo = string.Empty
            });

            // For value "Blue" the stored text is "Options: Blue: Blue SelectedValue: Blue",
            // listing the value as the sole option and as the selection.
            assets.LTextEntities.Add(new LTextEntity
            {
                Id = textValueId,
                Value = $"Options: {value}: {value} SelectedValue: {value}"
            });
        }
        else
        {
            // The parent carries no value of its own; it exists so the TokenizedText child can
            // hang under it via ParentFlowPropertyId.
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

            assets.FlowProperties.Add(parentProp);

            Guid textValueId = Guid.NewGuid();

            // ParentFlowPropertyId is read from parentProp.Id after the parent was built, so the
            // child points at the record stored above.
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

            assets.LTextEntities.Add(new LTextEntity
            {
                Id = textValueId,
                Value = value
            });
        }
    }

    /// <summary>
    /// The locator string is stored verbatim; it is not checked for null or empty here.
    /// </summary>
    private static void AddLocatorProperty(Guid blockId, string locator, Assets assets)
    {
        var textValueId = Guid.NewGuid();

        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = blockId,
            Key = LocatorKey,
            Title = string.Empty,
            ParentFlowPropertyId = null,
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
