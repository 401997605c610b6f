/*
 * Self-updates the launcher from a JSON manifest at a fixed URL. CheckAsync fetches the manifest
 * and returns it only when its version is newer than the running assembly's. StartUpdateAsync
 * downloads and hash-checks the new executable, copies the current executable to a temp path and
 * runs that copy with arguments. ApplyUpdateAsync takes those same values: it waits for the old
 * process, overwrites the old executable and restarts it.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Launcher.Models;

namespace Launcher.Services;

public sealed class LauncherUpdateService ( string updateUrl )
{
    private readonly HttpClient _httpClient = new ();

    public string CurrentVersion
    {
        get
        {
            var version = Assembly.GetExecutingAssembly ().GetName ().Version;
            return version is null ? "1.0.0" : version.Revision == 0 ? version.ToString ( 3 ) : version.ToString ( 4 );
        }
    }

    public async Task<LauncherUpdateInfo?> CheckAsync ( CancellationToken cancellationToken )
    {
        // The millisecond timestamp makes every request URL distinct, so a cache keyed on the URL
        // cannot return an earlier manifest.
        var manifestRequest = $"{updateUrl}?v={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
        var json = await _httpClient.GetStringAsync ( manifestRequest, cancellationToken );
        var update = JsonSerializer.Deserialize<LauncherUpdateInfo> ( json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        } );
        if ( update is null || string.IsNullOrWhiteSpace ( update.Version ) || string.IsNullOrWhiteSpace ( update.Sha256 ) )
            throw new InvalidOperationException ( "Launcher update information is invalid." );
        // Returns null when the manifest version is the same, older or unparseable.
        return IsNewer ( update.Version, CurrentVersion ) ? update : null;
    }

    public async Task StartUpdateAsync ( LauncherUpdateInfo update, CancellationToken cancellationToken )
    {
        var updateBase = new Uri ( updateUrl );
        // FileName resolves against the manifest URL's directory; for example
        // ".../launcher/update.json" with "Launcher.exe" gives ".../launcher/Launcher.exe", while
        // an absolute FileName is used as is.
        var downloadUri = new Uri ( updateBase, update.FileName );
        var downloadPath = Path.Combine ( Path.GetTempPath (), $"IxvabexLauncher-{Guid.NewGuid():N}.exe" );

        await using ( var stream = File.Create ( downloadPath ) )
        await using ( var response = await _httpClient.GetStreamAsync ( downloadUri, cancellationToken ) )
        {
            await response.CopyToAsync ( stream, cancellationToken );
        }

        await using ( var file = File.OpenRead ( downloadPath ) )
        using ( var sha = SHA256.Create () )
        {
            var hash = Convert.ToHexString ( await sha.ComputeHashAsync ( file, cancellationToken ) );
            // ToHexString yields uppercase hex, so the comparison ignores case and accepts a
            // lowercase hash in the manifest.
            if ( !string.Equals ( hash, update.Sha256, StringComparison.OrdinalIgnoreCase ) )
            {
                File.Delete ( downloadPath );
                throw new InvalidOperationException ( "Launcher update verification failed." );
            }
        }

        var currentExe = Environment.ProcessPath ?? throw new InvalidOperationException ( "Launcher executable path is unavailable." );
        var updaterPath = Path.Combine ( Path.GetTempPath (), $"IxvabexLauncherUpdater-{Guid.NewGuid():N}.exe" );
        // The running executable is copied to temp so the updater runs from a file other than the
        // one it must overwrite; this method does not end the current process itself.
        File.Copy ( currentExe, updaterPath, true );
        Process.Start ( new ProcessStartInfo
        {
            FileName = updaterPath,
            UseShellExecute = true,
            Arguments = $"--apply-launcher-update \"{downloadPath}\" \"{currentExe}\" {Environment.ProcessId}"
        } );
    }

    public static async Task ApplyUpdateAsync ( string sourcePath, string targetPath, int parentProcessId )
    {
        // GetProcessById throws ArgumentException when the parent has already exited, which counts
        // as done; otherwise it waits up to 30 seconds and then continues anyway.
        try { Process.GetProcessById ( parentProcessId ).WaitForExit ( 30000 ); }
        catch ( ArgumentException ) { }

        // Up to ten copy attempts, 500 ms apart, cover a target that is still locked; an
        // IOException on the tenth attempt is not caught by the filter and propagates.
        for ( var attempt = 0; attempt < 10; attempt++ )
        {
            try { File.Copy ( sourcePath, targetPath, true ); break; }
            catch ( IOException ) when ( attempt < 9 ) { await Task.Delay ( 500 ); }
        }

        Process.Start ( new ProcessStartInfo
        {
            FileName = targetPath,
            WorkingDirectory = Path.GetDirectoryName ( targetPath ),
            UseShellExecute = true
        } );
    }

    private static bool IsNewer ( string remote, string local )
        => System.Version.TryParse ( remote, out var remoteVersion ) &&
           System.Version.TryParse ( local, out var localVersion ) &&
           NormalizeVersion ( remoteVersion ) > NormalizeVersion ( localVersion );

    private static Version NormalizeVersion ( Version version )
        => new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}
