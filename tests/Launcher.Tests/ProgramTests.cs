/*
 * Calls Main in update mode and checks that it copies the new launcher over the target, starts it
 * and returns 0.
 */
using System.Diagnostics;

namespace Launcher.Tests;

public sealed class ProgramTests
{
    [Fact]
    public void ApplyLauncherUpdateReplacesTargetAndStartsIt ()
    {
        var folder = TestFiles.NewFolder ();
        var marker = Path.Combine ( folder, "started.txt" );
        var source = Path.Combine ( folder, "new-launcher" );
        var target = Path.Combine ( folder, "Launcher" );
        TestFiles.WriteScript ( source, $"echo new > \"{marker}\"" );
        TestFiles.WriteScript ( target, "exit 1" );
        // The id comes from a process that has already exited, so update mode receives a real but
        // finished process.
        using var ended = Process.Start ( "true" );
        ended.WaitForExit ();

        var exitCode = Program.Main ( ["--apply-launcher-update", source, target, ended.Id.ToString ()] );

        Assert.Equal ( 0, exitCode );
        Assert.Equal ( File.ReadAllText ( source ), File.ReadAllText ( target ) );
        Assert.Equal ( "new", TestFiles.WaitForText ( marker ) );
    }
}
