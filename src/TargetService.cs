/*
 * Lists the icon targets on this machine and reads, writes and resets their icons, exposing each
 * target as a bindable IconTarget. Each Kind keeps its icon in its own place: folders in
 * desktop.ini, shortcuts through ShortcutService, drives and CLSID shell folders under
 * HKEY_LOCAL_MACHINE, and file types under the current user's Software\Classes, keyed by ProgID.
 * Every registry write goes through WriteDefault, which stores an ExpandString and then calls
 * ShellService.RefreshIcons. The key-deleting resets call the refresh themselves. Set methods
 * append the index ",0" to the icon file, while CurrentIconPath hands the stored location to
 * ProfileService.NormalizeIconPath. FolderBrowserService lists subfolders and keeps folders that
 * carry the System attribute, which EditDesktopIni sets on folders given a custom icon.
 */
using System.IO;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Microsoft.Win32;

namespace IconChanger2026;

/// <summary>
/// CurrentIconPath picks its store by Kind, and System falls to the default branch of that switch,
/// so it means a CLSID shell folder.
/// </summary>
public enum IconTargetKind { System, Drive, Folder, Shortcut, TaskbarShortcut, FileType }

/// <summary>
/// Bindable icon target. Only Icon and Name raise change notifications.
/// </summary>
public sealed class IconTarget : INotifyPropertyChanged
{
    private ImageSource? _icon;
    /// <summary>
    /// Starts false, so Name returns GermanName until SetLanguage(true) is called.
    /// </summary>
    private bool _english;

    public required string Id { get; init; }
    public required IconTargetKind Kind { get; init; }
    public required string GermanName { get; init; }
    public required string EnglishName { get; init; }
    /// <summary>
    /// What Path holds depends on Kind: a drive root such as "C:\", a CLSID, a folder path, a .lnk
    /// file path or an extension such as ".txt".
    /// </summary>
    public required string Path { get; init; }
    /// <summary>
    /// For System targets the Windows default icon location that a reset writes back.
    /// </summary>
    public string DefaultIcon { get; init; } = string.Empty;
    public string Name => _english ? EnglishName : GermanName;
    /// <summary>
    /// The setter raises a change on every assignment, even of the same value, and CallerMemberName
    /// supplies "Icon".
    /// </summary>
    public ImageSource? Icon { get => _icon; set { _icon = value; Notify(); } }

