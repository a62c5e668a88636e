/*
 * Names the kinds of property a flow can carry, from plain text, names and numbers to composite
 * blocks, web elements, toggles and combo boxes.
 */
using System;
using System.Collections.Generic;

namespace RSATMigrationFusion.Objects;

public enum FlowPropertyType
{
    Header,
    Signal,
    Comment,
    Dictionary,
    Text,
    TypeTextBlock,
    TokenizedText,
    Name,
    TypeSelector,
    DictionaryContentBlock,
    FolderTextBlock,
    Boolean,
    Number,
    BooleanNumberBlock,
    InverseBooleanNumberBlock,
    WebElementBlock,
    WebElement,
    BooleanBlockMain,
    Toggle,
    ComboBox
}
