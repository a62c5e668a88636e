/*
 * Runs the command-line migration tool. It prints a version banner, shows embedded help when given
 * no arguments, parses the options into Parameters, fills in defaults to build a MigrationRequest,
 * and hands that to MigrationService.Run, which writes its progress to the console. NLogger
 * supplies a shared logger whose configuration comes from an embedded resource. Any exception,
 * including a missing input folder, ends in the catch block, which logs it and returns exit code
 * 1.
 */
using RSATMigrationFusion.Services;
using RSATMigrationFusion.Objects;
using System.Reflection;
using CommandLine;
using NLog;
using NLog.Config;

namespace RSATMigrationFusion;

public static class NLogger
{
    public static readonly Logger Logger;

    /// <summary>
    /// Runs once, on first use of NLogger.Logger. The configuration is assigned before the logger
    /// is fetched, so the logger is bound to it.
    /// </summary>
    static NLogger()
    {
        LogManager.Configuration = XmlLoggingConfiguration.CreateFromXmlString(
            ResourceHelper.ReadTextResource("Resources.NLog.config"));
        Logger = LogManager.GetCurrentClassLogger();
    }
}

public static class CliApplication
{
    public static int Main(string[] args) => Run(args);

    public static int Run(string[] args)
    {
        try
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            string versionString = $"{version?.Major}.{version?.Minor}.{version?.Build}";

            Console.WriteLine("\nRSAT to Calvanix Migration Tool, version " + versionString + ".\n");

            if (args.Length == 0)
            {
                Console.WriteLine(ResourceHelper.ReadTextResource("Resources.Help.txt"));
                return 0;
            }

            // On a parse error the lambda is skipped and Run returns 1; asking for help or the
            // version is no error.
            var parserResult = Parser.Default.ParseArguments<Parameters>(args)
                .WithParsed(parameters =>
                {
                    // The option is declared optional, so its presence is enforced here. The
                    // exception escapes WithParsed and reaches the catch below.
                    if (string.IsNullOrEmpty(parameters.Input))
                    {
                        throw new Exception("Input parameter (-i or --input) must be provided.");
                    }

                    if (string.IsNullOrEmpty(parameters.D365Url))
                    {
                        NLogger.Logger.Warn("Warning: D365 url not set. All migrated flows must be manually updated in Calvanix.");
                    }

                    // Blank or whitespace output, temp and target values fall back to defaults. A
                    // missing URL, key or team id becomes an empty string.
                    var request = new MigrationRequest
                    {
                        InputFolder = parameters.Input,
                        ZipFilePath = string.IsNullOrWhiteSpace(parameters.ZipFile) ? "migrated.zip" : parameters.ZipFile,
                        D365Url = parameters.D365Url ?? string.Empty,
                        TempFolder = string.IsNullOrWhiteSpace(parameters.TempFolder) ? "temp" : parameters.TempFolder,
                        ControllerUrl = parameters.ControllerUrl ?? string.Empty,
                        ApiKey = parameters.ApiKey ?? string.Empty,
                        TeamId = parameters.TeamId ?? string.Empty,
                        TargetFolder = string.IsNullOrWhiteSpace(parameters.TargetFolder) ? "Imported from RSAT" : parameters.TargetFolder,
                        NoLocal = parameters.NoLocal
                    };

                    var migrator = new MigrationService();
                    migrator.Run(request, Console.WriteLine);
                    return;
                });

            return parserResult is NotParsed<Parameters> notParsed && !notParsed.Errors.IsHelp() && !notParsed.Errors.IsVersion() ? 1 : 0;
        }
        catch (Exception ex)
        {
            NLogger.Logger.Fatal(ex.Message);
            NLogger.Logger.Fatal(ex, "Execution stopped.");
            return 1;
        }
    }
}
