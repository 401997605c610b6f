/*
 * Runs a one-window installer. The window binds to its own path and status properties. The Install
 * button extracts a zip archive embedded in the assembly into the launcher folder and checks that
 * Launcher.exe came out. It then builds a multi-size .ico from a bundled PNG and writes a desktop
 * shortcut through the WScript.Shell COM object. A shortcut failure is logged and shown in the
 * status text but does not stop the install; any other failure is logged and shown in a message
 * box, and the window stays open. On success the launcher is started and the window closes.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.ComponentModel;

namespace Launcher.Setup;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private const string DefaultLauncherPath = @"C:\OtherWorks\TestUnityProject";
    /// <summary>
    /// ExtractEmbeddedPayload looks up this manifest resource name; if no resource of that name is
    /// embedded in this assembly, installation throws.
    /// </summary>
    private const string EmbeddedPayloadResourceName = "Launcher.Setup.Generated.LauncherPayload.zip";
    private const string GameInstallFolderName = "Ixvabex";
    private const string DefaultLauncherFolderName = "Ixvabex Launcher";
    /// <summary>
    /// The default launcher folder sits under the per-user local application data folder;
    /// Install_Click creates it if it is absent.
    /// </summary>
    private string _launcherInstallPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        DefaultLauncherFolderName);
    /// <summary>
    /// This is built through BuildGameInstallPath, so the default path ends in
    /// GameInstallFolderName just as paths picked in the browse dialog do.
    /// </summary>
    private string _gameInstallPath = BuildGameInstallPath(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IxvabexMMO",
        "Game"));
    private string _statusText = "พร้อมติดตั้ง | Ready to install.";
    private string _summaryText = string.Empty;

    /// <summary>
    /// DataContext is the window itself so XAML bindings read the properties below; the field
    /// initialisers bypass SetField, so RefreshSummary must fill SummaryText here once.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        DataContext = this;
        RefreshSummary();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string LauncherInstallPath
    {
        get => _launcherInstallPath;
        set => SetField(ref _launcherInstallPath, value);
    }

    public string GameInstallPath
    {
        get => _gameInstallPath;
        set => SetField(ref _gameInstallPath, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetField(ref _statusText, value);
    }

    public string SummaryText
    {
        get => _summaryText;
        set => SetField(ref _summaryText, value);
    }

    private void BrowseLauncherInstallPath_Click(object sender, RoutedEventArgs e)
    {
        BrowseFolder(path => LauncherInstallPath = path, LauncherInstallPath);
    }

    private void BrowseGameInstallPath_Click(object sender, RoutedEventArgs e)
    {
        // The chosen folder is treated as a container: picking D:\Games yields D:\Games plus
        // GameInstallFolderName, while a folder already carrying that name is kept. The dialog
        // opens at the parent of the current game folder.
        BrowseFolder(path => GameInstallPath = BuildGameInstallPath(path), GetGameInstallBrowsePath(GameInstallPath));
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Install_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Trimming before GetFullPath keeps stray spaces from becoming part of the folder
            // name; a relative entry resolves against the current directory.
            var installRoot = Path.GetFullPath(LauncherInstallPath.Trim());
            Directory.CreateDirectory(installRoot);
            ExtractEmbeddedPayload(installRoot);
            var launcherExePath = Path.Combine(installRoot, "Launcher.exe");
            // This confirms the payload held Launcher.exe at its root, giving a clear message
            // instead of a later failure in Process.Start.
            if (!File.Exists(launcherExePath))
            {
                throw new InvalidOperationException("Launcher.exe was not extracted correctly: " + launcherExePath);
            }

            string? shortcutError = null;

            // Shortcut creation has its own try so that a missing icon image or a COM error keeps
            // the extracted files and still launches the program; only the message is kept, to
            // choose the status text.
            try
            {
                var desktopIconPath = CreateShortcutIcon(installRoot);
                var shortcutPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "Ixvabex Launcher.lnk");
                CreateShortcut(shortcutPath, launcherExePath, installRoot, desktopIconPath);
            }
            catch (Exception shortcutEx)
            {
                shortcutError = shortcutEx.Message;
                WriteSetupLog($"Desktop shortcut could not be created: {shortcutEx}");
            }

            StatusText = string.IsNullOrWhiteSpace(shortcutError)
                ? "ติดตั้งเสร็จสมบูรณ์ | Installation complete."
                : "ติดตั้งเสร็จแล้ว แต่สร้าง Desktop shortcut ไม่สำเร็จ | Installed, but desktop shortcut could not be created.";

            // WorkingDirectory is the install root, so relative paths the launcher opens resolve
            // against the installed files.
            Process.Start(new ProcessStartInfo
            {
                FileName = launcherExePath,
                WorkingDirectory = installRoot,
                UseShellExecute = true
            });

            // The window closes only on success; the catch below leaves it open so the user can
            // change the path and try again.
            Close();
        }
        catch (Exception ex)
        {
            StatusText = "Install failed: " + ex.Message;
            WriteSetupLog($"Installation failed: {ex}");
            System.Windows.MessageBox.Show(
                "ไม่สามารถติดตั้ง Ixvabex Launcher ได้\n\n" + ex.Message + "\n\nLog: " + GetSetupLogPath(),
                "LordaTix",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The log location does not depend on the chosen install folder, so a failure to create that
    /// folder can still be logged.
    /// </summary>
    private static string GetSetupLogPath()
    {
        var ixvabexAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxvabexMMO");
        return Path.Combine(ixvabexAppData, "Logs", "setup-install.log");
    }

    /// <summary>
    /// Appends one line stamped in round-trip ISO 8601 format. Every exception is swallowed so that
    /// logging from inside Install_Click's catch cannot replace the error being reported.
    /// </summary>
    private static void WriteSetupLog(string message)
    {
        try
        {
            var path = GetSetupLogPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// The dialog opens at initialPath if it exists, otherwise at its drive root, otherwise at the
    /// desktop; for example, a not-yet-created C:\A\B opens at C:\. Cancel or a blank selection
    /// skips the callback, leaving the property unchanged.
    /// </summary>
    private static void BrowseFolder(System.Action<string> assign, string initialPath)
    {
        var fallbackPath = Path.GetPathRoot(initialPath);
        if (string.IsNullOrWhiteSpace(fallbackPath))
        {
            fallbackPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            InitialDirectory = Directory.Exists(initialPath) ? initialPath : fallbackPath,
            ShowNewFolderButton = true
        };

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
        {
            assign(dialog.SelectedPath);
        }
    }

    /// <summary>
    /// An empty or whitespace selection falls back to the default path. A folder already named
    /// Ixvabex is kept as is, with trailing separators removed. Any other folder gets Ixvabex
    /// appended.
    /// </summary>
    private static string BuildGameInstallPath(string? selectedPath)
    {
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            return Path.Combine(DefaultLauncherPath, "Game", GameInstallFolderName);
        }

        // Example: input " D:\Games\X\ " trims and normalises to D:\Games\X\, and its last segment
        // is compared after removing the trailing separator; if X equals GameInstallFolderName in
        // any casing, D:\Games\X is returned.
        var normalizedPath = Path.GetFullPath(selectedPath.Trim());
        if (string.Equals(Path.GetFileName(normalizedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), GameInstallFolderName, StringComparison.OrdinalIgnoreCase))
        {
            return normalizedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        return Path.Combine(normalizedPath, GameInstallFolderName);
    }

    /// <summary>
    /// Browsing starts at the parent of the Ixvabex folder, so the user picks the container, not
    /// the Ixvabex folder itself.
    /// </summary>
    private static string GetGameInstallBrowsePath(string currentPath)
    {
        var normalizedPath = BuildGameInstallPath(currentPath);
        // The fallback covers a root path, for which GetDirectoryName has no parent and returns
        // null.
        return Path.GetDirectoryName(normalizedPath) ?? normalizedPath;
    }

    private static void ExtractEmbeddedPayload(string targetDirectory)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // A null stream means the resource is absent; it is reported here rather than surfacing
        // later as a null reference.
        using var payloadStream = assembly.GetManifestResourceStream(EmbeddedPayloadResourceName)
            ?? throw new InvalidOperationException("Embedded launcher payload is missing. Rebuild the setup package.");
        using var archive = new ZipArchive(payloadStream, ZipArchiveMode.Read, leaveOpen: false);

        Directory.CreateDirectory(targetDirectory);

        foreach (var entry in archive.Entries)
        {
            // Zip entry names use forward slashes; converting them gives a native relative path to
            // combine with the target folder.
            var relativePath = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                continue;
            }

            var destinationPath = Path.Combine(targetDirectory, relativePath);
            // The original name ends in a slash for directory records, which carry no data, so
            // only the folder is created.
            if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
            {
                Directory.CreateDirectory(destinationPath);
                continue;
            }

            // Parent folders are created for each file because an archive need not hold a
            // directory record for every path.
            var directory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // overwrite: true lets setup run again over an existing install, replacing same-named
            // files; files absent from the archive are left alone.
            entry.ExtractToFile(destinationPath, overwrite: true);
        }
    }

    /// <summary>
    /// Only the launcher path appears in the summary, though SetField calls this on a change to
    /// either path.
    /// </summary>
    private void RefreshSummary()
    {
        SummaryText = "Launcher: " + LauncherInstallPath;
    }

    /// <summary>
    /// Writes the ICO container by hand: a 6-byte header (reserved 0, type 1 for icon, image
    /// count), then one 16-byte directory entry per image, then the PNG blocks.
    /// </summary>
    private static string CreateShortcutIcon(string launcherInstallPath)
    {
        var sourceImagePath = Path.Combine(launcherInstallPath, "Assets", "Ixvabex_Icon_Transparent_NoWhite.png");
        if (!File.Exists(sourceImagePath))
        {
            throw new FileNotFoundException("Launcher icon image was not extracted.", sourceImagePath);
        }

        // The name embeds the first 16 hex characters of the PNG's SHA-256, so a changed image
        // yields a new .ico path while an unchanged one overwrites the same file.
        var iconHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(sourceImagePath))).Substring(0, 16);
        var iconPath = Path.Combine(launcherInstallPath, DefaultLauncherFolderName + "-" + iconHash + ".ico");
        var pngImages = CreateIconPngs(sourceImagePath);
        using var stream = File.Create(iconPath);
        using var writer = new BinaryWriter(stream);

        writer.Write((ushort)0);
        writer.Write((ushort)1);
        writer.Write((ushort)pngImages.Count);

        // Image data starts after the header and all directory entries: with four images that is 6
        // + 16*4 = 70 bytes, and each later offset adds the previous PNG's length.
        var offset = (uint)(6 + (16 * pngImages.Count));

        foreach (var image in pngImages)
        {
            // ICO width and height are single bytes, so 256 is stored as 0; 16, 32 and 48 are
            // stored as they are.
            writer.Write((byte)(image.size == 256 ? 0 : image.size));
            writer.Write((byte)(image.size == 256 ? 0 : image.size));
            // The entry stores colour count 0 (no palette), a reserved 0, one colour plane and 32
            // bits per pixel, then data length and offset.
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((ushort)1);
            writer.Write((ushort)32);
            writer.Write((uint)image.bytes.Length);
            writer.Write(offset);
            offset += (uint)image.bytes.Length;
        }

        // Data blocks follow in directory order, so each offset written above points at its own
        // PNG.
        foreach (var image in pngImages)
        {
            writer.Write(image.bytes);
        }

        return iconPath;
    }

    private static List<(int size, byte[] bytes)> CreateIconPngs(string sourcePath)
    {
        using var source = System.Drawing.Image.FromFile(sourcePath);
        var images = new List<(int size, byte[] bytes)>();

        // Each size is drawn stretched to a square, so a non-square source is distorted rather
        // than padded.
        foreach (var size in new[] { 16, 32, 48, 256 })
        {
            using var bitmap = new Bitmap(size, size);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                // Clearing to transparent keeps any pixels the source does not cover transparent
                // in the 32-bit PNG.
                graphics.Clear(System.Drawing.Color.Transparent);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(source, 0, 0, size, size);
            }

            using var memory = new MemoryStream();
            bitmap.Save(memory, ImageFormat.Png);
            images.Add((size, memory.ToArray()));
        }

        return images;
    }

    private static void CreateShortcut(string shortcutPath, string targetPath, string workingDirectory, string iconSourcePath)
    {
        // The ProgID is used through late binding, so an unavailable scripting host raises an
        // exception that Install_Click's inner try catches.
        var wscriptShellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell COM object is not available.");
        dynamic shell = Activator.CreateInstance(wscriptShellType)
            ?? throw new InvalidOperationException("Could not create WScript.Shell instance.");

        // CreateShortcut builds the object in memory; nothing is written to disk until Save.
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetPath;
        shortcut.WorkingDirectory = workingDirectory;
        // The shortcut points at the generated .ico inside the install folder, so its icon depends
        // on that file staying there.
        shortcut.IconLocation = iconSourcePath;
        shortcut.Save();
    }

    /// <summary>
    /// Returns false and raises no event when the value is unchanged; CallerMemberName supplies the
    /// calling setter's property name.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        // The summary refresh runs after the event, so SummaryText's own change is raised as a
        // separate notification.
        if (propertyName is nameof(LauncherInstallPath) or nameof(GameInstallPath))
        {
            RefreshSummary();
        }

        return true;
    }
}
