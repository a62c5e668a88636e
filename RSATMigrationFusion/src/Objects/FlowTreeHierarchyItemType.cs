/*
 * Names the three item kinds in a flow tree hierarchy: flows, web elements and folders.
 */
namespace RSATMigrationFusion.Objects;

public enum FlowTreeHierarchyItemType
{
    Flow,
    WebElement,
    Folder
}
