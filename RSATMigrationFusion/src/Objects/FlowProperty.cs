/*
 * Plain data for one property of a building block, optionally nested under another property
 * through ParentFlowPropertyId.
 */
using System;

namespace RSATMigrationFusion.Objects;

public class FlowProperty
{
    public Guid Id { get; } = Guid.NewGuid();
    public string Title { get; set; }
    public Guid ParentBuildingBlockId { get; set; }
    public Guid? ParentFlowPropertyId { get; set; }
    public FlowPropertyType Type { get; set; }
    public string Key { get; set; }
    /// <summary>
    /// Held as text, so string ordering would put "10" before "9".
    /// </summary>
    public string SortOrder { get; set; }
    
    public Guid? ValueId { get; set; }
    
    public string LType { get; set; }

    public string Value { get; set; }
    
    public string ConnectedTo { get; set; }
}
