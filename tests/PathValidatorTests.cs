/*
 * Checks that PathValidator.ValidatePathIsPartOfBasePath accepts only paths strictly beneath the
 * base folder.
 */
using System;
using System.IO;
using Cyneno.SideloaderMint.Common.Validation;
using Xunit;

namespace Cyneno.SideloaderMint.Tests;

public class PathValidatorTests
{
    [Theory]
    [InlineData("Mods", "Mods/Pkg/a.wav", true)]
    [InlineData("Mods", "ModsExtra/a.wav", false)]
    [InlineData("Mods", "Mods/../Other/a.wav", false)]
    [InlineData("Mods", "Mods", false)]
    public void OnlyPathsBeneathTheBaseFolderPass(string basePath, string path, bool allowed)
    {
        var root = Path.Combine(Path.GetTempPath(), "slm-base");

        var thrown = Record.Exception(() => PathValidator.ValidatePathIsPartOfBasePath(Path.Combine(root, basePath), Path.Combine(root, path)));

        // Record.Exception gives null on success. A shared name prefix (ModsExtra) or the base
        // folder itself must both be refused.
        Assert.Equal(allowed ? null : typeof(UnauthorizedAccessException), thrown?.GetType());
    }
}
