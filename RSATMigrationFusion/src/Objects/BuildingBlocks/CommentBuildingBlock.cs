/*
 * Adds a comment block to a flowchart: it creates the block at the next computed position and
 * registers it in assets. It then attaches one Comment flow property, whose text lives in a
 * separate text entity joined to it by a shared id.
 */
namespace RSATMigrationFusion.Objects.BuildingBlocks;

public static class CommentBuildingBlock
{
    public static BuildingBlock Create(Guid flowchartId, string text, Assets assets)
    {
        // The position is computed before the block is added to assets.BuildingBlocks, so whatever
        // it reads from there does not yet include this block.
        var position = Helpers.CalculateNextBlockPosition(flowchartId, assets);

        var buildingBlock = new BuildingBlock
        {
            FlowchartId = flowchartId,
            Title = "Comment",
            Position = position,
            Type = BuildingBlockType.Comment
        };

        assets.BuildingBlocks.Add(buildingBlock);

        // This one id is both the property's ValueId and the text entity's Id, and that pair is
        // the only link between the property and the comment text.
        var valueId = Guid.NewGuid();
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = buildingBlock.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Comment,
            Key = "Comment",
            Title = "",
            SortOrder = "0",
            ValueId = valueId,
            LType = "LText",
            Value = "LeapTest.Entities.LValues.LTextEntity",
            ConnectedTo = ""
        });

        assets.LTextEntities.Add(new LTextEntity
        {
            Id = valueId,
            Value = text
        });

        return buildingBlock;
    }
}
