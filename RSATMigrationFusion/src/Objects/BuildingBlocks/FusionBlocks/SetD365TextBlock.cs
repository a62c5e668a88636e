/*
 * Builds a SetD365TextBlock block. Create positions and registers the block, then appends a fixed
 * "Set" header, a value-less TypeTextBlock keyed "Text" with a TokenizedText child holding
 * textValue, and a locator Text entry. The child finds its parent through ParentFlowPropertyId,
 * and each valued entry is matched to a new LTextEntity by one shared fresh Guid.
 */
#region

using System;

#endregion

namespace RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;

/// <summary>
///     Handles creation of a "SetD365TextBlock" building block.
/// </summary>
internal static class SetD365TextBlock
{
    private const string HeaderKey = "Header";
    /// <summary>
    /// The header always shows this fixed word; the title passed to Create appears only on the
    /// block.
    /// </summary>
    private const string HeaderTitle = "Set";
    private const string TypeTextBlockKey = "Text";
    private const string TokenizedTextKey = "TokenizedText";
    private const string LocatorKey = "HeadlessRecorderLocator";
    private const string EmptyString = "";
    private const string LSignalType = "LSignal";
    private const string LTextType = "LText";
    private const string LTextEntityValueType = "LeapTest.Entities.LValues.LTextEntity";
    private const string SortOrderZero = "0";
    private const string SortOrderOne = "1";

    /// <summary>
    /// textValue and locatorValue are stored as given; neither is checked for null or empty.
    /// </summary>
    internal static BuildingBlock Create(Guid flowchartId, string title, string locatorValue, Assets assets,
        string textValue)
    {
        // Calculate position
        var nextBlockPosition = Helpers.CalculateNextBlockPosition(flowchartId, assets);

        // Create the building block
        var block = new BuildingBlock
        {
            FlowchartId = flowchartId,
            Title = title,
            Position = nextBlockPosition,
            Type = BuildingBlockType.SetD365TextBlock
        };
        // Registered before any property is added; properties refer to it only by block.Id.
        assets.BuildingBlocks.Add(block);

        // Add Header property
        AddHeaderProperty(block, assets);
        // The parent must exist before the child so its Id can be handed over; the returned
        // instance is the one stored in assets.
        FlowProperty typeTextBlockProp = AddTypeTextBlockProperty(block, assets, TypeTextBlockKey);
        AddTokenizedTextProperty(block, assets, typeTextBlockProp, textValue);
        AddTextProperty(block, assets, LocatorKey, locatorValue);

        return block;
    }


    /// <summary>
    /// Unlike the other entries, the header takes no value: ValueId is null, LType is LSignal and
    /// Value is empty.
    /// </summary>
    private static void AddHeaderProperty(BuildingBlock block, Assets assets)
    {
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Header,
            Key = HeaderKey,
            Title = HeaderTitle,
            SortOrder = SortOrderZero,
            ValueId = null,
            LType = LSignalType,
            Value = EmptyString,
            ConnectedTo = EmptyString
        });
    }

    /// <summary>
    /// Parent entry with no value and sort order "1"; returned so its Id can serve as the child's
    /// ParentFlowPropertyId.
    /// </summary>
    private static FlowProperty AddTypeTextBlockProperty(BuildingBlock block, Assets assets, string key)
    {
        FlowProperty newProp = new()
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.TypeTextBlock,
            Key = key,
            Title = EmptyString,
            SortOrder = SortOrderOne,
            ValueId = null,
            LType = LSignalType,
            Value = EmptyString,
            ConnectedTo = EmptyString
        };

        assets.FlowProperties.Add(newProp);

        return newProp;
    }

    /// <summary>
    /// The child sits at sort order "0" under its parent at "1"; its text lives in a new
    /// LTextEntity sharing the child's ValueId.
    /// </summary>
    private static void AddTokenizedTextProperty(BuildingBlock block, Assets assets, FlowProperty parentProp,
        string textValue)
    {
        var textValueId = Guid.NewGuid();

        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = parentProp.Id,
            Type = FlowPropertyType.TokenizedText,
            Key = TokenizedTextKey,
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
            Value = textValue
        });
    }

    /// <summary>
    /// The locator entry uses sort order "1", the same as the TypeTextBlock parent.
    /// </summary>
    private static void AddTextProperty(BuildingBlock block, Assets assets, string key, string textValue)
    {
        var textValueId = Guid.NewGuid();

        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Text,
            Key = key,
            Title = EmptyString,
            SortOrder = SortOrderOne,
            ValueId = textValueId,
            LType = LTextType,
            Value = LTextEntityValueType,
            ConnectedTo = EmptyString
        });

        assets.LTextEntities.Add(new LTextEntity
        {
            Id = textValueId,
            Value = textValue
        });
    }
}
