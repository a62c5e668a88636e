// Stand-in for the native file dialogs of the desktop window that once hosted the Studio. In a
// browser there is no such dialog, so every dialog "picks" in one folder named by the setting
// Studio:DialogFolder: a folder dialog answers that folder, a save dialog that folder joined with
// the default file name, an open dialog the newest file there that matches the filter. Without
// the setting every dialog is cancelled (null).
namespace RSATMigrationFusion.Studio.Services;

public sealed class StandInFileDialogService(string? dialogFolder) : IFileDialogService
{
    private string? Folder => string.IsNullOrWhiteSpace(dialogFolder) ? null : Path.GetFullPath(dialogFolder);

    public string? BrowseFolder(string? initialPath = null) => Folder;

    public string? SaveTextFile(string defaultFileName, string filter) => SaveFile(defaultFileName, filter);

    /// <summary>
    /// A real save dialog only answers a folder that exists, so the folder is created here.
    /// </summary>
    public string? SaveFile(string defaultFileName, string filter)
        => Folder is null ? null : Path.Combine(Directory.CreateDirectory(Folder).FullName, defaultFileName);

    /// <summary>
    /// The filter is written as "Name (*.ext)|*.ext"; the pattern after the bar selects the files.
    /// </summary>
    public string? OpenFile(string filter)
    {
        if (Folder is null || !Directory.Exists(Folder))
        {
            return null;
        }

        var pattern = filter.Split('|').ElementAtOrDefault(1) ?? "*";
        return new DirectoryInfo(Folder).GetFiles(pattern)
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .FirstOrDefault()?.FullName;
    }
}
