/*
 * Entry point with two modes. Given the apply-update arguments, it only finishes a launcher
 * self-update. Otherwise it refreshes the desktop shortcut, loads settings and checks for a newer
 * launcher; if one exists it starts that update and ends, or else it updates the game and launches
 * it. Any exception shows an error box and returns 1.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using Launcher.Models;
using Launcher.Services;

namespace Launcher;

public static class Program
{
    [STAThread]
    public static int Main ( string[] args )
    {
        try
        {
            // Main stays synchronous and blocks here, so an error box later appears on the
            // [STAThread] thread.
            RunAsync ( args ).GetAwaiter ().GetResult ();
            return 0;
        }
        catch ( Exception ex )
        {
            ShowError ( ex.Message );
            return 1;
        }
    }

    private static async Task RunAsync ( string[] args )
    {
        // Exact arguments: the flag, a source path, a target path and a process id; int.Parse
        // throws on a non-number, which Main turns into exit code 1.
        if ( args.Length == 4 && args[0] == "--apply-launcher-update" )
        {
            await LauncherUpdateService.ApplyUpdateAsync ( args[1], args[2], int.Parse ( args[3] ) );
            return;
        }

        DesktopShortcutService.RefreshExistingShortcut ();
        var settings = LoadSettings ();
        var launcherUpdateService = new LauncherUpdateService ( settings.LauncherUpdateUrl );
        var update = await launcherUpdateService.CheckAsync ( CancellationToken.None );
        if ( update is not null )
        {
            // Returning here leaves the game untouched for this run.
            await launcherUpdateService.StartUpdateAsync ( update, CancellationToken.None );
            return;
        }

        await new GameUpdateService ().UpdateAsync ( settings, CancellationToken.None );
        new LaunchService ().LaunchGame ( settings );
    }

    private static LauncherSettings LoadSettings ()
    {
        var path = Path.Combine ( AppContext.BaseDirectory, "launcher-settings.json" );
        if ( !File.Exists ( path ) )
            return new LauncherSettings ();

        // A JSON null also gives the defaults, and property names match in any case, so
        // "installRoot" fills InstallRoot.
        return JsonSerializer.Deserialize<LauncherSettings> ( File.ReadAllText ( path ), new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        } ) ?? new LauncherSettings ();
    }

    // Kept apart so that Main runs where WPF cannot load.
    private static void ShowError ( string message )
        => MessageBox.Show ( message, "Ixvabex Launcher", MessageBoxButton.OK, MessageBoxImage.Error );
}
