/*
 * Opens the setup assembly's embedded zip and checks that it holds the launcher executable and its
 * icon.
 */
using System.IO.Compression;
using System.Reflection;

namespace Launcher.Tests;

public sealed class SetupPayloadTests
{
    [Fact]
    public void PayloadHoldsLauncherAndIcon ()
    {
        var setup = Assembly.LoadFrom ( Path.Combine ( AppContext.BaseDirectory, "LauncherSetup.dll" ) );
        using var payload = setup.GetManifestResourceStream ( "Launcher.Setup.Generated.LauncherPayload.zip" );
        Assert.NotNull ( payload );

        using var archive = new ZipArchive ( payload );
        // Backslashes become forward slashes, so names match whichever separator the zip used.
        var names = archive.Entries.Select ( entry => entry.FullName.Replace ( '\\', '/' ) ).ToList ();
        Assert.Contains ( "Launcher.exe", names );
        Assert.Contains ( "Assets/Ixvabex_Icon_Transparent_NoWhite.png", names );
    }
}
