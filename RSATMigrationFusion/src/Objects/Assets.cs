namespace RSATMigrationFusion.Objects;

/// <summary>
/// Everything generated for the target platform: the flow tree, flowcharts, blocks, their
/// properties, the value entities the properties point at, and the connections between blocks.
/// </summary>
public class Assets
{
    public List<FlowTreeHierarchyItem> FlowTreeHierarchy { get; set; } = new();
    public List<Flowchart> Flowcharts { get; set; } = new();
    public List<string> Locators { get; set; } = new();
    public List<BuildingBlock> BuildingBlocks { get; set; } = new();
    public List<FlowProperty> FlowProperties { get; set; } = new();
    public List<LTextEntity> LTextEntities { get; set; } = new();
    public List<LBooleanEntity> LBooleanEntities { get; set; } = new();
    public List<LNumberEntity> LNumberEntities { get; set; } = new();
    public List<LWebElementEntity> LWebElementEntities { get; set; } = new();
    public List<WebElementInfo> WebElementInfos { get; set; } = new();
    public List<FlowPropertyConnection> FlowPropertyConnections { get; set; } = new();
    public Dictionary<string, Guid> RememberedVariables { get; set; } = new();
}
