/*
 * Reads a resource embedded in the assembly, as text or as bytes. Both read methods go through
 * OpenResource, which throws InvalidOperationException for an unknown name and lists every
 * available name to help find the right spelling.
 */
using System.Reflection;

namespace RSATMigrationFusion;

/// <summary>
/// Reads resources embedded in this assembly by their logical name, e.g. "Resources.Help.txt".
/// </summary>
public static class ResourceHelper
{
    public static string ReadTextResource(string name)
    {
        // The using declarations close the reader and the stream when the method returns, even if
        // reading throws.
        using var stream = OpenResource(name);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public static byte[] ReadBinaryResource(string name)
    {
        using var stream = OpenResource(name);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    private static Stream OpenResource(string name)
    {
        // GetExecutingAssembly is the assembly that contains ResourceHelper, not the caller's
        // assembly, so only resources embedded alongside ResourceHelper can be found.
        var assembly = Assembly.GetExecutingAssembly();
        return assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException(
                $"Embedded resource '{name}' was not found in assembly '{assembly.GetName().Name}'. " +
                $"Available resources: {string.Join(", ", assembly.GetManifestResourceNames())}.");
    }
}
