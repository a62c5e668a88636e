using System.IO.Compression;

namespace RSATMigrationFusion.Generators;

public static class ZipGenerator
{
    /// <summary>
    /// Zips the contents of folder (without the folder itself as a root entry) into zipPath. An
    /// existing file at zipPath is replaced and a missing parent directory is created.
    /// </summary>
    public static void Generate(string folder, string zipPath)
    {
        if (!Directory.Exists(folder))
        {
            throw new DirectoryNotFoundException($"Folder to zip '{folder}' could not be found.");
        }

        var fullZipPath = Path.GetFullPath(zipPath);
        var zipDirectory = Path.GetDirectoryName(fullZipPath);
        if (!string.IsNullOrEmpty(zipDirectory))
        {
            Directory.CreateDirectory(zipDirectory);
        }

        if (File.Exists(fullZipPath))
        {
            File.Delete(fullZipPath);
        }

        ZipFile.CreateFromDirectory(folder, fullZipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
    }
}
