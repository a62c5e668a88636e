namespace RSATMigrationFusion.Objects;

/// <summary>
/// An entry of the flow tree: a folder or a flow. A flow's MetadataId is the id its flowchart
/// carries as MetadataId.
/// </summary>
public class FlowTreeHierarchyItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid MetadataId { get; set; } = Guid.NewGuid();
    public Guid? ParentId { get; set; }
    public Guid? PreviousSiblingId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public FlowTreeHierarchyItemType Type { get; set; }
}
