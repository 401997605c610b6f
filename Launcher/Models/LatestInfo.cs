/*
 * Holds the newest game version and where its file manifest is found.
 */
namespace Launcher.Models;

public sealed class LatestInfo
{
    public string Version { get; set; } = string.Empty;

    public string ManifestUrl { get; set; } = string.Empty;
}
