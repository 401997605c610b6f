/*
 * Tests the launcher self-update against a local HTTP server. The version check offers only a
 * newer version and rejects one without a hash. A download whose hash does not match is rejected
 * and leaves no temp file.
 */
using Launcher.Models;
using Launcher.Services;

namespace Launcher.Tests;

public sealed class LauncherUpdateServiceTests
{
    /// <summary>
    /// Serves latestJson at launcher-update/latest.json from a fresh folder and returns the check's
    /// result; the server stops once the method returns.
    /// </summary>
    private static async Task<LauncherUpdateInfo?> CheckAsync ( string latestJson )
    {
        var folder = TestFiles.NewFolder ();
        TestFiles.Write ( Path.Combine ( folder, "launcher-update", "latest.json" ), latestJson );
        using var server = TestFiles.Serve ( folder, out var rootUrl );
        return await new LauncherUpdateService ( rootUrl + "launcher-update/latest.json" ).CheckAsync ( CancellationToken.None );
    }

    [Fact]
    public async Task CheckOffersOnlyNewerValidVersions ()
    {
        var update = await CheckAsync ( """{ "version": "1.2.0", "fileName": "Launcher.exe", "sha256": "ab" }""" );
        Assert.Equal ( "1.2.0", update?.Version );
        Assert.Equal ( "Launcher.exe", update?.FileName );

        // An older version gives null, while a missing sha256 below throws instead of being
        // ignored.
        Assert.Null ( await CheckAsync ( """{ "version": "1.0.0", "fileName": "Launcher.exe", "sha256": "ab" }""" ) );
        await Assert.ThrowsAsync<InvalidOperationException> (
            () => CheckAsync ( """{ "version": "1.2.0", "fileName": "Launcher.exe" }""" ) );
    }

    [Fact]
    public async Task StartUpdateRejectsWrongHashAndDeletesDownload ()
    {
        var folder = TestFiles.NewFolder ();
        TestFiles.Write ( Path.Combine ( folder, "launcher-update", "Launcher.exe" ), "new launcher" );
        using var server = TestFiles.Serve ( folder, out var rootUrl );
        var service = new LauncherUpdateService ( rootUrl + "launcher-update/latest.json" );
        var update = new LauncherUpdateInfo { Version = "1.2.0", FileName = "Launcher.exe", Sha256 = TestFiles.Sha256 ( "other launcher" ) };
        // Counts the matching temp files beforehand, so downloads left by other runs do not affect
        // the comparison.
        var downloads = Directory.GetFiles ( Path.GetTempPath (), "IxvabexLauncher-*.exe" ).Length;

        await Assert.ThrowsAsync<InvalidOperationException> ( () => service.StartUpdateAsync ( update, CancellationToken.None ) );

        Assert.Equal ( downloads, Directory.GetFiles ( Path.GetTempPath (), "IxvabexLauncher-*.exe" ).Length );
    }
}
