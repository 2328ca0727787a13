using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;

namespace IconChanger2026;

/// <summary>
/// Where the program keeps its data: portable beside the program, installed under %APPDATA%.
/// </summary>
internal static class AppPaths
{
    /// <summary>
    /// True unless the program's folder lies under Program Files.
    /// </summary>
    public static bool IsPortable => !new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
        .Select(Environment.GetFolderPath)
        .Any(x => x.Length > 0 && AppContext.BaseDirectory.StartsWith(x, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Read anew on each use, so a test root set at run time takes effect at once.
    /// </summary>
    public static string Root => Environment.GetEnvironmentVariable("ICONCHANGER_TEST_ROOT") is { Length: > 0 } testRoot ? testRoot
        : IsPortable ? Path.Combine(AppContext.BaseDirectory, "Data")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IconChanger2026");
}

internal sealed class AppSettings
{
    public int ThemeIndex { get; set; }
    public int LanguageIndex { get; set; }
    public bool IncludeSubfolders { get; set; }
    public string LastShortcutFolder { get; set; } = string.Empty;
    public string LastFolderRoot { get; set; } = string.Empty;
}

internal static class AppSettingsStore
{
    private static string FilePath => Path.Combine(AppPaths.Root, "settings.json");

    /// <summary>
    /// Defaults when the file is missing or unreadable.
    /// </summary>
    public static AppSettings Load()
    {
        try { return JsonFile.Load<AppSettings>(FilePath) ?? new AppSettings(); }
        catch { return new AppSettings(); }
    }

    public static bool Save(AppSettings settings)
    {
        try { JsonFile.Save(FilePath, settings); return true; }
        catch { return false; }
    }

    public static void Delete()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}

/// <summary>
/// Reads and writes the program's JSON files; a missing file reads as null.
/// </summary>
internal static class JsonFile
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static T? Load<T>(string path) => File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : default;

    public static void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value, Options));
    }
}

/// <summary>
/// Switches the window's title bar between light and dark through DWM.
/// </summary>
internal static class WindowTitleBar
{
    private const int UseImmersiveDarkMode = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);

    public static void Apply(Window window, bool dark)
    {
        var value = dark ? 1 : 0;
        DwmSetWindowAttribute(new WindowInteropHelper(window).EnsureHandle(), UseImmersiveDarkMode, ref value, sizeof(int));
    }

    public static bool IsDark(Window window) =>
        DwmGetWindowAttribute(new WindowInteropHelper(window).EnsureHandle(), UseImmersiveDarkMode, out var value, sizeof(int)) == 0 && value != 0;
}
