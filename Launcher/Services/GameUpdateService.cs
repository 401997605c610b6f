/*
 * Brings the installed game to the newest version. When the recorded version differs or the game
 * cannot be launched, it walks the new manifest and copies or downloads each file not already
 * recorded with the same hash. It checks the SHA-256 of each written file and saves the install
 * state only after every file passes.
 */
using System.IO;
using System.Net.Http;
using Launcher.Models;

namespace Launcher.Services;

public sealed class GameUpdateService
{
    private static readonly HttpClient HttpClient = new ();
    private readonly ManifestService _manifestService = new ();
    private readonly HashService _hashService = new ();
    private readonly LaunchService _launchService = new ();

    public async Task UpdateAsync ( LauncherSettings settings, CancellationToken cancellationToken )
    {
        var latest = await _manifestService.GetLatestInfoAsync ( settings.LatestInfoUrl, cancellationToken );
        // Skipping needs both a version match and a launchable game, so a missing executable
        // forces a full pass.
        if ( _manifestService.LoadInstalledVersion ( settings.InstallRoot ) == latest.Version && _launchService.CanLaunch ( settings ) )
            return;

        var manifest = await _manifestService.GetManifestAsync ( settings.LatestInfoUrl, latest, cancellationToken );
        var installed = _manifestService.LoadLocalManifest ( settings.InstallRoot );
        foreach ( var entry in manifest.Files )
        {
            var targetPath = Path.Combine ( settings.InstallRoot, entry.Path.Replace ( '/', Path.DirectorySeparatorChar ) );
            // A file is reused only if it exists and the previous manifest listed the same path
            // and hash; its contents are not rehashed here.
            if ( File.Exists ( targetPath ) && installed?.Files.Any ( file => file.Path == entry.Path && file.Sha256 == entry.Sha256 ) == true )
                continue;

            Directory.CreateDirectory ( Path.GetDirectoryName ( targetPath )! );
            var packageUri = _manifestService.ResolvePackageUri ( settings.LatestInfoUrl, manifest, entry );
            // File URIs, as when LatestInfoUrl names a local path, are copied instead of fetched
            // over HTTP.
            if ( packageUri.IsFile )
            {
                File.Copy ( packageUri.LocalPath, targetPath, true );
            }
            else
            {
                await using var source = await HttpClient.GetStreamAsync ( packageUri, cancellationToken );
                await using var target = File.Create ( targetPath );
                await source.CopyToAsync ( target, cancellationToken );
            }

            // On a mismatch the bad file is removed and the run stops; files written earlier stay,
            // but the new version is not recorded.
            if ( !string.Equals ( _hashService.ComputeSha256 ( targetPath ), entry.Sha256, StringComparison.OrdinalIgnoreCase ) )
            {
                File.Delete ( targetPath );
                throw new InvalidOperationException ( $"Game file verification failed: {entry.Path}" );
            }
        }

        _manifestService.SaveInstallState ( settings.InstallRoot, manifest );
    }
}