    public void SetLanguage(bool english)
    {
        _english = english;
        // Name is computed rather than stored, so bindings learn of the new language only through
        // this explicit notification.
        Notify(nameof(Name));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify([CallerMemberName] string? property = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}

/// <summary>
/// Lists the icon targets of this machine and reads, sets and resets their icons.
/// </summary>
internal static class TargetService
{
    private const string DriveIconsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons";
    private const string ClsidKey = @"SOFTWARE\Classes\CLSID";
    private const string Imageres = @"%SystemRoot%\System32\imageres.dll,";

    /// <summary>
    /// Each entry becomes a System target, and its fourth element is copied into DefaultIcon for a
    /// later reset.
    /// </summary>
    private static readonly (string Clsid, string German, string English, string DefaultIcon)[] ShellFolders =
    [
        ("{20D04FE0-3AEA-1069-A2D8-08002B30309D}", "Dieser PC", "This PC", Imageres + "-109"),
        ("{645FF040-5081-101B-9F08-00AA002F954E}", "Papierkorb", "Recycle Bin", Imageres + "-54"),
        ("{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}", "Netzwerk", "Network", Imageres + "-25"),
        ("{26EE0668-A00A-44D7-9371-BEB064C98683}", "Systemsteuerung", "Control Panel", Imageres + "-27"),
        ("{59031A47-3F72-44A7-89C5-5595FE6B30EE}", "Benutzerdateien", "User files", Imageres + "-123"),
        ("{031E4825-7B94-4DC3-B131-E946B44C8DD5}", "Bibliotheken", "Libraries", Imageres + "-1023"),
        ("{F874310E-B6B7-47DC-BC84-B9E6B38F5903}", "Start (Explorer)", "Home", @"%SystemRoot%\System32\shell32.dll,-51380"),
        ("{679F85CB-0220-4080-B29B-5540CC05AAB6}", "Schnellzugriff", "Quick access", Imageres + "-1024"),
        ("{B4BFCC3A-DB2C-424C-B029-7FE99A87C641}", "Desktop (Dieser PC)", "Desktop (This PC)", Imageres + "-183"),
        ("{D3162B92-9365-467A-956B-92703ACA08AF}", "Dokumente (Dieser PC)", "Documents (This PC)", Imageres + "-112"),
        ("{088E3905-0323-4B02-9826-5D99428E115F}", "Downloads (Dieser PC)", "Downloads (This PC)", Imageres + "-184"),
        ("{3DFDF296-DBEC-4FB4-81D1-6A3438BCF4DE}", "Musik (Dieser PC)", "Music (This PC)", Imageres + "-108"),
        ("{24AD3AD4-A569-4530-98E1-AB02F9417AA8}", "Bilder (Dieser PC)", "Pictures (This PC)", Imageres + "-113"),
        ("{F86FA3AB-70D2-4FC7-9C99-FCBF05467F3A}", "Videos (Dieser PC)", "Videos (This PC)", Imageres + "-189")
    ];

    /// <summary>
    /// LoadSystemTargets keeps only the entries whose resolved path exists on this machine.
    /// </summary>
    private static readonly (Environment.SpecialFolder Folder, string German, string English)[] UserFolders =
    [
        (Environment.SpecialFolder.DesktopDirectory, "Desktop", "Desktop"),
        (Environment.SpecialFolder.MyDocuments, "Dokumente", "Documents"),
        (Environment.SpecialFolder.MyMusic, "Musik", "Music"),
        (Environment.SpecialFolder.MyPictures, "Bilder", "Pictures"),
        (Environment.SpecialFolder.MyVideos, "Videos", "Videos")
    ];

    /// <summary>
    /// These extensions are listed even when their registry type has no DefaultIcon or takes its
    /// icon from %1.
    /// </summary>
    private static readonly string[] AlwaysListedFileTypes = [".txt", ".docx", ".docm", ".dotx", ".xlsx", ".xlsm", ".xlsb", ".xltx", ".pptx", ".pptm", ".ppsx", ".potx"];

    /// <summary>
    /// Drives, shell folders, user folders and pinned taskbar shortcuts; the ids are the same on
    /// every machine.
    /// </summary>
    public static List<IconTarget> LoadSystemTargets()
    {
        // For a drive named "C:\" the letter is "C", which gives the id "drive:C" and the path
        // "C:\".
        var targets = DriveInfo.GetDrives().Select(x => x.Name[..1].ToUpperInvariant()).Select(letter => new IconTarget
        {
            Id = "drive:" + letter, Kind = IconTargetKind.Drive, GermanName = $"Laufwerk {letter}:", EnglishName = $"Drive {letter}:", Path = letter + @":\"
        }).ToList();
        targets.AddRange(ShellFolders.Select(x => new IconTarget { Id = "clsid:" + x.Clsid, Kind = IconTargetKind.System, GermanName = x.German, EnglishName = x.English, Path = x.Clsid, DefaultIcon = x.DefaultIcon }));
        // An empty or missing folder path fails Directory.Exists and is skipped. The id uses the
        // enum value's string form rather than the path, so it does not depend on the user
        // profile.
        targets.AddRange(UserFolders.Select(x => (Entry: x, Path: Environment.GetFolderPath(x.Folder))).Where(x => Directory.Exists(x.Path)).Select(x => new IconTarget
        {
            Id = "userfolder:" + x.Entry.Folder, Kind = IconTargetKind.Folder, GermanName = x.Entry.German, EnglishName = x.Entry.English, Path = x.Path
        }));
        // Shortcuts are sorted case-insensitively by full path, and the id takes only the file
        // name.
        if (Directory.Exists(TaskbarShortcutService.PinnedFolder))
            targets.AddRange(Directory.EnumerateFiles(TaskbarShortcutService.PinnedFolder, "*.lnk").Order(StringComparer.CurrentCultureIgnoreCase).Select(path => new IconTarget
            {
                Id = "taskbar:" + Path.GetFileName(path), Kind = IconTargetKind.TaskbarShortcut,
                GermanName = Path.GetFileNameWithoutExtension(path), EnglishName = Path.GetFileNameWithoutExtension(path), Path = path
            }));
        return targets;
    }

    /// <summary>
    /// .txt and the Office types, plus every extension whose type has a DefaultIcon other than %1.
    /// </summary>
    public static List<IconTarget> LoadFileTypeTargets()
    {
        // The set sorts and removes duplicates without regard to case, so ".TXT" from the registry
        // does not appear next to ".txt".
        var extensions = new SortedSet<string>(AlwaysListedFileTypes, StringComparer.OrdinalIgnoreCase);
        foreach (var name in Registry.ClassesRoot.GetSubKeyNames().Where(x => x.StartsWith('.')))
        {
            // The DefaultIcon is looked up under the extension's ProgID, not under the extension
            // key itself.
            using var icon = Registry.ClassesRoot.OpenSubKey(ProgId(name) + @"\DefaultIcon");
            // Quotes and spaces are trimmed first, so both "%1" and "\"%1\"" count as a per-file
            // icon and are skipped.
            if (icon?.GetValue(null) is string value && value.Trim().Trim('"') != "%1") extensions.Add(name.ToLowerInvariant());
        }
        return extensions.Select(x => new IconTarget { Id = "filetype:" + x, Kind = IconTargetKind.FileType, GermanName = x, EnglishName = x, Path = x }).ToList();
    }

    /// <summary>
    /// The icon file set now, without its index, or null.
    /// </summary>
    public static string? CurrentIconPath(IconTarget target)
    {
        // Each branch reads the store that the matching Set method writes. A file type is read
        // only from the current user's classes, so a type with no per-user icon gives null here.
        var location = target.Kind switch
        {
            IconTargetKind.Folder => IniFile.Get(DesktopIni(target.Path), ".ShellClassInfo", "IconResource"),
            IconTargetKind.Shortcut or IconTargetKind.TaskbarShortcut => ShortcutService.GetIconLocation(target.Path),
            IconTargetKind.FileType => ReadDefault(Registry.CurrentUser, FileTypeIconKey(target.Path)),
            IconTargetKind.Drive => ReadDefault(Registry.LocalMachine, DriveIconKey(target.Path)),
            _ => ReadDefault(Registry.LocalMachine, $@"{ClsidKey}\{target.Path}\DefaultIcon")
        };
        // A blank stored location gives null, and so does a location that normalizes to blank.
        var file = string.IsNullOrWhiteSpace(location) ? null : ProfileService.NormalizeIconPath(location);
        return string.IsNullOrWhiteSpace(file) ? null : file;
    }

    /// <summary>
    /// An empty icon resets the shortcut to its target's own icon.
    /// </summary>
    public static void SetShortcutIcon(string path, string icon)
    {
        // An empty icon clears the shortcut's icon location rather than setting a file.
        if (icon.Length == 0) ShortcutService.SetIconLocation(path, string.Empty);
        else ShortcutService.SetIcon(path, icon);
    }

    /// <summary>
    /// Appends index 0, so "x.ico" is stored as "x.ico,0".
    /// </summary>
    public static void SetFolderIcon(string folder, string icon) => EditDesktopIni(folder, icon + ",0");

    public static void RemoveFolderIcon(string folder) => EditDesktopIni(folder, null);

    /// <summary>
    /// Writes or removes IconResource in desktop.ini, which stays Hidden and System; the folder
    /// carries the System attribute while it has a custom icon, and the file goes when nothing
    /// else is left in it.
    /// </summary>
    private static void EditDesktopIni(string folder, string? location)
    {
        var ini = DesktopIni(folder);
        // A hidden file cannot be overwritten, so its attributes are cleared first.
        if (File.Exists(ini)) File.SetAttributes(ini, FileAttributes.Normal);
        else if (location is null) return;
        IniFile.Set(ini, ".ShellClassInfo", "IconResource", location);
        var directory = new DirectoryInfo(folder);
        // Explorer reads desktop.ini only for folders with the System or ReadOnly attribute.
        // EnumerateVisibleChildren also uses this flag.
        if (location is null) directory.Attributes &= ~FileAttributes.System;
        else directory.Attributes |= FileAttributes.System;
        // The file is deleted only when no line contains '='. A file left with only
        // "[.ShellClassInfo]" is deleted, while one holding another key is kept and made Hidden
        // and System again.
        if (location is null && !File.ReadLines(ini).Any(x => x.Contains('='))) File.Delete(ini);
        else File.SetAttributes(ini, FileAttributes.Hidden | FileAttributes.System);
    }

    public static void SetDriveIcon(string drive, string icon) => WriteDefault(Registry.LocalMachine, DriveIconKey(drive), icon + ",0");

    /// <summary>
    /// An empty default deletes the drive's key, so Windows shows its own icon again.
    /// </summary>
    public static void ResetDriveIcon(string drive, string defaultIcon)
    {
        if (defaultIcon.Length > 0)
        {
            // WriteDefault already refreshes the icons, so this branch returns before the second
            // refresh.
            WriteDefault(Registry.LocalMachine, DriveIconKey(drive), defaultIcon);
            return;
        }
        // This deletes the letter's whole key, not just DefaultIcon. Passing false means a missing
        // key does not throw.
        Registry.LocalMachine.DeleteSubKeyTree($@"{DriveIconsKey}\{DriveLetter(drive)}", false);
        ShellService.RefreshIcons();
    }

    public static void SetMachineShellIcon(string clsid, string icon) => WriteDefault(Registry.LocalMachine, $@"{ClsidKey}\{clsid}\DefaultIcon", icon + ",0");

    /// <summary>
    /// The table default already carries its own index, so unlike the Set method no ",0" is
    /// appended.
    /// </summary>
    public static void ResetMachineShellIcon(string clsid, string defaultIcon) => WriteDefault(Registry.LocalMachine, $@"{ClsidKey}\{clsid}\DefaultIcon", defaultIcon);

    public static void SetFileTypeIcon(string extension, string icon) => WriteDefault(Registry.CurrentUser, FileTypeIconKey(extension), icon + ",0");

    public static void ResetFileTypeIcon(string extension)
    {
        // With the per-user key gone, HKEY_CLASSES_ROOT falls back to the machine-wide entry for
        // the type.
        Registry.CurrentUser.DeleteSubKeyTree(FileTypeIconKey(extension), false);
        ShellService.RefreshIcons();
    }

    private static string DesktopIni(string folder) => Path.Combine(folder, "desktop.ini");

    /// <summary>
    /// Takes the first character in upper case, so "d:\" and "d" both give "D".
    /// </summary>
    private static string DriveLetter(string drive) => drive[..1].ToUpperInvariant();

    private static string DriveIconKey(string drive) => $@"{DriveIconsKey}\{DriveLetter(drive)}\DefaultIcon";

    /// <summary>
    /// The type's ProgID from HKEY_CLASSES_ROOT, else the extension itself.
    /// </summary>
    private static string ProgId(string extension)
    {
        using var key = Registry.ClassesRoot.OpenSubKey(extension);
        // A missing key or an empty default value falls back to the extension, so ".foo" leads to
        // ".foo\DefaultIcon".
        return key?.GetValue(null) is string { Length: > 0 } progId ? progId : extension;
    }

    /// <summary>
    /// The ProgID is resolved through the merged HKEY_CLASSES_ROOT view, but the icon key is built
    /// under HKEY_CURRENT_USER.
    /// </summary>
    private static string FileTypeIconKey(string extension) => $@"Software\Classes\{ProgId(extension)}\DefaultIcon";

    private static string? ReadDefault(RegistryKey hive, string path)
    {
        using var key = hive.OpenSubKey(path);
        // Returns the text as stored, such as "%SystemRoot%\…", instead of the expanded path.
        return key?.GetValue(null, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
    }

    private static void WriteDefault(RegistryKey hive, string path, string location)
    {
        // CreateSubKey opens the key, creating it when missing, and writing it as ExpandString
        // lets readers expand variables such as %SystemRoot%.
        using (var key = hive.CreateSubKey(path, true)) key.SetValue(null, location, RegistryValueKind.ExpandString);
        ShellService.RefreshIcons();
    }
}

/// <summary>
/// EnumerateVisibleChildren lists only direct, non-hidden subfolders. A folder whose id is in
/// hiddenIds still appears when it has the System attribute.
/// </summary>
internal static class FolderBrowserService
{
    /// <summary>
    /// GetFullPath makes relative and absolute spellings of the same folder give one id, but it
    /// leaves letter case unchanged.
    /// </summary>
    public static string TargetId(string path) => "folder:" + Path.GetFullPath(path);

    /// <summary>
    /// The direct subfolders sorted by name, without hidden ones; a folder whose id is in
    /// hiddenIds is left out unless it has the System attribute, as a folder with a custom icon
    /// has.
    /// </summary>
    public static IEnumerable<string> EnumerateVisibleChildren(string root, IReadOnlySet<string> hiddenIds) =>
        new DirectoryInfo(root).EnumerateDirectories()
            .Where(x => !x.Attributes.HasFlag(FileAttributes.Hidden) && (x.Attributes.HasFlag(FileAttributes.System) || !hiddenIds.Contains(TargetId(x.FullName))))
            .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(x => x.FullName);
}
