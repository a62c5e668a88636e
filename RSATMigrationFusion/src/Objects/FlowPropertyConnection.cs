/*
 * Links an output flow property to an input one by their Ids.
 */
using System;

namespace RSATMigrationFusion.Objects;

public class FlowPropertyConnection
{
    public Guid Id { get; } = Guid.NewGuid();
    public Guid OutputFlowPropertyId { get; set; }
    public Guid InputFlowPropertyId { get; set; }
}
