/*
 * Builds a D365 button-click block with two properties: a header that repeats the block title and
 * a text property holding the locator string. Create computes the position and adds the block to
 * assets, then appends the properties at sort orders 0 and 1, each pointing back through the
 * block's Id. The locator text is stored in a separate LTextEntity whose Id equals the property's
 * ValueId.
 */
namespace RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;

/// <summary>
/// Factory for D365ClickButtonBuildingBlock mapping from Fusion SetD365ButtonBlock.
/// </summary>
internal static class D365ClickBuildingBlock
{
    private const BuildingBlockType ClickButtonType = BuildingBlockType.D365ClickButton;
    private const string HeaderKey = "Header";
    private const string LocatorKey = "HeadlessRecorderLocator";
    private const string HeaderLType = "LSignal";
    private const string LocatorLType = "LText";
    private const string LTextEntityValue = "LeapTest.Entities.LValues.LTextEntity";
    private const string HeaderSortOrder = "0";
    private const string LocatorSortOrder = "1";

    /// <summary>
    /// Builds a D365ClickButtonBuildingBlock with header and D365 locator (HeadlessRecorderLocator).
    /// </summary>
    internal static BuildingBlock Create(Guid flowchartId, string title, string locator, Assets assets)
    {
        // The position is taken before the block joins assets.BuildingBlocks, so the new block is
        // not yet part of what that call sees.
        var position = Helpers.CalculateNextBlockPosition(flowchartId, assets);

        var block = new BuildingBlock
        {
            FlowchartId = flowchartId,
            Title = title,
            Position = position,
            Type = ClickButtonType
        };
        assets.BuildingBlocks.Add(block);

        AddHeaderProperty(block.Id, title, assets);
        AddLocatorProperty(block.Id, locator, assets);

        return block;
    }

    private static void AddHeaderProperty(Guid blockId, string title, Assets assets)
    {
        // The header has no ValueId and an LSignal type, so no entity is added for it; its Title
        // is the only data it carries.
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = blockId,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Header,
            Key = HeaderKey,
            Title = title,
            SortOrder = HeaderSortOrder,
            ValueId = null,
            LType = HeaderLType,
            Value = string.Empty,
            ConnectedTo = string.Empty
        });
    }

    private static void AddLocatorProperty(Guid blockId, string locator, Assets assets)
    {
        // One fresh Guid serves as both the property's ValueId and the new LTextEntity's Id, and
        // the locator string is stored unchanged.
        var valueId = Guid.NewGuid();
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = blockId,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Text,
            Key = LocatorKey,
            Title = string.Empty,
            SortOrder = LocatorSortOrder,
            ValueId = valueId,
            LType = LocatorLType,
            Value = LTextEntityValue,
            ConnectedTo = string.Empty
        });

        assets.LTextEntities.Add(new LTextEntity
        {
            Id = valueId,
            Value = locator
        });
    }
}
