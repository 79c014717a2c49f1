/*
 * Throws UnauthorizedAccessException unless a path, made absolute with any .. segments resolved,
 * lies under a base directory.
 */
using System;
using System.IO;

namespace Cyneno.SideloaderMint.Common.Validation;

internal static class PathValidator
{
    public static void ValidatePathIsPartOfBasePath(string basePath, string actualFullPath)
    {
        // Trailing separators are trimmed and one is added back, so base /mods matches /mods/a but
        // not /mods2/a, and the base path itself does not pass; the comparison ignores case.
        var modifiedBasePath = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var modifiedActualFullPath = Path.GetFullPath(actualFullPath);

        if (!modifiedActualFullPath.StartsWith(modifiedBasePath, StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException("Path '" + actualFullPath + "' is not allowed to access resource outside of base path '" + basePath + "'");
        }
    }
}
