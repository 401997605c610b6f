namespace Launcher.Models;

/// <summary>
/// A game version's file list, with an optional base location for packages.
/// </summary>
public sealed class PatchManifest
{
    public string Version { get; set; } = string.Empty;

    public string? BaseUrl { get; set; }

    public List<PatchFileEntry> Files { get; set; } = [];
}
