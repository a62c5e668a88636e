namespace RSATMigrationFusion.Objects;

/// <summary>
/// How a block finds its element: a CSS selector or XPath, the browser action, and for a grid
/// cell its grid part.
/// </summary>
public class FusionLocator
{
    public string? ControlName { get; set; }
    public string? Id { get; set; }
    public string? LocatorStrategy { get; set; }
    public string? QueryType { get; set; }
    public string? Type { get; set; }
    public string? TagName { get; set; }
    public string? Xpath { get; set; }
    public string? BrowserAction { get; set; }
    public GridLocator? Grid { get; set; }
    public bool? IsRsatMigration { get; set; }
}

/// <summary>
/// The grid part of a locator. -1 or null for a row or column index means none is known.
/// </summary>
public class GridLocator
{
    public string? ControlName { get; set; }
    public string? ColumnName { get; set; }
    public int? ColumnIndex { get; set; }
    public int? RowIndex { get; set; }
    public string? Strategy { get; set; }
    public string? PrimaryKey { get; set; }
    public string? PrimaryKeyColumn { get; set; }
    public bool IsMarkActiveRow { get; set; }
}

/// <summary>
/// One entry of a recorded filter command's JSON argument.
/// </summary>
public class FilterStepValue
{
    public string? DataSourceName { get; set; }
    public string? MasterFormDataSourceName { get; set; }
    public string? FieldName { get; set; }
    public string? Operator { get; set; }
    public List<string>? Values { get; set; }
}
