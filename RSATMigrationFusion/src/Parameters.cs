/*
 * Declares the command-line options that Parser.Default in CliApplication.Run binds into one
 * Parameters instance. Each option is marked optional, and Run applies the checks and defaults
 * itself when it builds a MigrationRequest.
 */
using CommandLine;

public class Parameters
{
    [Option('i', "input", Required = false)]
    public string Input { get; set; }
    [Option('o', "output", Required = false)]
    public string ZipFile { get; set; }
    [Option('d', "d365", Required = false)]
    public string D365Url { get; set; }
    [Option('m', "temp", Required = false)]
    public string TempFolder { get; set; }

    [Option('c', "controller", Required = false)]
    public string ControllerUrl { get; set; }

    [Option('k', "apikey", Required = false)]
    public string ApiKey { get; set; }

    [Option('a', "teamid", Required = false)]
    public string TeamId { get; set; }

    [Option('t', "target", Required = false)]
    public string TargetFolder { get; set; }

    /// <summary>
    /// A flag: it is true when present and false when absent.
    /// </summary>
    [Option('n', "nolocal", Required = false)]
    public bool NoLocal { get; set; }
}
