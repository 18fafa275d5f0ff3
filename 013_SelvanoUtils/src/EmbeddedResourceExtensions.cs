/*
 * Reads the text of resources embedded in an assembly, choosing them by how their manifest names
 * end: one by plain suffix, or several by an end-anchored regex.
 */
using System.Reflection;
using System.Text.RegularExpressions;

// ReSharper disable once CheckNamespace
namespace Selvano.Utils;

public static class EmbeddedResourceExtensions
{
    public static string? ReadEmbeddedResource(this Assembly assembly, string resourceName)
    {
        // The first name ending in resourceName wins, so "a.json" finds "App.Data.a.json"; if
        // nothing matches, the method returns null.
        var name = assembly.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith(resourceName));
        if (string.IsNullOrWhiteSpace(name)) return null;

        using var stream = assembly.GetManifestResourceStream(name);
        using var reader = new StreamReader(stream!);

        return reader.ReadToEnd();
    }

    public static IEnumerable<string?> ReadEmbeddedResources(this Assembly assembly, string pattern)
    {
        var names = assembly.GetManifestResourceNames();
        // Appending '$' anchors only the end of the name, so the pattern @"\.sql" matches
        // "App.Scripts.x.sql".
        var regex = new Regex(pattern + '$');

        foreach (var name in names.Where(name => regex.IsMatch(name)))
        {
            using var stream = assembly.GetManifestResourceStream(name);
            using var reader = new StreamReader(stream!);

            yield return reader.ReadToEnd();
        }
    }
}
