/*
 * Builds the StartD365Browser block used for a D365 login, with seven top-level properties and one
 * nested property. Create adds the block, then adds the properties at SortOrder 0 to 6. These are
 * a header, a StartAction dictionary set to Edge, a Url text block, a D365LoginMethod dictionary
 * set to Automated, a UseSelenium boolean set to False, and empty UserName and Password texts. The
 * Url block holds no entity of its own; the base URL lives in a TokenizedText child linked to it
 * by ParentFlowPropertyId. Each valued property gets a new Guid as ValueId, matched by an entity
 * with that Id in LTextEntities or LBooleanEntities.
 */
namespace RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;

/// <summary>
/// Factory for StartD365BrowserBuildingBlock mapping from Fusion LoginBlock.
/// </summary>
internal static class D365LoginBlock
{
    private const string BlockTitle = "Login";
    private const string HeaderKey = "Header";
    private const string HeaderTitle = "Login";
    private const string DropdownKey = "StartAction";
    private const string DropdownDefaultValue = "Edge";
    private const string UrlKey = "Url";
    private const string UsernameKey = "UserName";
    private const string PasswordKey = "Password";
    private const string LoginMethodKey = "D365LoginMethod";
    private const string UseSeleniumKey = "UseSelenium";
    private const string TokenizedTextKey = "TokenizedText";
    private const string EmptyString = "";
    private const string LSignalType = "LSignal";
    private const string LTextType = "LText";
    private const string LBooleanType = "LBoolean";
    private const string LTextEntityType = "LeapTest.Entities.LValues.LTextEntity";
    private const string LBooleanEntityType = "LeapTest.Entities.LValues.LBooleanEntity";
    /// <summary>
    /// These are the values stored for the D365LoginMethod dictionary and the UseSelenium boolean,
    /// so every login block gets the same defaults.
    /// </summary>
    private const string LoginMethodValue = "Automated";
    private const string FalseValue = "False";
    private const string SortOrderZero = "0";
    private const string SortOrderOne = "1";
    private const string SortOrderTwo = "2";
    private const string SortOrderThree = "3";
    private const string SortOrderFour = "4";

    /// <summary>
    /// Builds a complete StartD365BrowserBuildingBlock with all properties.
    /// </summary>
    internal static BuildingBlock Create(Guid flowchartId, string baseUrl, string formName, Assets assets)
    {
        // The position is computed before the block is added to assets.BuildingBlocks, so what it
        // reads there excludes this block.
        var position = Helpers.CalculateNextBlockPosition(flowchartId, assets);

        var block = new BuildingBlock
        {
            FlowchartId = flowchartId,
            Title = BlockTitle,
            Position = position,
            Type = BuildingBlockType.StartD365Browser
        };
        assets.BuildingBlocks.Add(block);

        AddHeaderProperty(block, assets);
        AddDictionaryProperty(block, assets, DropdownKey, SortOrderOne, DropdownDefaultValue);
        // A null baseUrl becomes an empty string, so the tokenized text entity always receives a
        // non-null value.
        var safeBaseUrl = baseUrl ?? EmptyString;
        // The Url container must be added before its child, because AddTokenizedTextProperty reads
        // its Id for ParentFlowPropertyId. It is given the LSignal type, and no entity is added
        // for it.
        var urlTextBlock = AddTypeTextBlockProperty(block, assets, UrlKey, SortOrderTwo, LSignalType);
        AddTokenizedTextProperty(block, assets, urlTextBlock, safeBaseUrl);
        AddDictionaryProperty(block, assets, LoginMethodKey, SortOrderThree, LoginMethodValue);
        AddBooleanProperty(block, assets, UseSeleniumKey, SortOrderFour, FalseValue);
        // The username and password sort orders are written as the literals 5 and 6, continuing
        // after the 0 to 4 constants, and both values start empty.
        AddTextProperty(block, assets, UsernameKey, "5", EmptyString);
        AddTextProperty(block, assets, PasswordKey, "6", EmptyString);

        return block;
    }

    private static void AddHeaderProperty(BuildingBlock block, Assets assets)
    {
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Header,
            Key = HeaderKey,
            Title = HeaderTitle,
            SortOrder = SortOrderZero,
            ValueId = null,
            LType = LSignalType,
            Value = EmptyString,
            ConnectedTo = EmptyString
        });
    }

    /// <summary>
    /// A dictionary property stores its chosen option as plain text in an LTextEntity: StartAction
    /// gets Edge and D365LoginMethod gets Automated.
    /// </summary>
    private static void AddDictionaryProperty(BuildingBlock block, Assets assets, string key, string sortOrder, string value)
    {
        var valueId = Guid.NewGuid();
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Dictionary,
            Key = key,
            Title = EmptyString,
            SortOrder = sortOrder,
            ValueId = valueId,
            LType = LTextType,
            Value = LTextEntityType,
            ConnectedTo = EmptyString
        });

        assets.LTextEntities.Add(new LTextEntity
        {
            Id = valueId,
            Value = value
        });
    }

    /// <summary>
    /// The boolean arrives as the text False and is kept that way in the LBooleanEntity.
    /// </summary>
    private static void AddBooleanProperty(BuildingBlock block, Assets assets, string key, string sortOrder, string value)
    {
        var valueId = Guid.NewGuid();
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Boolean,
            Key = key,
            Title = EmptyString,
            SortOrder = sortOrder,
            ValueId = valueId,
            LType = LBooleanType,
            Value = LBooleanEntityType,
            ConnectedTo = EmptyString
        });

        assets.LBooleanEntities.Add(new LBooleanEntity
        {
            Id = valueId,
            Value = value
        });
    }

    private static void AddTextProperty(BuildingBlock block, Assets assets, string key, string sortOrder, string value)
    {
        var valueId = Guid.NewGuid();
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Text,
            Key = key,
            Title = EmptyString,
            SortOrder = sortOrder,
            ValueId = valueId,
            LType = LTextType,
            Value = LTextEntityType,
            ConnectedTo = EmptyString
        });

        assets.LTextEntities.Add(new LTextEntity
        {
            Id = valueId,
            Value = value
        });
    }

    /// <summary>
    /// Returns the property so the caller can nest children under it. With includeValueId left true
    /// it gets a fresh ValueId, while its Value stays empty and no entity is created here.
    /// </summary>
    private static FlowProperty AddTypeTextBlockProperty(BuildingBlock block, Assets assets, string key, string sortOrder, string lType, bool includeValueId = true)
    {
        var prop = new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.TypeTextBlock,
            Key = key,
            Title = EmptyString,
            SortOrder = sortOrder,
            ValueId = includeValueId ? Guid.NewGuid() : null,
            LType = lType,
            Value = EmptyString,
            ConnectedTo = EmptyString
        };
        assets.FlowProperties.Add(prop);
        return prop;
    }

    /// <summary>
    /// This is the child of the Url container: it keeps ParentBuildingBlockId for the block and
    /// adds ParentFlowPropertyId for the container. The URL text sits in an LTextEntity whose Id
    /// equals the child's ValueId.
    /// </summary>
    private static void AddTokenizedTextProperty(BuildingBlock block, Assets assets, FlowProperty parentProp, string text)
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
            Value = LTextEntityType,
            ConnectedTo = EmptyString
        });

        assets.LTextEntities.Add(new LTextEntity
        {
            Id = valueId,
            Value = text
        });
    }
}
