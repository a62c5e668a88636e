namespace RSATMigrationFusion.Objects;

/// <summary>
/// A text value that a flow property points at through its ValueId.
/// </summary>
public class LTextEntity
{
    public Guid Id { get; set; }
    public string Value { get; set; }
}

public class LBooleanEntity
{
    public Guid Id { get; set; }
    public string Value { get; set; }
}

public class LNumberEntity
{
    public Guid Id { get; set; }
    public string Value { get; set; }
}

public class LWebElementEntity
{
    public Guid Id { get; set; }
    public string Value { get; set; }
    public Guid WebElementInfoId { get; set; }
}

/// <summary>
/// A captured web element: its locator file is named by StrategyListSource and its preview
/// image by RawId.
/// </summary>
public class WebElementInfo
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string RawId { get; set; }
    public string StrategyListSource { get; set; }
    public string XPath { get; set; }
    public string D365ControlId { get; set; }
    public string Uri { get; set; }
    public Guid SelectedStrategyId { get; set; }
    public string SelectedStrategyHolder { get; set; }
    public string Title { get; set; }
}
