/*
 * Forwards a comment step to CommentBuildingBlock.Create, passing the flowchart id, text and
 * assets through unchanged.
 */
using System;
using RSATMigrationFusion.Objects;
using RSATMigrationFusion.Objects.BuildingBlocks;

namespace RSATMigrationFusion.Generators.Handlers
{
    public static class CommentHandler
    {
        public static void HandleComment(Guid flowchartId, string text, Assets assets)
        {
            CommentBuildingBlock.Create(flowchartId, text, assets);
        }
    }
}
