/*
 * Builds a SaveVariable block. Create adds the block, then a header, a Name text property holding
 * variableName, a Type dictionary fixed to AutomationRun, and a Text container whose TokenizedText
 * child stores the value. Each valued property gets a fresh Guid as ValueId, matched by an
 * LTextEntity with that Id, while the header and the container get no ValueId. The container must
 * be added before its child, because the child's ParentFlowPropertyId is the container's Id.
 */
namespace RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;

/// <summary>
/// Factory for SaveVariableBuildingBlock mapping from Fusion SaveVariableAction.
/// </summary>
internal static class SaveVariableBuildingBlock
{
    private const BuildingBlockType BlockType = BuildingBlockType.SaveVariable;
    private const string HeaderKey = "Header";
    /// <summary>
    /// This key is written on the Text property that holds the variable name.
    /// </summary>
    private const string TypeNameBlockKey = "Name";
    private const string TypeTextBlockKey = "Text";
    private const string TokenizedTextKey = "TokenizedText";
    private const string SortOrderZero = "0";
    private const string SortOrderOne = "1";
    private const string SortOrderTwo = "2";
    private const string SortOrderThree = "3";
    private const string LSignalType = "LSignal";
    private const string LTextType = "LText";
    private const string EmptyString = "";
    private const string LTextEntityValueType = "LeapTest.Entities.LValues.LTextEntity";

    /// <summary>
    /// Builds a complete SaveVariableBuildingBlock with all required properties.
    /// </summary>
    internal static BuildingBlock Create(Guid flowchartId, string title, string value, string variableName, Assets assets)
    {
        // The position is taken before the block is added to assets.BuildingBlocks, so the new
        // block is absent from whatever that call reads.
        var position = Helpers.CalculateNextBlockPosition(flowchartId, assets);

        var block = new BuildingBlock
        {
            FlowchartId = flowchartId,
            Title = title,
            Position = position,
            Type = BlockType
        };
        assets.BuildingBlocks.Add(block);

        // The properties are appended with sort orders 0, 1, 3, 2: the Type dictionary enters the
        // list before the Text container, yet carries the highest SortOrder string.
        AddHeader(block.Id, title, assets);
        // variableName and value are stored as given, and no check for null or empty happens here.
        AddNameProperty(block.Id, variableName, assets);
        AddVariableScopeTypeProperty(block, assets);
        var textBlockProp = AddTypeTextBlockProperty(block, assets, TypeTextBlockKey);
        AddTokenizedTextProperty(block, assets, textBlockProp, value);

        return block;
    }

    private static void AddHeader(Guid blockId, string title, Assets assets)
    {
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

    /// <summary>
    /// Scope is not a parameter, so every block gets the dictionary value AutomationRun under the
    /// key Type at sort order 3.
    /// </summary>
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
        assets.LTextEntities.Add(new LTextEntity { Id = valueId, Value = "AutomationRun" });
    }

    /// <summary>
    /// This container has the LSignal type and a null ValueId, and it is returned so its Id can
    /// become the tokenized child's parent.
    /// </summary>
    private static FlowProperty AddTypeTextBlockProperty(BuildingBlock block, Assets assets, string key)
    {
        var prop = new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.TypeTextBlock,
            Key = key,
            Title = EmptyString,
            SortOrder = SortOrderTwo,
            ValueId = null,
            LType = LSignalType,
            Value = EmptyString,
            ConnectedTo = EmptyString
        };
        assets.FlowProperties.Add(prop);
        return prop;
    }

    /// <summary>
    /// This is the child of the Text container, at sort order 0 within it, and it holds the saved
    /// value in an LTextEntity keyed by ValueId.
    /// </summary>
    private static void AddTokenizedTextProperty(BuildingBlock block, Assets assets, FlowProperty parentProp, string value)
    {
        var valueId = Guid.NewGuid();
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = parentProp.Id,
            Type = FlowPropertyType.TokenizedText,
            Key = TokenizedTextKey,
            Title = EmptyString,
            SortOrder = SortOrderZero,
            ValueId = valueId,
            LType = LTextType,
            Value = LTextEntityValueType,
            ConnectedTo = EmptyString
        });

        assets.LTextEntities.Add(new LTextEntity
        {
            Id = valueId,
            Value = value
        });
    }
}
