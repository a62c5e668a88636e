namespace RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;

/// <summary>
/// Builder class that assembles a "Validate D365 Text" fusion Building Block.
/// </summary>
internal static class ValidateD365TextBlock
{
    // Shared string constants used for property keys or headers
    private const string HeaderKey = "Header";
    /// <summary>
    /// Sort orders in this block are only "0" and "1", so several properties share the same
    /// SortOrder value.
    /// </summary>
    private const string TypeTextBlockKey = "Text";
    private const string TokenizedTextKey = "TokenizedText";
    private const string BooleanKey = "IsCaseSensitivity";
    private const string LocatorKey = "HeadlessRecorderLocator";
    private const string EmptyString = "";
    private const string LSignalType = "LSignal";
    private const string LTextType = "LText";
    private const string LBooleanType = "LBoolean";
    private const string LTextEntityValueType = "LeapTest.Entities.LValues.LTextEntity";
    private const string LBooleanEntityValueType = "LeapTest.Entities.LValues.LBooleanEntity";
    /// <summary>
    /// Used by the header, the tokenized text child and the case sensitivity toggle alike.
    /// </summary>
    private const string SortOrderZero = "0";
    private const string SortOrderOne = "1";

    /// <summary>
    /// Creates a new <see cref="BuildingBlock"/> and adds it to the assets.
    /// </summary>
    /// <param name="flowchartId">flow ID</param>
    /// <param name="title">title</param>
    /// <param name="locatorValue">target locator</param>
    /// <param name="textValue">text to validate</param>
    /// <param name="caseSensitive">case sensitive state</param>
    /// <param name="assets">assets object</param>
    /// <returns>generated building block</returns>
    internal static BuildingBlock Create(Guid flowchartId, string title, string locatorValue, string textValue, string caseSensitive, Assets assets)
    {
        // Computed before the block is added, so the new block is not counted in its own position.
        IntVector2 position = Helpers.CalculateNextBlockPosition(flowchartId, assets);

        // Base building block (type is Validate D365 Text)
        BuildingBlock createdFusionBlock = new()
        {
            FlowchartId = flowchartId,
            Title = title,
            Position = position,
            Type = BuildingBlockType.ValidateD365Text
        };
        // Added before properties so block.Id is available to every ParentBuildingBlockId below.
        assets.BuildingBlocks.Add(createdFusionBlock);

        // Block header
        AddHeaderProperty(createdFusionBlock, assets, title);

        // TypeTextBlock
        FlowProperty typeTextBlock = AddTypeTextBlockProperty(createdFusionBlock, assets, TypeTextBlockKey);

        // TokenizedText child property
        AddTokenizedTextProperty(createdFusionBlock, assets, typeTextBlock, textValue);

        // ToggleSwitch: IsCaseSensitivity
        AddBooleanProperty(createdFusionBlock, assets, caseSensitive);

        // Textbox: Locator
        AddTextProperty(createdFusionBlock, assets, LocatorKey, locatorValue);

        // At this point assets holds one block, five flow properties, two text entities and one
        // boolean entity for it.
        return createdFusionBlock;
    }

    /// <summary>
    /// Adds a Flow Property with a key="Header" to the Assets object.
    /// </summary>
    /// <param name="block">block</param>
    /// <param name="assets">assets</param>
    /// <param name="headerTitle">headerTitle</param>
    private static void AddHeaderProperty(BuildingBlock block, Assets assets, string headerTitle)
    {
        // No value entity backs the header; the title travels in Title, not Value.
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Header,
            Key = HeaderKey,
            Title = headerTitle,
            SortOrder = SortOrderZero,
            ValueId = null,
            LType = LSignalType,
            Value = EmptyString,
            ConnectedTo = EmptyString
        });
    }

    /// <summary>
    /// Adds Flow Property with a key="Text" to the Assets object.
    /// </summary>
    /// <param name="block">block</param>
    /// <param name="assets">assets</param>
    /// <param name="key">key</param>
    /// <returns>generated FlowProperty</returns>
    private static FlowProperty AddTypeTextBlockProperty(BuildingBlock block, Assets assets, string key)
    {
        // This container has no value of its own; the text lives in its TokenizedText child, which
        // needs this Id as parent.
        FlowProperty newFlowProperty = new()
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.TypeTextBlock,
            Key = key,
            Title = EmptyString,
            SortOrder = SortOrderOne,
            ValueId = null,
            LType = LSignalType,
            Value = EmptyString,
            ConnectedTo = EmptyString
        };
        // Returned so AddTokenizedTextProperty can set ParentFlowPropertyId to its Id.
        assets.FlowProperties.Add(newFlowProperty);
        return newFlowProperty;
    }

    /// <summary>
    /// Adds Flow Property with key="TokenizedText" and its associated LTextEntity to the Assets object.
    /// </summary>
    /// <param name="block">block</param>
    /// <param name="assets">assets</param>
    /// <param name="parentProp">parentProp</param>
    /// <param name="textValue">textValue</param>
    private static void AddTokenizedTextProperty(BuildingBlock block, Assets assets, FlowProperty parentProp, string textValue)
    {
        // ID of the LTextEntity pointed to by ValueId
        Guid valueId = Guid.NewGuid();
        // The only nested property in this block; sort order "0" is relative to its parent, not
        // the block.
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
        // textValue is stored unchanged; an empty or null value is passed straight into the
        // entity.
        assets.LTextEntities.Add(new LTextEntity
        {
            Id = valueId,
            Value = textValue
        });
    }

    /// <summary>
    /// Adds Flow Property with key="IsCaseSensitivity" and its associated LBooleanEntity to the Assets object.
    /// </summary>
    /// <param name="block">block</param>
    /// <param name="assets">assets</param>
    /// <param name="isCaseSensitive">isCaseSensitive</param>
    private static void AddBooleanProperty(BuildingBlock block, Assets assets, string isCaseSensitive)
    {
        // ID of the LBooleanEntity pointed to by ValueId
        Guid valueId = Guid.NewGuid();
        // Top-level property with SortOrder "0", the same as the header.
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Boolean,
            Key = BooleanKey,
            Title = EmptyString,
            SortOrder = SortOrderZero,
            ValueId = valueId,
            LType = LBooleanType,
            Value = LBooleanEntityValueType,
            ConnectedTo = EmptyString
        });
        // caseSensitive is passed through as a string with no conversion.
        assets.LBooleanEntities.Add(new LBooleanEntity
        {
            Id = valueId,
            Value = isCaseSensitive
        });
    }

    /// <summary>
    /// Adds a Flow Property with a "key" and its associated LTextEntity to the Assets object.
    /// </summary>
    /// <param name="block">block</param>
    /// <param name="assets">assets</param>
    /// <param name="key">key</param>
    /// <param name="textValue">textValue</param>
    private static void AddTextProperty(BuildingBlock block, Assets assets, string key, string textValue)
    {
        // ID of the LTextEntity pointed to by ValueId
        Guid valueId = Guid.NewGuid();
        // The locator is top-level with SortOrder "1", the same as the Text container.
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Text,
            Key = key,
            Title = EmptyString,
            SortOrder = SortOrderOne,
            ValueId = valueId,
            LType = LTextType,
            Value = LTextEntityValueType,
            ConnectedTo = EmptyString
        });
        // Shares valueId with the property above; the pair must be added together.
        assets.LTextEntities.Add(new LTextEntity
        {
            Id = valueId,
            Value = textValue
        });
    }
}
