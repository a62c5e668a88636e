/*
 * Builds a SetD365PanelState block that sets a panel to Collapse or Expand. Create positions and
 * registers the block, then appends a header, a SetPanelState Dictionary entry and a locator Text
 * entry, each tied to the block by its Id. The two valued entries are each linked to a new
 * LTextEntity through one shared fresh Guid.
 */
#region

using System;

#endregion

namespace RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;

/// <summary>
///     Handles creation of a "SetD365PanelState" building block.
///     Example corresponds to a "Set" block with dictionary for "Collapse" or "Expand" states.
/// </summary>
internal static class SetD365PanelStateBlock
{
    private const string HeaderKey = "Header";
    /// <summary>
    /// The header always shows this fixed word; the title passed to Create is used only on the
    /// block itself.
    /// </summary>
    private const string HeaderTitle = "Set";
    private const string DictionaryKey = "SetPanelState";
    private const string LocatorKey = "HeadlessRecorderLocator";
    private const string EmptyString = "";
    private const string LSignalType = "LSignal";
    private const string LTextType = "LText";
    private const string LTextEntityValueType = "LeapTest.Entities.LValues.LTextEntity";
    private const string SortOrderZero = "0";
    private const string SortOrderOne = "1";

    internal static BuildingBlock Create(Guid flowchartId, string title, string locator, Assets assets, bool collapse)
    {
        var nextBlockPosition = Helpers.CalculateNextBlockPosition(flowchartId, assets);
        var block = new BuildingBlock
        {
            FlowchartId = flowchartId,
            Title = title,
            Position = nextBlockPosition,
            Type = BuildingBlockType.SetD365PanelState
        };
        // The helpers take the block object but read only its Id.
        assets.BuildingBlocks.Add(block);

        // Add 3 flow properties: Header, Dictionary ("Collapse"/"Expand"), and Text
        AddHeaderProperty(block, assets);
        // The bool becomes text here: true stores "Collapse" and false stores "Expand"; no other
        // state can be produced.
        AddDictionaryProperty(block, assets, collapse ? "Collapse" : "Expand");
        AddTextProperty(block, assets, locator);

        return block;
    }


    /// <summary>
    /// The header has no stored value: ValueId is null and LType is LSignal.
    /// </summary>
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
    ///     Adds a <see cref="FlowPropertyType.Dictionary" /> property specifically for "SetPanelState" key.
    ///     The text value will be "Collapse" or "Expand".
    /// </summary>
    private static void AddDictionaryProperty(BuildingBlock block, Assets assets, string textValue)
    {
        // Shared by the property's ValueId and the entity's Id, which is how the two records are
        // matched.
        var textValueId = Guid.NewGuid();
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Dictionary,
            Key = DictionaryKey,
            Title = EmptyString,
            SortOrder = SortOrderOne,
            ValueId = textValueId,
            LType = LTextType,
            Value = LTextEntityValueType,
            ConnectedTo = EmptyString
        });
        assets.LTextEntities.Add(new LTextEntity
        {
            Id = textValueId,
            Value = textValue
        });
    }

    /// <summary>
    ///     Adds a Text property for locator data.
    /// </summary>
    private static void AddTextProperty(BuildingBlock block, Assets assets, string textValue)
    {
        // Both the Dictionary entry and this locator entry use sort order "1", while the header
        // uses "0".
        var textValueId = Guid.NewGuid();
        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Text,
            Key = LocatorKey,
            Title = EmptyString,
            SortOrder = SortOrderOne,
            ValueId = textValueId,
            LType = LTextType,
            Value = LTextEntityValueType,
            ConnectedTo = EmptyString
        });
        // The locator string passed to Create is stored unchanged; it is not checked for null or
        // empty.
        assets.LTextEntities.Add(new LTextEntity
        {
            Id = textValueId,
            Value = textValue
        });
    }
}
