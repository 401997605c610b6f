namespace Launcher.Models;

/// <summary>
/// Records the installed game version and its install time as text.
/// </summary>
public sealed class VersionInfo
{
    public string Version { get; set; } = string.Empty;

    public string InstalledAtUtc { get; set; } = string.Empty;
}
