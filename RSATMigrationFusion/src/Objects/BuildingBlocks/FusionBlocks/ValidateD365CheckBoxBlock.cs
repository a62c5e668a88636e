namespace RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;

/// <summary>
/// Builder class that assembles a "Validate D365 CheckBox" fusion Building Block.
/// </summary>
internal static class ValidateD365CheckBoxBlock
{
    // Header property key
    private const string HeaderKey = "Header";

    // Property key constants
    private const string LocatorKey = "HeadlessRecorderLocator";
    /// <summary>
    /// Keys and the literal values below are written into the flow as-is, so renaming one changes
    /// the stored output.
    /// </summary>
    private const string ValidateActionTypeKey = "ValidateActionType";
    private const string CheckBoxKey = "CheckBox";
    private const string FoundKey = "Found";
    private const string NotFoundKey = "NotFound";
    private const string SourceKey = "Source";
    private const string BrowserWindowKey = "BrowserWindow";
    private const string DefaultTimeoutKey = "DefaultTimeout";
    private const string IsDefaultTimeoutKey = "IsDefaultTimeout";
    private const string TimeoutCheckedKey = "Timeout_Checked";
    private const string TimeoutKey = "Timeout";

    // Other constants
    private const string EmptyString = "";
    private const string ValidateAction = "Validate";
    /// <summary>
    /// Held as a string because LNumberEntity.Value is a string here; both timeout numbers get this
    /// same value.
    /// </summary>
    private const string DefaultTimeoutSeconds = "30";
    /// <summary>
    /// Literal text "False", stored as the boolean entity value rather than a bool.
    /// </summary>
    private const string FalseValue = "False";

    // LType constants
    private const string LSignalType = "LSignal";
    private const string LTextType = "LText";
    private const string LBooleanType = "LBoolean";
    private const string LNumberType = "LNumber";

    // Entity constants
    private const string LTextEntityValueType = "LeapTest.Entities.LValues.LTextEntity";
    private const string LBooleanEntityValueType = "LeapTest.Entities.LValues.LBooleanEntity";
    private const string LNumberEntityValueType = "LeapTest.Entities.LValues.LNumberEntity";

    /// <summary>
    /// Creates a new <see cref="BuildingBlock"/> and adds it to the assets.
    /// </summary>
    /// <param name="flowchartId">flow ID</param>
    /// <param name="title">title</param>
    /// <param name="locatorValue">target locator</param>
    /// <param name="isCheckedValue">checkbox state</param>
    /// <param name="assets">assets object</param>
    /// <returns>generated building block</returns>
    internal static BuildingBlock Create(Guid flowchartId, string title, string locatorValue, string isCheckedValue, Assets assets)
    {
        // Position is computed before this block is added to assets, so the calculation only sees
        // blocks already in the flowchart.
        IntVector2 position = Helpers.CalculateNextBlockPosition(flowchartId, assets);

        // Base building block (type is Validate D365 CheckBox)
        BuildingBlock createdFusionBlock = new()
        {
            FlowchartId = flowchartId,
            Title = title,
            Position = position,
            Type = BuildingBlockType.ValidateD365CheckBox
        };
        // The block is registered first so its Id exists before any property refers to it through
        // ParentBuildingBlockId.
        assets.BuildingBlocks.Add(createdFusionBlock);

        // Block Header
        AddHeaderProperty(createdFusionBlock.Id, title, assets);

        // Textbox: Locator
        AddTextProperty(createdFusionBlock.Id, null, FlowPropertyType.Text, LocatorKey, "1", locatorValue, assets);

        // Dictionary: Validate Action Type (Always "Validate")
        AddTextProperty(createdFusionBlock.Id, null, FlowPropertyType.Dictionary, ValidateActionTypeKey, "2", ValidateAction, assets);

        // ToggleSwitch: CheckBox
        AddBooleanProperty(createdFusionBlock.Id, null, CheckBoxKey, "3", isCheckedValue, assets);

        // Socket: Found
        AddSignalProperty(createdFusionBlock.Id, null, FlowPropertyType.Signal, FoundKey, "4", assets);

        // Socket: NotFound
        AddSignalProperty(createdFusionBlock.Id, null, FlowPropertyType.Signal, NotFoundKey, "5", assets);

        // Socket: Source
        AddSignalProperty(createdFusionBlock.Id, null, FlowPropertyType.Signal, SourceKey, "6", assets);

        // Socket: BrowserWindow
        AddSignalProperty(createdFusionBlock.Id, null, FlowPropertyType.Signal, BrowserWindowKey, "7", assets);

        // InverseBooleanNumberBlock: DefaultTimeout
        FlowProperty defaultTimeout = AddSignalProperty(createdFusionBlock.Id, null, FlowPropertyType.InverseBooleanNumberBlock, DefaultTimeoutKey, "8", assets);

        // ToggleSwitch: IsDefaultTimeout = false
        AddBooleanProperty(createdFusionBlock.Id, defaultTimeout.Id, IsDefaultTimeoutKey, "0", FalseValue, assets);

        // Number: Timeout_Checked
        AddNumberProperty(createdFusionBlock.Id, defaultTimeout.Id, TimeoutCheckedKey, "1", DefaultTimeoutSeconds, assets);

        // Number: Timeout
        AddNumberProperty(createdFusionBlock.Id, defaultTimeout.Id, TimeoutKey, "2", DefaultTimeoutSeconds, assets);

        // At this point assets holds one block, twelve flow properties, two text entities, two
        // boolean entities and two number entities for it.
        return createdFusionBlock;
    }

