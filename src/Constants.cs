using System.IO;

namespace Cyneno.SideloaderMint;

internal static class Constants
{
    /// <summary>
    /// The folder holding the plugin's DLL, where its assets folder lies.
    /// </summary>
    public static string PluginDirectory => Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
}
