/*
 * Builds a Pass block, which is added to assets before its two properties: a header titled Pass at
 * sort order 0 and a Text block property at sort order 1.
 */
namespace RSATMigrationFusion.Objects.BuildingBlocks;

public static class PassBuildingBlock
{
    public static BuildingBlock Create(Guid flowchartId, Assets assets)
    {
        // The position is computed before the block joins assets.BuildingBlocks.
        var position = Helpers.CalculateNextBlockPosition(flowchartId, assets);

        var buildingBlock = new BuildingBlock
        {
            FlowchartId = flowchartId,
            Title = "Pass",
            Position = position,
            Type = BuildingBlockType.Pass
        };

        assets.BuildingBlocks.Add(buildingBlock);

        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = buildingBlock.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Header,
            Key = "Header",
            Title = "Pass",
            SortOrder = "0",
            ValueId = null,
            LType = "LSignal",
            Value = "",
            ConnectedTo = ""
        });

        // The Text property gets a fresh ValueId, but no text entity is created for it here and it
        // has no child properties.
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = buildingBlock.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.TypeTextBlock,
            Key = "Text",
            Title = "",
            SortOrder = "1",
            ValueId = Guid.NewGuid(),
            LType = "LSignal",
            Value = "",
            ConnectedTo = ""
        });

        return buildingBlock;
    }
}
