/*
 * Builds a SetD365RadioButton block and appends it with its flow properties to the shared Assets
 * lists. Create positions and registers the block, then adds four entries, each pointing to the
 * block by its Id: a header carrying the title, a D365OptionSetValueBy entry recording
 * identifierType, the selected-value entry and a locator entry. Each valued entry gets a new
 * LTextEntity sharing one fresh Guid with the property's ValueId. Depending on identifierType, the
 * selected value is stored either as a DynamicValuesDropdown Dictionary entry or as an Index
 * TypeTextBlock with a TokenizedText child.
 */
#region

using System;

#endregion

namespace RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;

/// <summary>
///     Helper class for creating "SetD365RadioButton" Fusion blocks in a new format,
///     following the same pattern as the SetD365ToggleBlock.
/// </summary>
internal static class SetD365RadioBlock
{
    private const string HeaderKey = "Header";
    /// <summary>
    /// The Text-case radio value uses the same key and Dictionary type as the dropdown builder's
    /// Text-case entry.
    /// </summary>
    private const string DictionaryKey = "DynamicValuesDropdown";
    private const string LocatorKey = "HeadlessRecorderLocator";
    private const string EmptyString = "";
    private const string LSignalType = "LSignal";
    private const string LTextType = "LText";
    private const string LTextEntityValueType = "LeapTest.Entities.LValues.LTextEntity";
    /// <summary>
    /// Every property of this block, including the nested TokenizedText child, uses sort order "0".
    /// </summary>
    private const string SortOrderZero = "0";
    private const string TokenizedTextKey = "TokenizedText";

    /// <summary>
    /// identifierType is required; only the exact string "Text" selects the options-string form,
    /// while anything else, null included, takes the index form.
    /// </summary>
    internal static BuildingBlock Create(Guid flowchartId, string title, string locator, string selectedValue,
        Assets assets, string identifierType)
    {
        // Computed from the flowchart id and current assets before this block is added to
        // assets.BuildingBlocks.
        var nextBlockPosition = Helpers.CalculateNextBlockPosition(flowchartId, assets);

        var block = new BuildingBlock
        {
            FlowchartId = flowchartId,
            Title = title,
            Position = nextBlockPosition,
            Type = BuildingBlockType.SetD365RadioButton
        };
        assets.BuildingBlocks.Add(block);

        // Add flow properties
        AddHeaderProperty(block, assets, title);
        // Takes block.Id while the neighbouring helpers take the block itself; each reads only the
        // Id.
        AddDropdownSetValueBy(block.Id, assets, identifierType);
        AddRadioValueProperty(block, assets, selectedValue, identifierType);
        AddTextProperty(block, assets, locator);

        return block;
    }

    private static void AddHeaderProperty(BuildingBlock block, Assets assets, string headerTitle)
    {
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Header,
            Key = HeaderKey,
            Title = headerTitle,
            SortOrder = SortOrderZero,
            ValueId = null,
            LType = LSignalType,
            Value = EmptyString,
            ConnectedTo = EmptyString
        });
    }

    /// <summary>
    /// Stores identifierType verbatim, so a value other than "Text" or "Index" is recorded as
    /// given, while the value entry takes the index form.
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
            SortOrder = SortOrderZero,
            ValueId = textValueId,
            LType = LTextType,
            Value = LTextEntityValueType,
            ConnectedTo = EmptyString
        });

        assets.LTextEntities.Add(new LTextEntity
        {
            Id = textValueId,
            Value = identifierType
        });
    }

    private static void AddRadioValueProperty(BuildingBlock block, Assets assets, string selectedValue,
        string identifierType)
    {
        if (identifierType == "Text")
        {
            var textValueId = Guid.NewGuid();

            assets.FlowProperties.Add(new FlowProperty
            {
                ParentBuildingBlockId = block.Id,
                ParentFlowPropertyId = null,
                Type = FlowPropertyType.Dictionary,
                Key = DictionaryKey,
                Title = EmptyString,
                SortOrder = SortOrderZero,
                ValueId = textValueId,
                LType = LTextType,
                Value = LTextEntityValueType,
                ConnectedTo = EmptyString
            });

            // For selectedValue "Yes" this stores "Options: Yes: Yes SelectedValue: Yes".
            assets.LTextEntities.Add(new LTextEntity
            {
                Id = textValueId,
                Value = $"Options: {selectedValue}: {selectedValue} SelectedValue: {selectedValue}"
            });
        }
        else
        {
            // This parent holds no value; it only anchors the TokenizedText child through
            // ParentFlowPropertyId.
            FlowProperty parentProp = new()
            {
                ParentBuildingBlockId = block.Id,
                ParentFlowPropertyId = null,
                Type = FlowPropertyType.TypeTextBlock,
                Key = "Index",
                Title = string.Empty,
                SortOrder = SortOrderZero,
                ValueId = null,
                LType = LSignalType,
                Value = string.Empty,
                ConnectedTo = string.Empty
            };

            // The child reads parentProp.Id after this add, so it links to the record that was
            // stored.
            assets.FlowProperties.Add(parentProp);

            Guid textValueId = Guid.NewGuid();

            assets.FlowProperties.Add(new FlowProperty
            {
                ParentBuildingBlockId = block.Id,
                ParentFlowPropertyId = parentProp.Id,
                Type = FlowPropertyType.TokenizedText,
                Key = TokenizedTextKey,
                Title = string.Empty,
                SortOrder = SortOrderZero,
                ValueId = textValueId,
                LType = LTextType,
                Value = LTextEntityValueType,
                ConnectedTo = string.Empty
            });

            // In the index form selectedValue, for example "1", is stored as-is without the
            // Options wrapper.
            assets.LTextEntities.Add(new LTextEntity
            {
                Id = textValueId,
                Value = selectedValue
            });
        }
    }

    /// <summary>
    /// Stores the locator unchanged; null or empty is not checked here.
    /// </summary>
    private static void AddTextProperty(BuildingBlock block, Assets assets, string locator)
    {
        var textValueId = Guid.NewGuid();
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Text,
            Key = LocatorKey,
            Title = EmptyString,
            SortOrder = SortOrderZero,
            ValueId = textValueId,
            LType = LTextType,
            Value = LTextEntityValueType,
            ConnectedTo = EmptyString
        });
        assets.LTextEntities.Add(new LTextEntity
        {
            Id = textValueId,
            Value = locator
        });
    }
}
