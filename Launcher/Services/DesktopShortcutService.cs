/*
 * Keeps an existing desktop shortcut's icon in step with the launcher's embedded image, and never
 * creates or deletes the shortcut. RefreshExistingShortcut checks the running executable and the
 * shortcut, then calls WriteIcon. WriteIcon renders the embedded PNG at several sizes through
 * CreateIconPngs and packs them into an .ico file next to the executable. The shortcut is then
 * repointed at that file through the WScript.Shell COM object, but only if it targets this
 * executable. Any failure is swallowed, so callers can run it unconditionally.
 */
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Windows;

namespace Launcher.Services;

public static class DesktopShortcutService
{
    private const string ShortcutName = "Ixvabex Launcher.lnk";
    private const string IconResourceUri =
        "pack://application:,,,/Assets/Ixvabex_Icon_Transparent_NoWhite.png";

    /// <summary>
    /// Repairs icon metadata only. Creation/deletion stays user-controlled.
    /// </summary>
    public static void RefreshExistingShortcut ()
    {
        try
        {
            var processPath = Environment.ProcessPath;
            if ( string.IsNullOrWhiteSpace ( processPath ) || !File.Exists ( processPath ) )
                return;

            var desktop = Environment.GetFolderPath ( Environment.SpecialFolder.DesktopDirectory );
            var shortcutPath = Path.Combine ( desktop, ShortcutName );
            if ( !File.Exists ( shortcutPath ) )
                return;

            // The null-forgiving operator rests on processPath having passed File.Exists above, so
            // it is a full file path with a parent directory.
            var launcherDirectory = Path.GetDirectoryName ( processPath )!;
            // The icon file is written before the shortcut target is checked, so it is created
            // even when the shortcut is later left unchanged.
            var iconPath = WriteIcon ( launcherDirectory );
            var shellType = Type.GetTypeFromProgID ( "WScript.Shell" );
            if ( shellType is null )
                return;

            dynamic shell = Activator.CreateInstance ( shellType )!;
            dynamic shortcut = shell.CreateShortcut ( shortcutPath );
            // Both paths are normalised with GetFullPath before an ordinal, case-insensitive
            // comparison, so differences in relative segments or letter case still count as a
            // match.
            var target = Path.GetFullPath ( ( string ) shortcut.TargetPath );
            var launcher = Path.GetFullPath ( processPath );

            if ( !string.Equals ( target, launcher, StringComparison.OrdinalIgnoreCase ) )
                return;

            // The ",0" suffix selects the first icon resource in the file as the shortcut's icon.
            shortcut.IconLocation = iconPath + ",0";
            shortcut.Save ();
        }
        catch ( Exception )
        {
            // Desktop shortcut polish must never block updates or launching the game.
        }
    }

    /// <summary>
    /// Returns the full path of the .ico it wrote, overwriting any existing file of the same name.
    /// </summary>
    private static string WriteIcon ( string launcherDirectory )
    {
        var resource = Application.GetResourceStream (
            new Uri ( IconResourceUri, UriKind.Absolute ) ) ??
            throw new InvalidOperationException ( "Embedded launcher icon is missing." );

        using var iconStream = resource.Stream;
        using var memory = new MemoryStream ();
        iconStream.CopyTo ( memory );
        var iconBytes = memory.ToArray ();

        using var source = Image.FromStream ( new MemoryStream ( iconBytes ) );
        var pngs = CreateIconPngs ( source );
        // The first 16 hex characters (8 bytes) of the SHA-256 of the embedded PNG go into the
        // file name, so a change to the image bytes produces a different .ico path.
        var iconHash = Convert.ToHexString (
            SHA256.HashData ( iconBytes ) ).Substring ( 0, 16 );
        var iconPath = Path.Combine ( launcherDirectory, $"Ixvabex Launcher-{iconHash}.ico" );

        using var stream = File.Create ( iconPath );
        using var writer = new BinaryWriter ( stream );
        // ICO header: reserved 0, image type 1 (icon), then the number of images that follow.
        writer.Write ( ( ushort ) 0 );
        writer.Write ( ( ushort ) 1 );
        writer.Write ( ( ushort ) pngs.Count );

        // Image data starts after the 6-byte header and one 16-byte directory entry per image;
        // with the four sizes here the first PNG begins at 6 + 64 = 70.
        var offset = 6 + 16 * pngs.Count;
        foreach ( var png in pngs )
        {
            // The width and height bytes cannot hold 256, so the format stores 0 to mean 256; the
            // other sizes fit as they are.
            writer.Write ( png.Size == 256 ? ( byte ) 0 : ( byte ) png.Size );
            writer.Write ( png.Size == 256 ? ( byte ) 0 : ( byte ) png.Size );
            writer.Write ( ( byte ) 0 );
            writer.Write ( ( byte ) 0 );
            // One colour plane and 32 bits per pixel, followed by the PNG's byte length and its
            // offset, which then advances by that length for the next entry.
            writer.Write ( ( ushort ) 1 );
            writer.Write ( ( ushort ) 32 );
            writer.Write ( ( uint ) png.Data.Length );
            writer.Write ( ( uint ) offset );
            offset += png.Data.Length;
        }
        // The PNG payloads are written in the same order as the directory entries, so each stored
        // offset points at its own image.
        foreach ( var png in pngs )
            writer.Write ( png.Data );
        return iconPath;
    }

    private static List<(int Size, byte[] Data)> CreateIconPngs (
        System.Drawing.Image source )
    {
        var result = new List<(int, byte[])> ();
        // Each size is drawn onto a cleared transparent canvas with bicubic scaling, so alpha is
        // kept, and is stored as PNG bytes paired with its edge length.
        foreach ( var size in new[] { 16, 32, 48, 256 } )
        {
            using var bitmap = new Bitmap ( size, size );
            using ( var graphics = Graphics.FromImage ( bitmap ) )
            {
                graphics.Clear ( Color.Transparent );
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage ( source, 0, 0, size, size );
            }
            using var stream = new MemoryStream ();
            bitmap.Save ( stream, ImageFormat.Png );
            result.Add ( (size, stream.ToArray ()) );
        }
        return result;
    }
}
