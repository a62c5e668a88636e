/*
 * Builds a D365 checkbox-setting block and registers it, with its flow properties, in the shared
 * Assets collections. Create computes the position and adds the block, then calls three helpers
 * that each append one top-level property tied to the block's Id: a header carrying the title, a
 * boolean holding the checkbox value, and a text property holding the locator. Each property that
 * has a value gets a fresh Guid as ValueId, and a matching entity with that Guid as Id goes into
 * LBooleanEntities or LTextEntities.
 */
namespace RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;

/// <summary>
/// Factory for SetD365CheckboxBuildingBlock mapping from Fusion SetD365CheckboxBlock.
/// </summary>
internal static class D365CheckboxBuildingBlock
{
    private const BuildingBlockType BlockType = BuildingBlockType.SetD365Checkbox;
    private const string HeaderKey = "Header";
    private const string BooleanKey = "CheckBox";
    private const string LocatorKey = "HeadlessRecorderLocator";
    private const string LTypeSignal = "LSignal";
    private const string LTypeBoolean = "LBoolean";
    private const string LTypeText = "LText";
    /// <summary>
    /// These full entity type names are written into a property's Value field beside its LType tag.
    /// </summary>
    private const string LBooleanEntityValue = "LeapTest.Entities.LValues.LBooleanEntity";
    private const string LTextEntityValue = "LeapTest.Entities.LValues.LTextEntity";
    /// <summary>
    /// Sort orders are kept as strings and written unchanged into each property's SortOrder; the
    /// header and the boolean both use 0 and the locator uses 1.
    /// </summary>
    private const string SortOrderHeader = "0";
    private const string SortOrderBoolean = "0";
    private const string SortOrderLocator = "1";

    /// <summary>
    /// Builds a complete SetD365CheckboxBuildingBlock with boolean checkbox setting and D365 locator.
    /// </summary>
    internal static BuildingBlock Create(Guid flowchartId, string title, string locator, string value, Assets assets)
    {
        // The position is computed before the block is added to assets.BuildingBlocks, so whatever
        // it reads from there does not yet include this block.
        var position = Helpers.CalculateNextBlockPosition(flowchartId, assets);

        var block = new BuildingBlock
        {
            FlowchartId = flowchartId,
            Title = title,
            Position = position,
            Type = BlockType
        };
        assets.BuildingBlocks.Add(block);

        // The helpers run after the block is in the list and read block.Id, so each property
        // points back to this block.
        AddHeaderProperty(block.Id, title, assets);
        AddBooleanProperty(block.Id, value, assets);
        AddLocatorProperty(block.Id, locator, assets);

        return block;
    }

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

    private static void AddBooleanProperty(Guid blockId, string value, Assets assets)
    {
        // The value is stored as given, as a string, and nothing here checks whether it reads True
        // or False.
        var valueId = Guid.NewGuid();
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = blockId,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.BooleanBlockMain,
            Key = BooleanKey,
            Title = string.Empty,
            SortOrder = SortOrderBoolean,
            ValueId = valueId,
            LType = LTypeBoolean,
            Value = LBooleanEntityValue,
            ConnectedTo = string.Empty
        });

        assets.LBooleanEntities.Add(new LBooleanEntity
        {
            Id = valueId,
            Value = value
        });
    }

    private static void AddLocatorProperty(Guid blockId, string locator, Assets assets)
    {
        var valueId = Guid.NewGuid();
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = blockId,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Text,
            Key = LocatorKey,
            Title = string.Empty,
            SortOrder = SortOrderLocator,
            ValueId = valueId,
            LType = LTypeText,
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
