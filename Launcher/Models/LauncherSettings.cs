/*
 * Launcher configuration whose property defaults stand in for any value that
 * launcher-settings.json leaves out, or for the whole file when Program finds none.
 */
using System.IO;

namespace Launcher.Models;

public sealed class LauncherSettings
{
    public string InstallRoot { get; set; } = Path.Combine (
        Environment.GetFolderPath ( Environment.SpecialFolder.LocalApplicationData ), "IxvabexMMO", "Game", "Ixvabex" );

    /// <summary>
    /// Joined under InstallRoot; tests also use forward-slash subpaths such as Game/Ixvabex.sh.
    /// </summary>
    public string GameExecutableRelativePath { get; set; } = "Ixvabex.exe";

    public string LatestInfoUrl { get; set; } = "https://downloads.game-updates.example/latest.json";

    public string LauncherUpdateUrl { get; set; } = "https://downloads.game-updates.example/launcher-update/latest.json";
}
