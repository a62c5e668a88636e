/*
 * Names the building-block kinds: generic web actions, D365-specific actions, control entries such
 * as Start, Comment and Pass, and variable load and save.
 */
namespace RSATMigrationFusion.Objects;

public enum BuildingBlockType
{
    Start,
    Comment,
    StartWebBrowser,
    NavigateWeb,
    ClickWebElement,
    FindWebElement,
    TypeWebText,
    SetWebDropdown,
    GetWebText,
    GetWebElementAttribute,
    Compare,
    Pass,
    StartD365Browser,
    SetD365Dropdown,
    SetD365RadioButton,
    D365ClickButton,
    SetD365ToggleButton,
    SetD365Checkbox,
    SetD365TextBlock,
    SetD365PanelState,
    SetD365ComboBox,
    SetD365SelectRow,
    ValidateD365Text,
    ValidateD365CheckBox,
    LoadVariable,
    SaveVariable
}

/// <summary>
/// Chooses whether a comparison treats its values as text or as numbers.
/// </summary>
public enum ComparisonType
{
    Text,
    Number
}
