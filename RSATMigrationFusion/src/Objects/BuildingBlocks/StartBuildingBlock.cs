/*
 * Builds the Start block: the block placed at the next computed position, plus a single header
 * property titled Start.
 */
namespace RSATMigrationFusion.Objects.BuildingBlocks;

public static class StartBuildingBlock
{
    public static BuildingBlock Create(Guid flowchartId, Assets assets)
    {
        var position = Helpers.CalculateNextBlockPosition(flowchartId, assets);

        var buildingBlock = new BuildingBlock
        {
            FlowchartId = flowchartId,
            Title = "Start",
            Position = position,
            Type = BuildingBlockType.Start
        };

        assets.BuildingBlocks.Add(buildingBlock);

        // Unlike the other headers, ConnectedTo here holds the type name text of a generic list of
        // LeapTest.Entities.ConnectedPropertyInfo rather than an empty string.
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = buildingBlock.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Header,
            Key = "Header",
            Title = "Start",
            SortOrder = "0",
            ValueId = null,
            LType = "LSignal",
            Value = "",
            ConnectedTo = "System.Collections.Generic.List`1[LeapTest.Entities.ConnectedPropertyInfo]"
        });

        return buildingBlock;
    }
}
