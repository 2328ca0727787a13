using System.IO;
using System.Text;

namespace IconChanger2026;

/// <summary>
/// Reads and sets the icon location of .lnk shortcuts (through the shell's shortcut object) and of
/// .url files (the IconFile and IconIndex lines of [InternetShortcut]).
/// </summary>
internal static class ShortcutService
{
    private const string UrlSection = "InternetShortcut";

    /// <summary>
    /// "file,index", or empty when the shortcut has no icon of its own.
    /// </summary>
    public static string GetIconLocation(string path)
    {
        if (IsUrl(path))
        {
            var file = IniFile.Get(path, UrlSection, "IconFile");
            return string.IsNullOrEmpty(file) ? string.Empty : file + "," + (IniFile.Get(path, UrlSection, "IconIndex") ?? "0");
        }
        string location = Link(path).IconLocation;
        // The shell reports ",0" for a shortcut that shows its target's icon.
        return location.StartsWith(',') ? string.Empty : location;
    }

    public static void SetIcon(string path, string icon) => SetIconLocation(path, icon + ",0");

    /// <summary>
    /// Sets a location as GetIconLocation gives it; empty removes the shortcut's own icon.
    /// </summary>
    public static void SetIconLocation(string path, string location)
    {
        var marker = location.LastIndexOf(',');
        if (IsUrl(path))
        {
            IniFile.Set(path, UrlSection, "IconFile", location.Length == 0 ? null : marker > 0 ? location[..marker] : location);
            IniFile.Set(path, UrlSection, "IconIndex", location.Length == 0 ? null : marker > 0 ? location[(marker + 1)..] : "0");
            return;
        }
        var link = Link(path);
        link.IconLocation = location.Length == 0 ? ",0" : location;
        link.Save();
    }

    public static string TargetPath(string path) => Link(path).TargetPath;

    public static void RefreshShellIcons(string? path = null) => ShellService.RefreshIcons();

    private static bool IsUrl(string path) => Path.GetExtension(path).Equals(".url", StringComparison.OrdinalIgnoreCase);

    private static dynamic Link(string path)
    {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true)!)!;
        return shell.CreateShortcut(path);
    }
}

/// <summary>
/// Reads and writes single keys of an INI file such as desktop.ini or a .url file, keeping all
/// other lines.
/// </summary>
internal static class IniFile
{
    public static string? Get(string path, string section, string key)
    {
        if (!File.Exists(path)) return null;
        var lines = File.ReadAllLines(path);
        var (start, end) = Section(lines, section);
        return start < 0 ? null : lines[(start + 1)..end].Select(x => x.Split('=', 2)).FirstOrDefault(x => x.Length == 2 && x[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))?[1].Trim();
    }

    /// <summary>
    /// A null value removes the key. A new file is written as UTF-16, as Windows writes
    /// desktop.ini; an existing one keeps its encoding.
    /// </summary>
    public static void Set(string path, string section, string key, string? value)
    {
        var exists = File.Exists(path);
        var unicode = !exists || File.ReadAllBytes(path) is [0xFF, 0xFE, ..];
        var lines = exists ? File.ReadAllLines(path).ToList() : [];
        var (start, end) = Section(lines, section);
        if (start < 0)
        {
            if (value is null) return;
            lines.Add($"[{section}]");
            (start, end) = (lines.Count - 1, lines.Count);
        }
        for (var i = end - 1; i > start; i--)
            if (lines[i].Split('=', 2)[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) lines.RemoveAt(i);
        if (value is not null) lines.Insert(start + 1, $"{key}={value}");
        File.WriteAllLines(path, lines, unicode ? Encoding.Unicode : new UTF8Encoding(false));
    }

    /// <summary>
    /// The header line of the section and the line after its last key, or -1 when it is missing.
    /// </summary>
    private static (int Start, int End) Section(IReadOnlyList<string> lines, string section)
    {
        var start = 0;
        while (start < lines.Count && !lines[start].Trim().Equals($"[{section}]", StringComparison.OrdinalIgnoreCase)) start++;
        if (start == lines.Count) return (-1, -1);
        var end = start + 1;
        while (end < lines.Count && !lines[end].TrimStart().StartsWith('[')) end++;
        return (start, end);
    }
}

/// <summary>
/// Finds the shortcuts pinned to the taskbar.
/// </summary>
internal static class TaskbarShortcutService
{
    public static string PinnedFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar");

    /// <summary>
    /// The pinned shortcut with that name, else with that target path, else with that
    /// AppUserModel id; null if none.
    /// </summary>
    public static string? Find(string name, string? targetPath, string? appUserModelId)
    {
        if (!Directory.Exists(PinnedFolder)) return null;
        var links = Directory.GetFiles(PinnedFolder, "*.lnk");
        return links.FirstOrDefault(x => Path.GetFileNameWithoutExtension(x).Equals(name, StringComparison.CurrentCultureIgnoreCase))
            ?? (string.IsNullOrEmpty(targetPath) ? null : links.FirstOrDefault(x => ShortcutService.TargetPath(x).Equals(targetPath, StringComparison.OrdinalIgnoreCase)))
            ?? (string.IsNullOrEmpty(appUserModelId) ? null : links.FirstOrDefault(x => ReadLink(x).AppUserModelId == appUserModelId));
    }

    /// <summary>
    /// The target path and the AppUserModel id of a pinned shortcut; the id comes from the
    /// shortcut's shell properties.
    /// </summary>
    public static (string? TargetPath, string? AppUserModelId) ReadLink(string path)
    {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application", true)!)!;
        var item = shell.NameSpace(Path.GetDirectoryName(path)).ParseName(Path.GetFileName(path));
        string? appUserModelId = item?.ExtendedProperty("System.AppUserModel.ID")?.ToString();
        return (ShortcutService.TargetPath(path), string.IsNullOrEmpty(appUserModelId) ? null : appUserModelId);
    }
}
