/*
 * Builds a SetD365SelectRow block that selects a row by index. Create positions and registers the
 * block, then adds a header and two value-less TypeTextBlock parents keyed RowIdentifier and
 * RowIndex, each with a TokenizedText child. It finishes with a selection-mode Dictionary entry
 * and a locator Text entry. Children point at their parent through ParentFlowPropertyId, and every
 * valued entry is linked to a new LTextEntity by one shared fresh Guid. The identifier child
 * always gets empty text and the mode is fixed, so only rowIndexValue and the locator vary between
 * calls.
 */
#region

using System;

#endregion

namespace RSATMigrationFusion.Objects.BuildingBlocks.FusionBlocks;

/// <summary>
///     Builder class for SetD365SelectRow Fusion blocks.
/// </summary>
internal static class SetD365SelectRowBlock
{
    private const string RowIdentifier = "Row identifier";
    /// <summary>
    /// The text written into the D365SelectRowTypeValuesDropdown entry by Create.
    /// </summary>
    private const string RowIndex = "Row index";
    private const string HeaderKey = "Header";
    private const string TypeTextBlockRowIdentifierKey = "RowIdentifier";
    private const string TypeTextBlockRowIndexKey = "RowIndex";
    private const string TokenizedTextKey = "TokenizedText";
    private const string DictionaryKey = "D365SelectRowTypeValuesDropdown";
    private const string LocatorKey = "HeadlessRecorderLocator";
    private const string EmptyString = "";
    private const string LSignalType = "LSignal";
    private const string LTextType = "LText";
    private const string LTextEntityValueType = "LeapTest.Entities.LValues.LTextEntity";
    private const string SortOrderZero = "0";
    private const string SortOrderOne = "1";

    /// <summary>
    /// rowIndexValue is stored verbatim as text, for example "3"; it is not parsed or range-checked
    /// here.
    /// </summary>
    internal static BuildingBlock Create(Guid flowchartId, string title, string locatorValue, Assets assets,
        string rowIndexValue)
    {
        var nextBlockPosition = Helpers.CalculateNextBlockPosition(flowchartId, assets);

        var block = new BuildingBlock
        {
            FlowchartId = flowchartId,
            Title = title,
            Position = nextBlockPosition,
            Type = BuildingBlockType.SetD365SelectRow
        };
        // The helpers take the block object but read only its Id, so all records refer back to it
        // by that id.
        assets.BuildingBlocks.Add(block);

        // Reuse the block's Title
        AddHeaderProperty(block, assets, title);

        // Type TextBlock #1 for RowIdentifier
        FlowProperty rowIdPropertyParent = AddTypeTextBlockProperty(block, assets, TypeTextBlockRowIdentifierKey);
        // The identifier slot still gets a TokenizedText child and an LTextEntity, holding an
        // empty string.
        AddTokenizedTextProperty(block, assets, rowIdPropertyParent, EmptyString);

        // Type TextBlock #2 for RowIndex
        FlowProperty rowIndexPropertyParent = AddTypeTextBlockProperty(block, assets, TypeTextBlockRowIndexKey);
        // Each child is added right after its own parent is returned, since it is linked by that
        // parent's Id; passing the other parent would swap the two slots.
        AddTokenizedTextProperty(block, assets, rowIndexPropertyParent, rowIndexValue);

        // Dictionary property
        // The dictionary value is fixed to "Row index", which matches the filled rowIndex slot and
        // leaves the identifier slot empty.
        AddDropdownProperty(block, assets, RowIndex);

        // Text property
        AddTextProperty(block, assets, LocatorKey, locatorValue);

        return block;
    }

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
    /// Returns the stored instance so callers can use its Id as ParentFlowPropertyId; parents use
    /// sort order "1" and carry no value.
    /// </summary>
    private static FlowProperty AddTypeTextBlockProperty(BuildingBlock block, Assets assets, string key)
    {
        FlowProperty newProp = new()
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

        assets.FlowProperties.Add(newProp);

        return newProp;
    }

    /// <summary>
    /// Children use sort order "0" under parents at "1"; textValue goes into a new LTextEntity
    /// matched by ValueId.
    /// </summary>
    private static void AddTokenizedTextProperty(BuildingBlock block, Assets assets, FlowProperty parentProp,
        string textValue)
    {
        var textValueId = Guid.NewGuid();

        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = parentProp.Id,
            Type = FlowPropertyType.TokenizedText,
            Key = TokenizedTextKey,
            Title = EmptyString,
            SortOrder = SortOrderZero,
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
    /// Used once per block, with the RowIndex text "Row index"; the entry and its entity share one
    /// fresh Guid.
    /// </summary>
    private static void AddDropdownProperty(BuildingBlock block, Assets assets, string textValue)
    {
        var textValueId = Guid.NewGuid();

        assets.FlowProperties.Add(new FlowProperty
        {
            ParentBuildingBlockId = block.Id,
            ParentFlowPropertyId = null,
            Type = FlowPropertyType.Dictionary,
            Key = DictionaryKey,
            Title = EmptyString,
            SortOrder = SortOrderZero,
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
    /// Generic Text entry under the given key; Create passes the HeadlessRecorderLocator key and
    /// the locator, stored unchanged at sort order "0".
    /// </summary>
    private static void AddTextProperty(BuildingBlock block, Assets assets, string key, string textValue)
    {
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
        assets.LTextEntities.Add(new LTextEntity
        {
            Id = textValueId,
            Value = textValue
        });
    }
}
