namespace Launcher.Models;

/// <summary>
/// Describes a newer launcher build: version, file name and expected SHA-256.
/// </summary>
public sealed class LauncherUpdateInfo
{
    public string Version { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public string Sha256 { get; set; } = string.Empty;
}
