/*
 * Builds the ValidateD365Text block with its ValidateActionType dictionary set to Get. Create
 * computes the position and adds the block and a header, then appends fourteen more flow
 * properties through four helpers that differ only in value kind. Signals store no value; text,
 * boolean and number properties each create a matching entity keyed by a fresh ValueId. Two signal
 * properties act as containers: their returned objects are kept, and their Ids are passed as
 * parentFlowPropertyId to the children added right after them.
 */
namespace RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;

/// <summary>
/// Factory for ValidateD365TextBuildingBlock mapping from Fusion GetD365TextBlock.
/// </summary>
internal static class GetD365TextBlock
{
    private const string HeaderKey = "Header";
    private const string LocatorKey = "HeadlessRecorderLocator";
    private const string ValidateActionTypeKey = "ValidateActionType";
    private const string TypeTextBlockKey = "Text";
    private const string TokenizedTextKey = "TokenizedText";
    private const string FoundKey = "Found";
    private const string NotFoundKey = "NotFound";
    private const string SourceKey = "Source";
    private const string BrowserWindowKey = "BrowserWindow";
    private const string WaitNotFoundKey = "WaitNotFound";
    private const string IsCaseSensitivityKey = "IsCaseSensitivity";
    private const string DefaultTimeoutKey = "DefaultTimeout";
    private const string IsDefaultTimeoutKey = "IsDefaultTimeout";
    private const string TimeoutCheckedKey = "Timeout_Checked";
    private const string TimeoutKey = "Timeout";
    private const string EmptyString = "";
    private const string GetAction = "Get";
    /// <summary>
    /// Timeout_Checked and Timeout both start at this value, which is stored as the text 30 in an
    /// LNumberEntity.
    /// </summary>
    private const string DefaultTimeoutSeconds = "30";
    private const string TrueValue = "True";
    private const string FalseValue = "False";
    private const string LSignalType = "LSignal";
    private const string LTextType = "LText";
    private const string LBooleanType = "LBoolean";
    private const string LNumberType = "LNumber";
    private const string LTextEntityValueType = "LeapTest.Entities.LValues.LTextEntity";
    private const string LBooleanEntityValueType = "LeapTest.Entities.LValues.LBooleanEntity";
    private const string LNumberEntityValueType = "LeapTest.Entities.LValues.LNumberEntity";

    /// <summary>
    /// Builds a complete ValidateD365TextBuildingBlock with all required properties.
    /// </summary>
    internal static BuildingBlock Create(Guid flowchartId, string title, string locatorValue, Assets assets, string textValue = "")
    {
        // The position is computed before the block is added to assets.BuildingBlocks, so this
        // block is not yet among what the call reads.
        var position = Helpers.CalculateNextBlockPosition(flowchartId, assets);

        var block = new BuildingBlock
        {
            FlowchartId = flowchartId,
            Title = title,
            Position = position,
            Type = BuildingBlockType.ValidateD365Text
        };
        assets.BuildingBlocks.Add(block);

        AddHeaderProperty(block.Id, title, assets);
        // The same text helper serves the locator, the Get dictionary choice and the tokenized
        // text; only the FlowPropertyType passed in differs.
        AddTextProperty(block.Id, null, FlowPropertyType.Text, LocatorKey, "1", locatorValue, assets);
        AddTextProperty(block.Id, null, FlowPropertyType.Dictionary, ValidateActionTypeKey, "2", GetAction, assets);
        // The Text container is kept so the tokenized text can be nested under it, and textValue
        // defaults to an empty string when the caller omits it.
        var textBlockProp = AddSignalProperty(block.Id, null, FlowPropertyType.TypeTextBlock, TypeTextBlockKey, "3", assets);
        AddTextProperty(block.Id, textBlockProp.Id, FlowPropertyType.TokenizedText, TokenizedTextKey, "0", textValue, assets);
        // Found, NotFound, Source and BrowserWindow are plain signals with no ValueId and no
        // entity, just a key and a slot in sort orders 4 to 8.
        AddSignalProperty(block.Id, null, FlowPropertyType.Signal, FoundKey, "4", assets);
        // Case sensitivity starts as True and WaitNotFound starts as False, both stored as text in
        // an LBooleanEntity.
        AddBooleanProperty(block.Id, null, IsCaseSensitivityKey, "5", TrueValue, assets);
        AddSignalProperty(block.Id, null, FlowPropertyType.Signal, NotFoundKey, "6", assets);
        AddSignalProperty(block.Id, null, FlowPropertyType.Signal, SourceKey, "7", assets);
        AddSignalProperty(block.Id, null, FlowPropertyType.Signal, BrowserWindowKey, "8", assets);
        AddBooleanProperty(block.Id, null, WaitNotFoundKey, "9", FalseValue, assets);
        // DefaultTimeout is the second container and comes last, at sort order 10; its three
        // children restart their own sort orders at 0, 1 and 2.
        var defaultTimeoutProp = AddSignalProperty(block.Id, null, FlowPropertyType.InverseBooleanNumberBlock, DefaultTimeoutKey, "10", assets);
        AddBooleanProperty(block.Id, defaultTimeoutProp.Id, IsDefaultTimeoutKey, "0", FalseValue, assets);
        AddNumberProperty(block.Id, defaultTimeoutProp.Id, TimeoutCheckedKey, "1", DefaultTimeoutSeconds, assets);
        AddNumberProperty(block.Id, defaultTimeoutProp.Id, TimeoutKey, "2", DefaultTimeoutSeconds, assets);

        return block;
    }

    private static void AddHeaderProperty(Guid blockId, string title, Assets assets)
    {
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
    /// Returns the created property so callers can use its Id as a parent; its ValueId stays null
    /// and no entity is added.
    /// </summary>
    private static FlowProperty AddSignalProperty(Guid blockId, Guid? parentFlowPropertyId, FlowPropertyType type, string key, string sortOrder, Assets assets)
    {
        var prop = new FlowProperty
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
        assets.FlowProperties.Add(prop);
        return prop;
    }

    /// <summary>
    /// One fresh Guid joins the property to its LTextEntity. The type parameter lets this one
    /// helper produce Text, Dictionary and TokenizedText properties, all stored as LText.
    /// </summary>
    private static void AddTextProperty(Guid blockId, Guid? parentFlowPropertyId, FlowPropertyType type, string key, string sortOrder, string textValue, Assets assets)
    {
        var valueId = Guid.NewGuid();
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

        assets.LTextEntities.Add(new LTextEntity
        {
            Id = valueId,
            Value = textValue
        });
    }

    /// <summary>
    /// Always creates a Boolean property, and the booleanValue string is stored unchanged in a new
    /// LBooleanEntity that takes the ValueId as its Id.
    /// </summary>
    private static void AddBooleanProperty(Guid blockId, Guid? parentFlowPropertyId, string key, string sortOrder, string booleanValue, Assets assets)
    {
        var valueId = Guid.NewGuid();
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

        assets.LBooleanEntities.Add(new LBooleanEntity
        {
            Id = valueId,
            Value = booleanValue
        });
    }

    /// <summary>
    /// Number values are passed and stored as strings, so 30 reaches the LNumberEntity as text,
    /// with no parsing here.
    /// </summary>
    private static void AddNumberProperty(Guid blockId, Guid? parentFlowPropertyId, string key, string sortOrder, string numberValue, Assets assets)
    {
        var valueId = Guid.NewGuid();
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

        assets.LNumberEntities.Add(new LNumberEntity
        {
            Id = valueId,
            Value = numberValue
        });
    }
}
