/*
 * Reads and resolves the patch metadata, and stores what was installed. latest.json is read from
 * an HTTP URL or a local path, and its ManifestUrl and the manifest's BaseUrl resolve against the
 * directory holding latest.json. GetManifestAsync therefore needs the LatestInfo returned by
 * GetLatestInfoAsync, and ResolvePackageUri needs that manifest. SaveInstallState writes the
 * manifest and a version record under the install root's ".launcher" folder. LoadLocalManifest and
 * LoadInstalledVersion read them back, returning null when the file is missing.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Launcher.Models;

namespace Launcher.Services;

public sealed class ManifestService
{
    /// <summary>
    /// One static HttpClient and one set of JSON options are shared by every instance; the options
    /// read case-insensitively and write indented JSON.
    /// </summary>
    private static readonly HttpClient HttpClient = new ();
    private static readonly JsonSerializerOptions JsonOptions = new ()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    public async Task<LatestInfo> GetLatestInfoAsync ( string latestInfoUrl, CancellationToken cancellationToken )
        => await GetFromJsonAsync<LatestInfo> ( latestInfoUrl, cancellationToken ) ??
           throw new InvalidOperationException ( "latest.json returned no data." );

    public async Task<PatchManifest> GetManifestAsync ( string latestInfoUrl, LatestInfo latestInfo, CancellationToken cancellationToken )
    {
        var manifestUri = ResolveRepositoryUri ( latestInfoUrl, latestInfo.ManifestUrl );
        return await GetFromJsonAsync<PatchManifest> ( manifestUri.AbsoluteUri, cancellationToken ) ??
               throw new InvalidOperationException ( "Manifest returned no data." );
    }

    public Uri ResolvePackageUri ( string latestInfoUrl, PatchManifest manifest, PatchFileEntry entry )
    {
        var repositoryBase = GetRepositoryBaseUri ( latestInfoUrl );
        var baseUrl = manifest.BaseUrl ?? string.Empty;
        // An empty or whitespace BaseUrl falls back to the repository base; otherwise BaseUrl
        // resolves as a local path, an absolute URL or a path relative to that base.
        var manifestRoot = string.IsNullOrWhiteSpace ( baseUrl )
            ? repositoryBase
            : ResolveRepositoryUri ( latestInfoUrl, baseUrl );
        // Backslashes in the package path become forward slashes so it resolves as URI segments,
        // e.g. "data\pak01.bin" becomes "data/pak01.bin".
        return new Uri ( manifestRoot, entry.PackagePath.Replace ( '\\', '/' ) );
    }

    public Uri GetRepositoryBaseUri ( string latestInfoUrl )
    {
        if ( TryGetLocalFilePath ( latestInfoUrl, out var localFilePath ) )
        {
            var directoryPath = Path.GetDirectoryName ( localFilePath ) ??
                                throw new InvalidOperationException ( "latest.json path has no parent directory." );
            // The trailing separator makes the URI name a directory, so relative paths resolve
            // inside it rather than replacing its last segment.
            return new Uri ( AppendDirectorySeparator ( directoryPath ) );
        }

        return new Uri ( new Uri ( latestInfoUrl ), "." );
    }

    public PatchManifest? LoadLocalManifest ( string installRoot )
    {
        var path = GetLocalManifestPath ( installRoot );
        if ( !File.Exists ( path ) )
            return null;

        var json = File.ReadAllText ( path );
        return JsonSerializer.Deserialize<PatchManifest> ( json, JsonOptions );
    }

    public string? LoadInstalledVersion ( string installRoot )
    {
        var path = GetLocalVersionPath ( installRoot );
        if ( !File.Exists ( path ) )
            return null;

        var json = File.ReadAllText ( path );
        // Returns null when the file is missing or holds JSON null; a Version absent from the JSON
        // also comes back null.
        return JsonSerializer.Deserialize<VersionInfo> ( json, JsonOptions )?.Version;
    }

    public void SaveInstallState ( string installRoot, PatchManifest manifest )
    {
        var metadataRoot = GetMetadataRoot ( installRoot );
        // The ".launcher" folder is created first because File.WriteAllText does not create
        // missing directories.
        Directory.CreateDirectory ( metadataRoot );

        var manifestJson = JsonSerializer.Serialize ( manifest, JsonOptions );
        File.WriteAllText ( GetLocalManifestPath ( installRoot ), manifestJson );

        var version = new VersionInfo
        {
            Version = manifest.Version,
            InstalledAtUtc = DateTime.UtcNow.ToString ( "O" )
        };
        // version.json is written after the manifest, so a failure in between leaves the new
        // manifest with the previous version record.
        File.WriteAllText ( GetLocalVersionPath ( installRoot ), JsonSerializer.Serialize ( version, JsonOptions ) );
    }

    private async Task<T?> GetFromJsonAsync<T> ( string url, CancellationToken cancellationToken )
    {
        // Local paths and file: URIs are read from disk; anything else goes over HTTP, and
        // EnsureSuccessStatusCode throws on a non-success status.
        if ( TryGetLocalFilePath ( url, out var localFilePath ) )
        {
            await using var localStream = File.OpenRead ( localFilePath );
            return await JsonSerializer.DeserializeAsync<T> ( localStream, JsonOptions, cancellationToken );
        }

        using var response = await HttpClient.GetAsync ( url, cancellationToken );
        response.EnsureSuccessStatusCode ();

        await using var stream = await response.Content.ReadAsStreamAsync ( cancellationToken );
        // Returns null when the body is JSON null; the public callers turn that into an
        // InvalidOperationException.
        return await JsonSerializer.DeserializeAsync<T> ( stream, JsonOptions, cancellationToken );
    }

    private Uri ResolveRepositoryUri ( string latestInfoUrl, string pathOrUrl )
    {
        // Checked in order: a local path, then an absolute URL, and only then a path relative to
        // the directory of latest.json.
        if ( TryGetLocalFilePath ( pathOrUrl, out var localFilePath ) )
            return new Uri ( localFilePath );

        if ( Uri.TryCreate ( pathOrUrl, UriKind.Absolute, out var absoluteUri ) )
            return absoluteUri;

        return new Uri ( GetRepositoryBaseUri ( latestInfoUrl ), pathOrUrl );
    }

    /// <summary>
    /// Treats a parsable file: URI or a rooted path as local and returns its full path; null, empty
    /// or whitespace input is never local.
    /// </summary>
    private static bool TryGetLocalFilePath ( string pathOrUrl, out string localFilePath )
    {
        localFilePath = string.Empty;

        if ( string.IsNullOrWhiteSpace ( pathOrUrl ) )
            return false;

        if ( Uri.TryCreate ( pathOrUrl, UriKind.Absolute, out var uri ) && uri.IsFile )
        {
            localFilePath = uri.LocalPath;
            return true;
        }

        if ( Path.IsPathRooted ( pathOrUrl ) )
        {
            localFilePath = Path.GetFullPath ( pathOrUrl );
            return true;
        }

        return false;
    }

    private static string AppendDirectorySeparator ( string path )
    {
        return path.EndsWith ( Path.DirectorySeparatorChar )
            ? path
            : path + Path.DirectorySeparatorChar;
    }

    private static string GetMetadataRoot ( string installRoot )
        => Path.Combine ( installRoot, ".launcher" );

    private static string GetLocalManifestPath ( string installRoot )
        => Path.Combine ( GetMetadataRoot ( installRoot ), "install-manifest.json" );

    private static string GetLocalVersionPath ( string installRoot )
        => Path.Combine ( GetMetadataRoot ( installRoot ), "version.json" );
}
