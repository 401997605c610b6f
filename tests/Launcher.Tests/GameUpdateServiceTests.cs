/*
 * Tests the game updater against a repository laid out on disk, with a latest.json, one manifest
 * per version and package files. One test installs over HTTP and shows that an up-to-date install
 * fetches nothing more. The other shows that a hash failure stops the update without recording the
 * new version.
 */
using Launcher.Models;
using Launcher.Services;

namespace Launcher.Tests;

public sealed class GameUpdateServiceTests
{
    private const string Game = "#!/bin/sh\necho game\n";
    private const string Data = "game data";

    /// <summary>
    /// Writes the given version's latest.json, manifest and packages under folder/repository.
    /// dataSha256 lets a test declare a wrong hash for Data/data.txt. The returned settings name
    /// the local file, so files are copied unless a test swaps in a URL.
    /// </summary>
    private static LauncherSettings LayOutRepository ( string folder, string version, string dataSha256 )
    {
        var repository = Path.Combine ( folder, "repository" );
        TestFiles.Write ( Path.Combine ( repository, "latest.json" ), $$"""{ "version": "{{version}}", "manifestUrl": "manifests/{{version}}.json" }""" );
        TestFiles.Write ( Path.Combine ( repository, "manifests", version + ".json" ), $$"""
            { "version": "{{version}}", "baseUrl": "packages/{{version}}/", "files": [
              { "path": "Ixvabex.sh", "packagePath": "Ixvabex.sh", "sha256": "{{TestFiles.Sha256 ( Game )}}" },
              { "path": "Data/data.txt", "packagePath": "Data/data.txt", "sha256": "{{dataSha256}}" } ] }
            """ );
        TestFiles.Write ( Path.Combine ( repository, "packages", version, "Ixvabex.sh" ), Game );
        TestFiles.Write ( Path.Combine ( repository, "packages", version, "Data", "data.txt" ), Data );
        return new LauncherSettings
        {
            LatestInfoUrl = Path.Combine ( repository, "latest.json" ),
            InstallRoot = Path.Combine ( folder, "install" ),
            GameExecutableRelativePath = "Ixvabex.sh"
        };
    }

    [Fact]
    public async Task UpdateInstallsFilesFromServerAndRecordsVersionThenFetchesNothingWhenUpToDate ()
    {
        var folder = TestFiles.NewFolder ();
        var settings = LayOutRepository ( folder, "1.1.0", TestFiles.Sha256 ( Data ) );
        using var server = TestFiles.Serve ( Path.Combine ( folder, "repository" ), out var rootUrl );
        // Pointing at the HTTP root makes the update download files instead of copying them.
        settings.LatestInfoUrl = rootUrl + "latest.json";

        await new GameUpdateService ().UpdateAsync ( settings, CancellationToken.None );

        Assert.Equal ( Game, File.ReadAllText ( Path.Combine ( settings.InstallRoot, "Ixvabex.sh" ) ) );
        Assert.Equal ( Data, File.ReadAllText ( Path.Combine ( settings.InstallRoot, "Data", "data.txt" ) ) );
        Assert.Equal ( "1.1.0", new ManifestService ().LoadInstalledVersion ( settings.InstallRoot ) );

        // With the packages gone, the second update can only succeed by returning at the version
        // check.
        Directory.Delete ( Path.Combine ( folder, "repository", "packages" ), true );
        await new GameUpdateService ().UpdateAsync ( settings, CancellationToken.None );
    }

    [Fact]
    public async Task HashMismatchThrowsKeepsUnchangedFilesAndRecordsNoVersion ()
    {
        var folder = TestFiles.NewFolder ();
        // Installs 1.1.0 from local files, so 1.1.0 becomes the recorded version.
        await new GameUpdateService ().UpdateAsync ( LayOutRepository ( folder, "1.1.0", TestFiles.Sha256 ( Data ) ), CancellationToken.None );
        var settings = LayOutRepository ( folder, "1.2.0", TestFiles.Sha256 ( "other data" ) );
        // Ixvabex.sh has the same hash in both versions and is still installed, so it is skipped
        // and needs no package.
        File.Delete ( Path.Combine ( folder, "repository", "packages", "1.2.0", "Ixvabex.sh" ) );
        // Deleting the installed data file forces a copy, and "game data" then fails the declared
        // hash of "other data".
        File.Delete ( Path.Combine ( settings.InstallRoot, "Data", "data.txt" ) );

        await Assert.ThrowsAsync<InvalidOperationException> ( () => new GameUpdateService ().UpdateAsync ( settings, CancellationToken.None ) );

        // The failed copy is deleted and the recorded version stays 1.1.0.
        Assert.False ( File.Exists ( Path.Combine ( settings.InstallRoot, "Data", "data.txt" ) ) );
        Assert.Equal ( "1.1.0", new ManifestService ().LoadInstalledVersion ( settings.InstallRoot ) );
    }
}
