/*
 * Picks a shortcut path by reusing one this identity already owns, else taking the first free name
 * among 100 numbered variants.
 */
namespace ValmeTix.Setup;

using System;
using System.IO;

public static class ShortcutNames
{
    public static string Resolve(
        string preferred,
        string identity,
        Func<string, bool> exists,
        Func<string, bool> owned)
    {
        var directory = Path.GetDirectoryName(preferred);
        var stem = Path.GetFileNameWithoutExtension(preferred);
        var slug = identity.Replace('.', '-');
        string? available = null;
        // An existing owned candidate wins even over an earlier free one, so the loop keeps
        // scanning after it finds a free name.
        for (var attempt = 0; attempt < 100; attempt++) {
            var candidate = attempt == 0
                ? preferred
                : Path.Combine(
                    directory,
                    $"{stem} ({slug}{(attempt == 1 ? "" : " " + attempt)}).lnk");
            if (exists(candidate)) {
                if (owned(candidate)) return candidate;
            } else if (available == null) {
                available = candidate;
            }
        }
        if (available != null) return available;
        // Reached only when every candidate exists and none is owned.
        throw new IOException("No available shortcut name was found.");
    }
}
