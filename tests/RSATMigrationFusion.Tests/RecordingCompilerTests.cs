/*
 * Calls RecordingCompiler.Compile on small XML documents built in memory and checks the bindings
 * it returns, each looked up by step description and occurrence index. The inputs layer three
 * sources: the recording XML, an optional base template that maps descriptions to variable ids,
 * and optional workbook values keyed by variable id. The tests establish the precedence: the
 * template replaces the recording, and the workbook replaces the template, except for a value
 * written as a {{...}} reference.
 */
using System.Xml;
using RSATMigrationFusion.RecordingCompilation;
using Xunit;

namespace RSATMigrationFusion.Tests;

public class RecordingCompilerTests
{
    [Fact]
    public void Compile_UserStepWithCommandArgument_ProducesRecordingBinding()
    {
        // Index 0 is the first user step with this description, and the bound value comes from its
        // command argument.
        var model = Compile(Recording(Node(1, "Enter customer account", "US-001")));

        var binding = model.FindBinding("Enter customer account", 0);

        Assert.NotNull(binding);
        Assert.Equal("US-001", binding.Value);
        Assert.Equal(RecordingBindingSource.RecordingXml, binding.Source);
    }

    [Fact]
    public void Compile_TemplateStepWithSameDescriptionAndIndex_ReplacesRecordingBinding()
    {
        // Recording and template share the description at index 0, so the template's variable
        // value wins and the binding keeps the variable id.
        var model = Compile(
            Recording(Node(1, "Enter customer account", "US-001")),
            Template(steps: [("Enter customer account", "v1")], variables: [("v1", "US-002")]));

        var binding = model.FindBinding("Enter customer account", 0);

        Assert.NotNull(binding);
        Assert.Equal("US-002", binding.Value);
        Assert.Equal(RecordingBindingSource.BaseXml, binding.Source);
        Assert.Equal("v1", binding.VariableId);
    }

    [Fact]
    public void Compile_ExcelValueForVariableId_OverridesTemplateValueButNotVariableReference()
    {
        // The recording is empty, so every binding here comes only from template steps.
        var model = Compile(
            Recording(),
            Template(
                steps: [("Enter customer account", "v1"), ("Enter item number", "v2")],
                variables: [("v1", "US-002"), ("v2", "{{ItemNumber}}")]),
            new Dictionary<string, string> { ["v1"] = "US-003", ["v2"] = "A0001" });

        var overridden = model.FindBinding("Enter customer account", 0);
        var reference = model.FindBinding("Enter item number", 0);

        Assert.NotNull(overridden);
        Assert.Equal("US-003", overridden.Value);
        Assert.Equal(RecordingBindingSource.ExcelOverride, overridden.Source);
        Assert.NotNull(reference);
        // The raw {{ItemNumber}} text stays in place even though the workbook supplies A0001 for
        // v2.
        Assert.Equal("{{ItemNumber}}", reference.Value);
        Assert.True(reference.IsVariableReference);
    }

    [Fact]
    public void Compile_RepeatedDescription_IndexesUserStepsInOrderAndSkipsSystemGenerated()
    {
        // Sequence 2 is system-generated, so user steps 1 and 3 take indices 0 and 1, and index 2
        // finds nothing.
        var model = Compile(Recording(
            Node(1, "Enter quantity", "1"),
            Node(2, "Enter quantity", "99", systemGenerated: true),
            Node(3, "Enter quantity", "2")));

        Assert.Equal("1", model.FindBinding("Enter quantity", 0)?.Value);
        Assert.Equal("2", model.FindBinding("Enter quantity", 1)?.Value);
        Assert.Null(model.FindBinding("Enter quantity", 2));
    }

    [Fact]
    public void Compile_BlankDescription_ProducesNoBinding()
    {
        // With a whitespace-only description, neither the same text nor null finds a binding.
        var model = Compile(Recording(Node(1, "   ", "US-001")));

        Assert.Null(model.FindBinding("   ", 0));
        Assert.Null(model.FindBinding(null, 0));
    }

    private static RecordingCompilationModel Compile(
        XmlDocument recording,
        XmlDocument? template = null,
        IReadOnlyDictionary<string, string>? excelValues = null)
        => new RecordingCompiler().Compile(new RecordingCompilationInput
        {
            RecordingXml = recording,
            BaseXml = template,
            ExcelValuesByVariableId = excelValues
        });

    // Shaped like a recorder export: a data-contract namespace, RootScope/Children/Node with i:type and z:Id.
    private static XmlDocument Recording(params string[] nodes)
        => Load($"""
            <TaskRecording xmlns="http://schemas.datacontract.org/2004/07/Microsoft.Dynamics.Client.TestRecorder"
                           xmlns:i="http://www.w3.org/2001/XMLSchema-instance"
                           xmlns:z="http://schemas.microsoft.com/2003/10/Serialization/">
              <RootScope z:Id="i0"><Children>{string.Concat(nodes)}</Children></RootScope>
            </TaskRecording>
            """);

    /// <summary>
    /// The sequence doubles as the z:Id suffix, so ids stay unique as long as the sequences differ.
    /// </summary>
    private static string Node(int sequence, string description, string value, bool systemGenerated = false)
        => $"""
            <Node i:type="PropertyUserAction" z:Id="i{sequence}">
              <Description>{description}</Description>
              <Sequence>{sequence}</Sequence>
              <SystemGenerated>{(systemGenerated ? "true" : "false")}</SystemGenerated>
              <UserActionType>Input</UserActionType>
              <Arguments><CommandArgument><Value>{value}</Value></CommandArgument></Arguments>
            </Node>
            """;

    /// <summary>
    /// Descriptions, ids and values are interpolated straight into attributes, so test strings must
    /// not contain quotes, ampersands or angle brackets.
    /// </summary>
    private static XmlDocument Template((string Description, string VariableId)[] steps, (string Id, string Value)[] variables)
        => Load($"""
            <testCase>
              <stepDictionary>{string.Concat(steps.Select(s => $"<step value=\"{s.Description}\" variableId=\"{s.VariableId}\" />"))}</stepDictionary>
              <variableDictionary>{string.Concat(variables.Select(v => $"<variable id=\"{v.Id}\" value=\"{v.Value}\" />"))}</variableDictionary>
            </testCase>
            """);

    /// <summary>
    /// LoadXml throws XmlException on malformed markup, which fails the test while the input is
    /// still being built.
    /// </summary>
    private static XmlDocument Load(string xml)
    {
        var document = new XmlDocument();
        document.LoadXml(xml);
        return document;
    }
}
