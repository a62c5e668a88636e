// Loopback stand-in for the Calvanix controller's import API. It answers exactly the calls that
// RSATMigrationFusion/src/Generators/Importer.cs makes, and nothing else:
//   PUT  /api/v4/hierarchy/create/folder/{teamId}/Folder?folder=...  -> 200 {"HierarchyItemId": ...} or 409
//   GET  /api/v4/hierarchy/Folder                                   -> 200 [{"Id": ..., "Title": ...}, ...]
//   POST /api/v4/import/{teamId}/{mode}/{folderId} (multipart "file") -> 200 with the zip's entry names
// Every call must carry the configured key in an "AccessKey" header (401 otherwise).
// Settings: AccessKey (required; without it every call is refused) and StorageFolder (where
// uploaded zips are kept; default <temp>/ControllerStandIn). State lives in memory only.
// Start: dotnet run --project stubs/ControllerStandIn --urls http://127.0.0.1:5090 --AccessKey=secret
using System.IO.Compression;

var builder = WebApplication.CreateBuilder(args);
// Importer reads the JSON through Newtonsoft dynamic objects, whose member lookup is
// case-sensitive, so property names are sent exactly as declared (PascalCase).
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();

var accessKey = app.Configuration["AccessKey"];
var storageFolder = app.Configuration["StorageFolder"] is { Length: > 0 } configured
    ? configured
    : Path.Combine(Path.GetTempPath(), "ControllerStandIn");
Directory.CreateDirectory(storageFolder);
if (string.IsNullOrEmpty(accessKey))
{
    app.Logger.LogWarning("No AccessKey setting given; every call will be refused with 401.");
}
app.Logger.LogInformation("Uploaded packages are kept under {StorageFolder}.", storageFolder);

var folders = new List<Folder>();
var gate = new object();

// The AccessKey header is checked on every call, before routing.
app.Use(async (context, next) =>
{
    if (string.IsNullOrEmpty(accessKey))
    {
        await Results.Text("This stand-in has no AccessKey configured; every call is refused.", statusCode: 401).ExecuteAsync(context);
        return;
    }
    if (context.Request.Headers["AccessKey"].ToString() != accessKey)
    {
        await Results.Text("Missing or wrong AccessKey header.", statusCode: 401).ExecuteAsync(context);
        return;
    }
    await next(context);
});

app.MapPut("/api/v4/hierarchy/create/folder/{teamId}/Folder", (string teamId, string? folder) =>
{
    if (string.IsNullOrWhiteSpace(folder))
    {
        return Results.Text("The 'folder' query parameter is required.", statusCode: 400);
    }
    lock (gate)
    {
        if (folders.Any(f => f.TeamId == teamId && f.Title == folder))
        {
            return Results.Text($"A folder titled '{folder}' already exists in team '{teamId}'.", statusCode: 409);
        }
        var created = new Folder(Guid.NewGuid().ToString(), folder, teamId);
        folders.Add(created);
        return Results.Json(new { HierarchyItemId = created.Id, created.Title });
    }
});

// Importer iterates the body as a top-level array and reads Title and Id from each item.
app.MapGet("/api/v4/hierarchy/Folder", () =>
{
    lock (gate)
    {
        return Results.Json(folders.ToArray());
    }
});

app.MapPost("/api/v4/import/{teamId}/{mode:int}/{folderId}", async (string teamId, int mode, string folderId, HttpRequest request) =>
{
    Folder? target;
    lock (gate)
    {
        target = folders.FirstOrDefault(f => f.Id == folderId && f.TeamId == teamId);
    }
    if (target is null)
    {
        return Results.Text($"No folder with id '{folderId}' in team '{teamId}'.", statusCode: 404);
    }
    if (!request.HasFormContentType)
    {
        return Results.Text("Expected a multipart/form-data body with a 'file' part.", statusCode: 400);
    }
    var file = (await request.ReadFormAsync()).Files.GetFile("file");
    if (file is null || file.Length == 0)
    {
        return Results.Text("The multipart body has no non-empty 'file' part.", statusCode: 400);
    }

    string[] entries;
    await using (var upload = file.OpenReadStream())
    {
        try
        {
            using var zip = new ZipArchive(upload, ZipArchiveMode.Read, leaveOpen: true);
            entries = zip.Entries.Select(e => e.FullName).ToArray();
        }
        // Bad data usually gives InvalidDataException; a very short upload can make the archive
        // reader seek before the stream start instead (ArgumentOutOfRangeException / IOException).
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or IOException)
        {
            return Results.Text($"The uploaded file '{file.FileName}' is not a zip archive: {ex.Message}", statusCode: 400);
        }
        var fileName = Path.GetFileName(file.FileName) is { Length: > 0 } name ? name : "package.zip";
        var folderPath = Path.Combine(storageFolder, target.Id);
        Directory.CreateDirectory(folderPath);
        upload.Position = 0;
        await using var stored = File.Create(Path.Combine(folderPath, fileName));
        await upload.CopyToAsync(stored);
    }
    return Results.Json(new { FolderId = target.Id, FolderTitle = target.Title, TeamId = teamId, Mode = mode, File = file.FileName, Imported = entries });
});

app.Run();

record Folder(string Id, string Title, string TeamId);
