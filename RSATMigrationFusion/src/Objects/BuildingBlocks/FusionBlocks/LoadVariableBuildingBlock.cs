/*
 * Builds a load-variable block for a flowchart and appends it, plus its five flow properties and
 * their text value entities, to the shared Assets collections. Create adds the block first and
 * then adds the properties, each tied to the block through ParentBuildingBlockId = block.Id. Each
 * text-typed property gets a new Guid that serves as both its ValueId and the Id of an LTextEntity
 * holding the actual text. Signal-typed properties (header and result) have a null ValueId and no
 * entity.
 */
namespace RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;

/// <summary>
/// Factory for LoadVariableBuildingBlock mapping from Fusion VariableLoadBlock.
/// </summary>
internal static class LoadVariableBuildingBlock
{
    private const BuildingBlockType BlockType = BuildingBlockType.LoadVariable;
    private const string HeaderKey = "Header";
    private const string TypeNameBlockKey = "Name";
    /// <summary>
    /// Sort orders are strings. With the single digits 0 to 4 used here, text order and numeric
    /// order agree, so the properties sort as header, name, result, type, default.
    /// </summary>
    private const string SortOrderZero = "0";
    private const string SortOrderOne = "1";
    private const string SortOrderTwo = "2";
    private const string SortOrderThree = "3";
    private const string SortOrderFour = "4";
    private const string LSignalType = "LSignal";
    private const string LTextType = "LText";
    private const string EmptyString = "";
    /// <summary>
    /// For text properties, Value holds this type name rather than the data itself. The data lives
    /// in the LTextEntity whose Id equals the property's ValueId.
    /// </summary>
    private const string LTextEntityValueType = "LeapTest.Entities.LValues.LTextEntity";

    /// <summary>
    /// Builds a complete LoadVariableBuildingBlock with all required properties.
    /// </summary>
    internal static BuildingBlock Create(Guid flowchartId, string title, string variableName, Assets assets)
    {
        // Position is computed before the block is added.
        var position = Helpers.CalculateNextBlockPosition(flowchartId, assets);

        var block = new BuildingBlock
        {
            FlowchartId = flowchartId,
            Title = title,
            Position = position,
            Type = BlockType
        };
        // The block goes into the collection before any property, and every property below points
        // back to it by block.Id.
        assets.BuildingBlocks.Add(block);

        AddHeader(block.Id, title, assets);
        AddNameProperty(block.Id, variableName, assets);
        // Properties are added in a different order from their SortOrder values: type (3) comes
        // before result (2). Display order therefore depends on SortOrder, not on list position.
        AddVariableScopeTypeProperty(block, assets);
        AddResultProperty(block, assets);
        // The default value is always empty from Create.
        AddDefaultTextProperty(block, assets, EmptyString);

        return block;
    }

    private static void AddHeader(Guid blockId, string title, Assets assets)
    {
        // The title is stored both on the block and on this header property. The header is
        // signal-typed and has no value entity.
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = blockId,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Header,
            Key = HeaderKey,
            Title = title,
            SortOrder = SortOrderZero,
            ValueId = null,
            LType = LSignalType,
            Value = EmptyString,
            ConnectedTo = EmptyString
        });
    }

    private static void AddNameProperty(Guid blockId, string variableName, Assets assets)
    {
        // This one Guid links the property to its entity below. Giving the two sides different ids
        // would leave the name unresolvable.
        var valueId = Guid.NewGuid();
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = blockId,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Text,
            Key = TypeNameBlockKey,
            Title = EmptyString,
            SortOrder = SortOrderOne,
            ValueId = valueId,
            LType = LTextType,
            Value = LTextEntityValueType,
            ConnectedTo = EmptyString
        });

        assets.LTextEntities.Add(new LTextEntity
        {
            Id = valueId,
            Value = variableName
        });
    }

    private static void AddVariableScopeTypeProperty(BuildingBlock block, Assets assets)
    {
        var valueId = Guid.NewGuid();
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Dictionary,
            Key = "Type",
            Title = EmptyString,
            SortOrder = SortOrderThree,
            ValueId = valueId,
            LType = LTextType,
            Value = LTextEntityValueType,
            ConnectedTo = EmptyString
        });
        // Scope is fixed to "AutomationRun"; the matching save block uses the same value so both
        // refer to one scope.
        assets.LTextEntities.Add(new LTextEntity { Id = valueId, Value = "AutomationRun" });
    }

    private static void AddDefaultTextProperty(BuildingBlock block, Assets assets, string defaultValue = EmptyString)
    {
        var valueId = Guid.NewGuid();
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Text,
            Key = "Default",
            Title = EmptyString,
            SortOrder = SortOrderFour,
            ValueId = valueId,
            LType = LTextType,
            Value = LTextEntityValueType,
            ConnectedTo = EmptyString
        });
        // The entity is added even when defaultValue is empty, so the default property always has
        // a matching value entity.
        assets.LTextEntities.Add(new LTextEntity { Id = valueId, Value = defaultValue });
    }

    /// <summary>
    /// Result is an output signal, so no value entity and a null ValueId.
    /// </summary>
    private static void AddResultProperty(BuildingBlock block, Assets assets)
    {
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Signal,
            Key = "Result",
            Title = EmptyString,
            SortOrder = SortOrderTwo,
            ValueId = null,
            LType = LSignalType,
            Value = EmptyString,
            ConnectedTo = EmptyString
        });
    }
}
