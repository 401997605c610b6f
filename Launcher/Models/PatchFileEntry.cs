namespace Launcher.Models;

/// <summary>
/// One game file: its install path, its package location, and its SHA-256.
/// </summary>
public sealed class PatchFileEntry
{
    public string Path { get; set; } = string.Empty;

    public string PackagePath { get; set; } = string.Empty;

    public string Sha256 { get; set; } = string.Empty;
}
