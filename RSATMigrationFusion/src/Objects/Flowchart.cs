namespace RSATMigrationFusion.Objects;

/// <summary>
/// One migrated flow; MetadataId links it to its entry in the flow tree.
/// </summary>
public class Flowchart
{
    public Flowchart(string title, Guid metadataId)
    {
        Title = title;
        MetadataId = metadataId;
    }

    public Guid Id { get; } = Guid.NewGuid();
    public string Title { get; set; }
    public Guid MetadataId { get; set; }
}
