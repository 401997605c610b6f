/*
 * Checks that launching runs the configured executable with the install root as its working
 * directory, and that a missing executable throws.
 */
using Launcher.Models;
using Launcher.Services;

namespace Launcher.Tests;

public sealed class LaunchServiceTests
{
    [Fact]
    public void LaunchGameStartsExecutableInInstallRoot ()
    {
        var installRoot = TestFiles.NewFolder ();
        var marker = Path.Combine ( installRoot, "started.txt" );
        TestFiles.WriteScript ( Path.Combine ( installRoot, "Game", "Ixvabex.sh" ), $"pwd > \"{marker}\"" );
        var settings = new LauncherSettings { InstallRoot = installRoot, GameExecutableRelativePath = "Game/Ixvabex.sh" };

        new LaunchService ().LaunchGame ( settings );

        // The script writes pwd, so getting installRoot back, not its Game subfolder, shows the
        // working directory.
        Assert.Equal ( installRoot, TestFiles.WaitForText ( marker ) );
        settings.GameExecutableRelativePath = "Game/Missing.sh";
        Assert.Throws<FileNotFoundException> ( () => new LaunchService ().LaunchGame ( settings ) );
    }
}
