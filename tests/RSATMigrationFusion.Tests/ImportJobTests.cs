/*
 * Runs the import job end to end, both through MigrationService.Run and through
 * CliApplication.Run, and checks the log lines, the exceptions and the exit codes. The StandIn
 * fixture starts the ControllerStandIn process once for the whole class on a free loopback port,
 * waits until it answers, and kills it afterwards. Tests that need a status the ControllerStandIn
 * process never sends use ScriptedController instead, an HttpListener that answers every request
 * with a fixed status for each HTTP method. Each test builds its request in its own temporary
 * folder, and Dispose deletes that folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using RSATMigrationFusion.Services;
using Xunit;

namespace RSATMigrationFusion.Tests;

/// <summary>
/// The import job (MigrationService.Run / CliApplication.Run) against the controller stand-in,
/// started as a process on a free loopback port, plus a tiny in-test listener for the statuses
/// the stand-in never answers (403, 500).
/// </summary>
[Collection("Serial")]
public class ImportJobTests : IClassFixture<ImportJobTests.StandIn>, IDisposable
{
    /// <summary>
    /// Passed to ControllerStandIn as --AccessKey, so requests made with it are accepted; other
    /// tests send "wrong-key" or an empty key.
    /// </summary>
    private const string Key = "test-key";
    private readonly StandIn _standIn;
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets a fresh folder that
    /// Dispose removes.
    /// </summary>
    private readonly string _work = Directory.CreateTempSubdirectory("ImportJobTests-").FullName;

    public ImportJobTests(StandIn standIn) => _standIn = standIn;

    public void Dispose() => Directory.Delete(_work, recursive: true);

    [Fact]
    public void Run_CreatesFolderThenReusesExistingFolder_ZipsArriveInStorage()
    {
        // The process is shared by every test in the class, so a unique team keeps this folder
        // apart from folders other tests create.
        var team = "team-" + Guid.NewGuid().ToString("N");
        var first = Request(_standIn.Url, Key, team, "Imported Tests", "first");
        var second = Request(_standIn.Url, Key, team, "Imported Tests", "second");
        var firstLogs = new List<string>();
        var secondLogs = new List<string>();

        new MigrationService().Run(first, firstLogs.Add);
        new MigrationService().Run(second, secondLogs.Add);

        // The first run creates the folder; the second gets 409, meaning the folder already
        // exists, and goes on to look it up.
        Assert.Contains(firstLogs, l => l.Contains("validation response: 200 OK"));
        Assert.Contains(secondLogs, l => l.Contains("validation response: 409 Conflict"));
        Assert.Contains(secondLogs, l => l.Contains("folder lookup response: 200 OK"));
        Assert.All(new[] { firstLogs, secondLogs }, logs => Assert.Contains(logs, l => l.Contains("import response: 200 OK")));
        // Both uploads land under the same folder id: the 409 path found the folder created first.
        var stored = Directory.GetFiles(_standIn.StorageFolder, "*.zip", SearchOption.AllDirectories)
            .Where(f => Path.GetFileName(f) is "first.zip" or "second.zip" && f.Contains(FolderIdFrom(firstLogs)))
            .OrderBy(f => f).ToList();
        Assert.Equal(2, stored.Count);
        Assert.Equal(File.ReadAllBytes(first.ZipFilePath), File.ReadAllBytes(stored[0]));
        Assert.Equal(File.ReadAllBytes(second.ZipFilePath), File.ReadAllBytes(stored[1]));
    }

    [Fact]
    public void Run_WrongKey_ThrowsAndCliReturnsOne()
    {
        var request = Request(_standIn.Url, "wrong-key", "team-a", "Imported Tests", "wrong");

        // Assert.Throws requires exactly Exception, so a derived exception type would make this
        // assertion fail.
        var ex = Assert.Throws<Exception>(() => new MigrationService().Run(request));
        Assert.Contains("Please check API key", ex.Message);
        // The same wrong key through the command line must end with exit code 1.
        Assert.Equal(1, CliApplication.Run(CliArgs("-c", _standIn.Url, "-k", "wrong-key", "-a", "team-a", "-t", "Imported Tests")));
    }

    [Fact]
    public void Run_ControllerWithoutKey_ThrowsAndCliReturnsOne()
    {
        var request = Request(_standIn.Url, "", "team-a", "Imported Tests", "nokey");

        // A missing key is reported as InvalidOperationException, unlike the controller refusals,
        // which are reported as Exception.
        var ex = Assert.Throws<InvalidOperationException>(() => new MigrationService().Run(request));
        Assert.Contains("API key must be provided", ex.Message);
        Assert.Equal(1, CliApplication.Run(CliArgs("-c", _standIn.Url, "-a", "team-a", "-t", "Imported Tests")));
    }

    [Theory]
    [InlineData(403, 200, 200, "Flow Hierarchy scopes")]
    [InlineData(500, 200, 200, "Could not create target folder 'Imported Tests'. ")]
    [InlineData(409, 500, 200, "Folder lookup failed with 500")]
    [InlineData(200, 200, 403, "API key has Import/Export scope.")]
    [InlineData(200, 200, 500, "Could not perform import")]
    public void Run_ControllerRefuses_ThrowsWithReason(int put, int get, int post, string expected)
    {
        // Each theory row sets PUT, GET and POST statuses. For example, 409, 500, 200 sends a 409
        // to the PUT, so the job falls back to the GET lookup, which fails with 500.
        using var controller = new ScriptedController(new() { ["PUT"] = put, ["GET"] = get, ["POST"] = post });
        var request = Request(controller.Url, Key, "team-a", "Imported Tests", "refused");

        var ex = Assert.Throws<Exception>(() => new MigrationService().Run(request));

        Assert.Contains(expected, ex.Message);
    }

    private MigrationRequest Request(string url, string key, string team, string folder, string name) => new()
    {
        InputFolder = SampleInput,
        ZipFilePath = Path.Combine(_work, name + ".zip"),
        TempFolder = Path.Combine(_work, name + "-tmp"),
        ControllerUrl = url,
        ApiKey = key,
        TeamId = team,
        TargetFolder = folder,
        NoLocal = true
    };

    /// <summary>
    /// Fixed input and output flags come first, then the controller flags of each test.
    /// </summary>
    private string[] CliArgs(params string[] controllerArgs) =>
        new[] { "-i", SampleInput, "-n", "-o", Path.Combine(_work, "cli.zip"), "-m", Path.Combine(_work, "cli-tmp") }
            .Concat(controllerArgs).ToArray();

    /// <summary>
    /// Takes the text after the last '/' of the only "import request: POST" line; Single throws if
    /// there is no such line or more than one.
    /// </summary>
    private static string FolderIdFrom(List<string> logs) =>
        logs.Single(l => l.Contains("import request: POST")).Split('/').Last();

    /// <summary>The shared sample (data/rsat-input), copied to the output or found in the source tree.</summary>
    private static string SampleInput { get; } = TestData.Input;


    /// <summary>
    /// Binding to port 0 lets the operating system choose a free port; the probe is disposed so the
    /// port can be bound again.
    /// </summary>
    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>The ControllerStandIn process on a free loopback port; killed on dispose.</summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new();
        /// <summary>
        /// The field initializers run before the constructor body, so Url and StorageFolder are set
        /// before they are used in the arguments.
        /// </summary>
        public string Url { get; } = $"http://127.0.0.1:{FreePort()}";
        public string StorageFolder { get; } = Directory.CreateTempSubdirectory("ControllerStandIn-").FullName;

        public StandIn()
        {
            // The path of the ControllerStandIn DLL comes from an AssemblyMetadata attribute on
            // the test assembly; Single throws if the attribute is missing.
            var dll = typeof(StandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(a => a.Key == "ControllerStandInDll").Value!;
            // DOTNET_HOST_PATH is used when set; otherwise "dotnet" is found through PATH.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = Path.GetDirectoryName(dll)!,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // ArgumentList quotes each argument separately, so paths containing spaces reach the
            // process intact.
            foreach (var arg in new[] { dll, "--urls", Url, "--AccessKey=" + Key, "--StorageFolder=" + StorageFolder,
                         "--Logging:LogLevel:Default=Warning" })
                start.ArgumentList.Add(arg);
            _process = Process.Start(start)!;
            // The output and error events can fire on different threads, hence the lock; the
            // collected text goes into the startup failure message.
            _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            // The loop polls every 200 ms with a 2-second timeout per attempt, for up to 60
            // seconds.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                try
                {
                    client.GetAsync(Url + "/api/v4/hierarchy/Folder").GetAwaiter().GetResult().Dispose();
                    return; // any answer (401 without a key) means it is up
                }
                catch (Exception) when (!_process.HasExited && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(200);
                }
                catch (Exception ex)
                {
                    Dispose();
                    lock (_output) throw new InvalidOperationException($"ControllerStandIn did not answer at {Url}:\n{_output}", ex);
                }
            }
        }

        public void Dispose()
        {
            // Kills child processes too, waits up to 10 seconds, and ignores an IOException while
            // deleting the storage folder.
            if (!_process.HasExited) _process.Kill(entireProcessTree: true);
            _process.WaitForExit(10_000);
            _process.Dispose();
            try { Directory.Delete(StorageFolder, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>Loopback listener answering each HTTP method with a fixed status.</summary>
    private sealed class ScriptedController : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Url { get; } = $"http://127.0.0.1:{FreePort()}";

        public ScriptedController(Dictionary<string, int> statusByMethod)
        {
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // Close in Dispose makes GetContextAsync throw, which ends this background
                    // loop.
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; } // closed by Dispose
                    // The request body is read to the end before the listener answers.
                    await context.Request.InputStream.CopyToAsync(Stream.Null);
                    // The PUT and GET bodies carry folder-1 and the "Imported Tests" title, so a
                    // success status on either lets the job continue to the next call.
                    var body = context.Request.HttpMethod switch
                    {
                        "PUT" => "{\"HierarchyItemId\":\"folder-1\"}",
                        "GET" => "[{\"Id\":\"folder-1\",\"Title\":\"Imported Tests\"}]",
                        _ => "{}"
                    };
                    context.Response.StatusCode = statusByMethod[context.Request.HttpMethod];
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
