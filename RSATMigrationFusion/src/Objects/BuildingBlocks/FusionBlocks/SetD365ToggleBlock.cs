/*
 * Builds a SetD365ToggleButton block and appends it, with its flow properties, to the shared
 * Assets lists. After positioning and registering the block, Create adds a header carrying the
 * title, a Toggle entry and a locator Text entry, each tied to the block by its Id. The toggle
 * state goes into an LBooleanEntity and the locator into an LTextEntity, each linked to its
 * property by a shared fresh Guid.
 */
#region

using System;

#endregion

namespace RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;

/// <summary>
///     Handles the creation of a "SetD365ToggleButton" building block, including
///     its flow properties (Header, Toggle, and Text).
/// </summary>
internal static class SetD365ToggleBlock
{
    private const string HeaderKey = "Header";
    private const string ToggleKey = "ToggleButton";
    private const string LocatorKey = "HeadlessRecorderLocator";
    private const string EmptyString = "";
    private const string LSignalType = "LSignal";
    private const string LBooleanType = "LBoolean";
    /// <summary>
    /// Marks that the toggle property's ValueId refers to an LBooleanEntity instead of the
    /// LTextEntity used elsewhere.
    /// </summary>
    private const string LBooleanEntityValueType = "LeapTest.Entities.LValues.LBooleanEntity";
    private const string LTextType = "LText";
    private const string LTextEntityValueType = "LeapTest.Entities.LValues.LTextEntity";
    private const string SortOrderZero = "0";
    private const string SortOrderOne = "1";

    /// <summary>
    /// toggleState is a string and is passed through unchanged; no conversion to a bool or
    /// validation happens here.
    /// </summary>
    internal static BuildingBlock Create(Guid flowchartId, string title, string locatorValue, string toggleState,
        Assets assets)
    {
        // 1) Calculate position
        var nextBlockPosition = Helpers.CalculateNextBlockPosition(flowchartId, assets);

        // 2) Create the main building block
        var block = new BuildingBlock
        {
            FlowchartId = flowchartId,
            Title = title,
            Position = nextBlockPosition,
            Type = BuildingBlockType.SetD365ToggleButton
        };
        // Added before the helpers run; they read only block.Id from it.
        assets.BuildingBlocks.Add(block);

        // 3) Add Header property
        AddHeaderProperty(block, assets, title);

        // 4) Add Toggle property ("ToggleButton" => LBoolean entity holding the toggle state)
        AddToggleProperty(block, assets, toggleState);

        // 5) Add Text property for locator
        AddTextProperty(block, assets, LocatorKey, locatorValue);

        return block;
    }

    /// <summary>
    /// The header uses the block's title, with no stored value and sort order "0".
    /// </summary>
    private static void AddHeaderProperty(BuildingBlock block, Assets assets, string headerTitle)
    {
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
    ///     Adds a "Toggle" property with key = "ToggleButton"
    ///     whose (Value) references an LBooleanEntity storing the given state.
    /// </summary>
    private static void AddToggleProperty(BuildingBlock block, Assets assets, string state)
    {
        // Shared by the Toggle property's ValueId and the LBooleanEntity's Id, which is how the
        // two are matched.
        var boolValueId = Guid.NewGuid();
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Toggle,
            Key = ToggleKey,
            Title = EmptyString,
            SortOrder = SortOrderOne,
            ValueId = boolValueId,
            LType = LBooleanType,
            Value = LBooleanEntityValueType,
            ConnectedTo = EmptyString
        });

        // The entity goes to assets.LBooleanEntities, not LTextEntities, matching the LBoolean
        // type set on the property.
        assets.LBooleanEntities.Add(new LBooleanEntity
        {
            Id = boolValueId,
            Value = state
        });
    }

    /// <summary>
    ///     Adds a Text property for locator data.
    /// </summary>
    private static void AddTextProperty(BuildingBlock block, Assets assets, string key, string textValue)
    {
        // Sort order "0" here versus "1" for the toggle entry.
        var textValueId = Guid.NewGuid();
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Text,
            Key = key,
            Title = EmptyString,
            SortOrder = SortOrderZero,
            ValueId = textValueId,
            LType = LTextType,
            Value = LTextEntityValueType,
            ConnectedTo = EmptyString
        });
        // The locator string is stored as given, without a null or empty check.
        assets.LTextEntities.Add(new LTextEntity
        {
            Id = textValueId,
            Value = textValue
        });
    }
}