    /// <summary>
    /// Adds a "Header" Flow Property to the Assets object.
    /// </summary>
    /// <param name="blockId">Block ID</param>
    /// <param name="title">Block header title</param>
    /// <param name="assets">Assets object</param>
    private static void AddHeaderProperty(Guid blockId, string title, Assets assets)
    {
        // The header has no value entity, so ValueId stays null and LType is LSignal even though
        // it carries the title.
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = blockId,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Header,
            Key = HeaderKey,
            Title = title,
            SortOrder = "0",
            ValueId = null,
            LType = LSignalType,
            Value = EmptyString,
            ConnectedTo = EmptyString
        });
    }

    /// <summary>
    /// Adds a Flow Property to the Assets object that is connectable to an LSignal
    /// </summary>
    /// <param name="blockId">Block ID</param>
    /// <param name="parentFlowPropertyId">Parent flow property ID</param>
    /// <param name="type">Property type</param>
    /// <param name="key">Property key</param>
    /// <param name="sortOrder">Apperance order</param>
    /// <param name="assets">Assets object</param>
    /// <returns>generated signal</returns>
    private static FlowProperty AddSignalProperty(Guid blockId, Guid? parentFlowPropertyId, FlowPropertyType type, string key, string sortOrder, Assets assets)
    {
        // Signal-style properties carry no entity; ValueId is null and Value is empty.
        FlowProperty newFlowProperty = new()
        {
            ParentBuildingBlockId = blockId,
            ParentFlowPropertyId = parentFlowPropertyId,
            Type = type,
            Key = key,
            Title = EmptyString,
            SortOrder = sortOrder,
            ValueId = null,
            LType = LSignalType,
            Value = EmptyString,
            ConnectedTo = EmptyString
        };
        // The property is returned so callers can use its Id as the parent of nested properties,
        // as done for DefaultTimeout.
        assets.FlowProperties.Add(newFlowProperty);
        return newFlowProperty;
    }

    /// <summary>
    /// Adds a Flow Property with an associated LTextEntity to the Assets object.
    /// </summary>
    /// <param name="blockId">Block ID</param>
    /// <param name="parentFlowPropertyId">Parent flow property ID</param>
    /// <param name="type">Property type</param>
    /// <param name="key">Property key</param>
    /// <param name="sortOrder">Apperance order</param>
    /// <param name="textValue">Property text value</param>
    /// <param name="assets">Assets object</param>
    private static void AddTextProperty(Guid blockId, Guid? parentFlowPropertyId, FlowPropertyType type, string key, string sortOrder, string textValue, Assets assets)
    {
        // ID of the LTextEntity pointed to by ValueId
        Guid valueId = Guid.NewGuid();
        // ValueId links this property to the LTextEntity added just below; both share the same
        // fresh Guid.
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = blockId,
            ParentFlowPropertyId = parentFlowPropertyId,
            Type = type,
            Key = key,
            Title = EmptyString,
            SortOrder = sortOrder,
            ValueId = valueId,
            LType = LTextType,
            Value = LTextEntityValueType,
            ConnectedTo = EmptyString
        });
        // Added only after the property, but both must be present together, or ValueId points at
        // nothing.
        assets.LTextEntities.Add(new LTextEntity
        {
            Id = valueId,
            Value = textValue
        });
    }

    /// <summary>
    /// Adds a Flow Property with an associated LBooleanEntity to the Assets object.
    /// </summary>
    /// <param name="blockId">Block ID</param>
    /// <param name="parentFlowPropertyId">Parent flow property ID</param>
    /// <param name="key">Property key</param>
    /// <param name="sortOrder">Apperance order</param>
    /// <param name="booleanValue">Property boolean value</param>
    /// <param name="assets">Assets object</param>
    private static void AddBooleanProperty(Guid blockId, Guid? parentFlowPropertyId, string key, string sortOrder, string booleanValue, Assets assets)
    {
        // ID of the LBooleanEntity pointed to by ValueId
        Guid valueId = Guid.NewGuid();
        // Type is always Boolean here regardless of caller; only key, parent and sort order vary.
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = blockId,
            ParentFlowPropertyId = parentFlowPropertyId,
            Type = FlowPropertyType.Boolean,
            Key = key,
            Title = EmptyString,
            SortOrder = sortOrder,
            ValueId = valueId,
            LType = LBooleanType,
            Value = LBooleanEntityValueType,
            ConnectedTo = EmptyString
        });
        // booleanValue is stored as given with no parsing, so any string the caller passes ends up
        // in the entity.
        assets.LBooleanEntities.Add(new LBooleanEntity
        {
            Id = valueId,
            Value = booleanValue
        });
    }

    /// <summary>
    /// Adds a Flow Property with an associated LNumberEntity to the Assets object.
    /// </summary>
    /// <param name="blockId">Block ID</param>
    /// <param name="parentFlowPropertyId">Parent flow property ID</param>
    /// <param name="key">Property key</param>
    /// <param name="sortOrder">Apperance order</param>
    /// <param name="numberValue">Property number value</param>
    /// <param name="assets">Assets object</param>
    private static void AddNumberProperty(Guid blockId, Guid? parentFlowPropertyId, string key, string sortOrder, string numberValue, Assets assets)
    {
        // ID of the LNumberEntity pointed to by ValueId
        Guid valueId = Guid.NewGuid();
        // Type is always Number; the value string is stored without checking that it is numeric.
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = blockId,
            ParentFlowPropertyId = parentFlowPropertyId,
            Type = FlowPropertyType.Number,
            Key = key,
            Title = EmptyString,
            SortOrder = sortOrder,
            ValueId = valueId,
            LType = LNumberType,
            Value = LNumberEntityValueType,
            ConnectedTo = EmptyString
        });
        // Shares valueId with the property above, which is how the number is found from the flow
        // property.
        assets.LNumberEntities.Add(new LNumberEntity
        {
            Id = valueId,
            Value = numberValue
        });
    }
}
