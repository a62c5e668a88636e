/*
 * Plain data record for one block placed on a flowchart.
 */
using System;

namespace RSATMigrationFusion.Objects;

public class BuildingBlock
{
    /// <summary>
    /// Each instance gets a fresh random Id, and it has no setter.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public string Title { get; set; }
    public IntVector2 Position { get; set; }
    public Guid FlowchartId { get; set; }
    public BuildingBlockType Type { get; set; }
}
