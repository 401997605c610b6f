/*
 * Resolves the game executable under the install root and starts it. CanLaunch and LaunchGame
 * resolve the path the same way.
 */
using System.Diagnostics;
using System.IO;
using Launcher.Models;

namespace Launcher.Services;

public sealed class LaunchService
{
    public bool CanLaunch ( LauncherSettings settings )
        => File.Exists ( GetExecutablePath ( settings ) );

    public void LaunchGame ( LauncherSettings settings )
    {
        var executablePath = GetExecutablePath ( settings );
        if ( !File.Exists ( executablePath ) )
            throw new FileNotFoundException ( "Game executable not found.", executablePath );

        // UseShellExecute starts the game through the shell, with the install root as its working
        // directory.
        Process.Start ( new ProcessStartInfo
        {
            FileName = executablePath,
            WorkingDirectory = settings.InstallRoot,
            UseShellExecute = true
        } );
    }

    /// <summary>
    /// Forward slashes in the configured relative path become the platform separator, so
    /// "bin/Game.exe" works on Windows.
    /// </summary>
    private static string GetExecutablePath ( LauncherSettings settings )
        => Path.Combine ( settings.InstallRoot, settings.GameExecutableRelativePath.Replace ( '/', Path.DirectorySeparatorChar ) );
}
