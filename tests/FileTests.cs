/*
 * Tests settings persistence, shortcut and folder icon editing, and folder listing against real
 * files under the Root directory inherited from TestRoot. Each test writes files, calls a service,
 * then reads the results back through that service or straight from disk, so a passing test shows
 * the stored format survives a round trip.
 */
using Xunit;

namespace IconChanger2026.Tests;

public class FileTests : TestRoot
{
    [Fact]
    public void SettingsAreSavedReadBackAndDeleted()
    {
        // Save reports success as a bool. Comparing all five fields as one tuple means any field
        // lost while saving or loading fails the test.
        Assert.True(AppSettingsStore.Save(new AppSettings { ThemeIndex = 2, LanguageIndex = 1, IncludeSubfolders = true, LastShortcutFolder = "a", LastFolderRoot = "b" }));
        var read = AppSettingsStore.Load();
        Assert.Equal((2, 1, true, "a", "b"), (read.ThemeIndex, read.LanguageIndex, read.IncludeSubfolders, read.LastShortcutFolder, read.LastFolderRoot));
        AppSettingsStore.Delete();
        // After Delete, Load must fall back to defaults, seen here as ThemeIndex 0 instead of the
        // saved 2.
        Assert.Equal(0, AppSettingsStore.Load().ThemeIndex);
    }

    [Fact]
    public void UnreadableOrUnwritableSettingsGiveDefaultsAndFalse()
    {
        // A malformed settings.json must not throw on Load; defaults come back instead, checked
        // through LanguageIndex being 0.
        File.WriteAllText(Path.Combine(Root, "settings.json"), "{ not json");
        Assert.Equal(0, AppSettingsStore.Load().LanguageIndex);
        // Points the test root beneath settings.json, which is a file, so no directory can exist
        // there and Save is expected to return false rather than throw.
        Environment.SetEnvironmentVariable("ICONCHANGER_TEST_ROOT", Path.Combine(Root, "settings.json", "below a file"));
        Assert.False(AppSettingsStore.Save(new AppSettings()));
    }

    [Fact]
    public void UrlShortcutIconIsSetRestoredAndReset()
    {
        var path = Path.Combine(Root, "undo.url");
        // IconFile and IconIndex together make up the location, so the first read gives
        // "before.ico,2" as file, comma, index.
        File.WriteAllLines(path, ["[InternetShortcut]", "URL=https://example.invalid", "IconFile=before.ico", "IconIndex=2"]);
        var original = ShortcutService.GetIconLocation(path);
        // SetIcon takes only a file, so the index written is 0, giving "after.ico,0".
        ShortcutService.SetIcon(path, "after.ico");
        Assert.Equal("after.ico,0", ShortcutService.GetIconLocation(path));
        // Writing back the string read earlier must restore both the file and index 2.
        ShortcutService.SetIconLocation(path, original);
        Assert.Equal("before.ico,2", ShortcutService.GetIconLocation(path));
        // An empty path clears the icon completely, while the URL line must survive, as the last
        // assertion checks.
        TargetService.SetShortcutIcon(path, string.Empty);
        Assert.Equal(string.Empty, ShortcutService.GetIconLocation(path));
        Assert.Contains("URL=https://example.invalid", File.ReadAllLines(path));
    }

    [Fact]
    public void FolderIconIsSetAndRemovedKeepingOtherLines()
    {
        var icon = Path.Combine(Root, "folder.ico");
        File.WriteAllBytes(icon, [0]);
        var folder = Directory.CreateDirectory(Path.Combine(Root, "plain")).FullName;
        var target = new IconTarget { Id = "test", Kind = IconTargetKind.Folder, GermanName = "Test", EnglishName = "Test", Path = folder };
        // The folder has no desktop.ini yet, so removing the icon must also delete the one that
        // setting it created.
        TargetService.SetFolderIcon(folder, icon);
        Assert.Equal(icon, TargetService.CurrentIconPath(target));
        TargetService.RemoveFolderIcon(folder);
        Assert.Null(TargetService.CurrentIconPath(target));
        Assert.False(File.Exists(Path.Combine(folder, "desktop.ini")));

        var named = Directory.CreateDirectory(Path.Combine(Root, "named")).FullName;
        // A desktop.ini that already holds another key must end with exactly its two original
        // lines after a set and a remove.
        File.WriteAllLines(Path.Combine(named, "desktop.ini"), ["[.ShellClassInfo]", "LocalizedResourceName=Named"]);
        TargetService.SetFolderIcon(named, icon);
        TargetService.RemoveFolderIcon(named);
        Assert.Equal(["[.ShellClassInfo]", "LocalizedResourceName=Named"], File.ReadAllLines(Path.Combine(named, "desktop.ini")));
    }

    [Fact]
    public void FolderBrowserListsVisibleChildrenSortedByName()
    {
        // Creates a hidden dot folder, a nested child, and a folder that will count as already
        // shown.
        foreach (var name in new[] { "beta", "Alpha", Path.Combine("Alpha", "Child"), ".hidden", "Shown" }) Directory.CreateDirectory(Path.Combine(Root, name));
        var shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { FolderBrowserService.TargetId(Path.Combine(Root, "Shown")) };
        // Shown and .hidden are excluded, Child is absent because only direct children count, and
        // Alpha sorts before beta despite case.
        Assert.Equal(["Alpha", "beta"], FolderBrowserService.EnumerateVisibleChildren(Root, shown).Select(Path.GetFileName));
    }
}
