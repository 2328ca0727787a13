/*
 * Handles startup by matching the command-line arguments against fixed list patterns. Each matched
 * branch runs one operation or self-test and ends the process through Shutdown, with exit code 0
 * for success and 1 for failure. Most branches wrap their work in a catch-all that turns any
 * exception into exit code 1. When no pattern matches, the license is loaded and the main window
 * is shown. The drag, drop and reset handlers at the bottom forward to that window, and two
 * registry readers let the self-tests check what the services wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace IconChanger2026;

public partial class App : Application
{
    /// <summary>
    /// GetConsoleWindow returns zero when the process has no console attached, which the console
    /// self-test relies on.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern nint GetConsoleWindow();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // A list pattern without a trailing ".." matches only when the exact number of arguments
        // is given, so a stray extra argument falls through to normal startup.
        if (e.Args is ["--console-self-test"])
        {
            // Exit code 0 means the process started without a console window; getting any console
            // handle counts as failure.
            Shutdown(GetConsoleWindow() == nint.Zero ? 0 : 1);
            return;
        }

        if (e.Args is ["--titlebar-self-test"])
        {
            // A fresh GUID in "N" format (32 hex digits, no hyphens) gives each run its own temp
            // folder name.
            var root = Path.Combine(Path.GetTempPath(), "IconChangerTitleBar-" + Guid.NewGuid().ToString("N"));
            // The variable is set before MainWindow is constructed, so it is already in place for
            // the whole lifetime of the test window.
            Environment.SetEnvironmentVariable("ICONCHANGER_TEST_ROOT", root);
            // The window is fully transparent, placed far off screen, kept out of the taskbar and
            // not activated, but it is still shown so it has a native handle while the theme is
            // switched.
            var window = new MainWindow { Opacity = 0, ShowInTaskbar = false, ShowActivated = false, Left = -10000, Top = -10000 };
            window.Show();
            // The test expects theme index 2 to give a dark title bar and index 1 a light one, and
            // each result is read right after its change.
            window.ThemeSelector.SelectedIndex = 2;
            var darkApplied = WindowTitleBar.IsDark(window);
            window.ThemeSelector.SelectedIndex = 1;
            var lightApplied = !WindowTitleBar.IsDark(window);
            window.Close();
            AppSettingsStore.Delete();
            // Both title bar checks must pass for exit code 0.
            Shutdown(darkApplied && lightApplied ? 0 : 1);
            return;
        }

        // Portable settings are tested in two separate process runs. This write run stores known
        // values, and the read run must be given the same root so its comparisons match.
        if (e.Args is ["--portable-settings-write-self-test", var testRoot])
        {
            var saved = AppSettingsStore.Save(new AppSettings
            {
                ThemeIndex = 2,
                LanguageIndex = 1,
                IncludeSubfolders = true,
                LastShortcutFolder = testRoot,
                LastFolderRoot = testRoot
            });
            // Success needs both portable mode and a successful save. A save in a non-portable
            // layout still exits with 1.
            Shutdown(AppPaths.IsPortable && saved ? 0 : 1);
            return;
        }

        // A second process reads back the values written above, which proves they persisted on
        // disk rather than in memory. The stored settings are deleted before exiting, whatever the
        // result.
        if (e.Args is ["--portable-settings-read-self-test", var testRootToRemove])
        {
            var settings = AppSettingsStore.Load();
            var portableSettingsRead = AppPaths.IsPortable
                && settings.ThemeIndex == 2
                && settings.LanguageIndex == 1
                && settings.IncludeSubfolders
                && settings.LastShortcutFolder == testRootToRemove
                && settings.LastFolderRoot == testRootToRemove;
            AppSettingsStore.Delete();
            Shutdown(portableSettingsRead ? 0 : 1);
            return;
        }

        if (e.Args is ["--license-load-self-test"])
        {
            // The exit code mirrors the boolean result of LicenseService.Load.
            Shutdown(LicenseService.Load() ? 0 : 1);
            return;
        }

        if (e.Args is ["--set-icon", var file, var icon])
        {
            try
            {
                ShortcutService.SetIcon(file, icon);
                // The shell icons are refreshed only after a successful change. A failure in
                // SetIcon skips the refresh and exits with 1.
                ShortcutService.RefreshShellIcons();
                Shutdown(0);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        if (e.Args is ["--restore-icon-location", var restoreFile, var location])
        {
            try
            {
                ShortcutService.SetIconLocation(restoreFile, location);
                // Unlike --set-icon, the refresh here is given the restored file.
                ShortcutService.RefreshShellIcons(restoreFile);
                Shutdown(0);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        // Round trip on a temporary .url file. The original location reads as "before.ico,2"
        // (IconFile joined with IconIndex). SetIcon with a bare path is expected to give
        // "after.ico,0", and writing the saved string back must reproduce the original exactly.
        if (e.Args is ["--undo-self-test", var testRootForUndo])
        {
            try
            {
                Directory.CreateDirectory(testRootForUndo);
                var path = Path.Combine(testRootForUndo, "undo.url");
                File.WriteAllLines(path, ["[InternetShortcut]", "URL=https://example.invalid", "IconFile=before.ico", "IconIndex=2"]);
                var original = ShortcutService.GetIconLocation(path);
                ShortcutService.SetIcon(path, "after.ico");
                var changed = ShortcutService.GetIconLocation(path);
                ShortcutService.SetIconLocation(path, original);
                var restored = ShortcutService.GetIconLocation(path);
                Shutdown(original == "before.ico,2" && changed == "after.ico,0" && restored == original ? 0 : 1);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        // The trailing ".." accepts and ignores any extra arguments after the path. An empty icon
        // string is passed, and this branch does no shell refresh.
        if (e.Args is ["--reset-shortcut", var resetPath, ..])
        {
            try
            {
                TargetService.SetShortcutIcon(resetPath, string.Empty);
                Shutdown(0);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        // The list file holds one shortcut path per line.
        if (e.Args is ["--reset-shortcuts-file", var resetList])
        {
            var failed = false;
            try
            {
                foreach (var path in File.ReadAllLines(resetList))
                {
                    // A failing path only sets the flag, so the remaining paths are still
                    // processed.
                    try { TargetService.SetShortcutIcon(path, string.Empty); }
                    catch { failed = true; }
                }
                // The refresh and the deletion of the list file run even when some entries failed.
                // The exit code still reports those failures through the flag.
                ShellService.RefreshIcons();
                File.Delete(resetList);
                Shutdown(failed ? 1 : 0);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        // Extra arguments after the icon are ignored, as with --reset-shortcut.
        if (e.Args is ["--set-shortcut-icon", var assignPath, var assignIcon, ..])
        {
            try
            {
                TargetService.SetShortcutIcon(assignPath, assignIcon);
                ShellService.RefreshIcons();
                Shutdown(0);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        if (e.Args is ["--set-folder-icon", var folderPath, var folderIcon])
        {
            try
            {
                TargetService.SetFolderIcon(folderPath, folderIcon);
                ShellService.RefreshIcons();
                Shutdown(0);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        if (e.Args is ["--reset-folder-icon", var resetFolderPath])
        {
            try
            {
                TargetService.RemoveFolderIcon(resetFolderPath);
                ShellService.RefreshIcons();
                Shutdown(0);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        if (e.Args is ["--set-machine-shell-icon", var machineFolder, var machineIcon])
        {
            try
            {
                // Unlike the folder and shortcut branches, the machine-wide and drive branches
                // below do not call ShellService.RefreshIcons.
                TargetService.SetMachineShellIcon(machineFolder, machineIcon);
                Shutdown(0);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        if (e.Args is ["--reset-machine-shell-icon", var resetMachineFolder, var machineDefault])
        {
            try
            {
                TargetService.ResetMachineShellIcon(resetMachineFolder, machineDefault);
                Shutdown(0);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        if (e.Args is ["--set-drive-icon", var drivePath, var driveIcon])
        {
            try
            {
                TargetService.SetDriveIcon(drivePath, driveIcon);
                Shutdown(0);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        if (e.Args is ["--reset-drive-icon", var resetDrivePath, var driveDefault])
        {
            try
            {
                TargetService.ResetDriveIcon(resetDrivePath, driveDefault);
                Shutdown(0);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        if (e.Args is ["--drive-targets-self-test"])
        {
            try
            {
                // Each drive root becomes an id such as "C:\" giving "drive:C", so the catalog
                // must use exactly this form for the sets to match.
                var actual = DriveInfo.GetDrives()
                    .Select(x => "drive:" + x.Name[..1].ToUpperInvariant())
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                var catalog = TargetService.LoadSystemTargets()
                    .Where(x => x.Kind == IconTargetKind.Drive)
                    .Select(x => x.Id)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // At least one drive must exist, and the drive targets must equal the actual
                // drives as case-insensitive sets, with nothing missing and nothing extra.
                Shutdown(actual.Count > 0 && actual.SetEquals(catalog) ? 0 : 1);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        if (e.Args is ["--verify-license", var keyFile])
        {
            try
            {
                // The whole file is read, including any trailing newline, and passed to Validate
                // unchanged. The out value is discarded.
                var key = File.ReadAllText(keyFile);
                Shutdown(LicenseService.Validate(key, out _) ? 0 : 1);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        if (e.Args is ["--request-self-test", var requestDirectory])
        {
            try
            {
                // Success only requires that both returned files exist after Create.
                var (mailFile, requestFile) = LicenseRequestService.Create("Testkunde", "test@example.invalid", false, false, requestDirectory);
                Shutdown(File.Exists(mailFile) && File.Exists(requestFile) ? 0 : 1);
            }
            catch (Exception ex)
            {
                // The exception text is saved next to the request output for inspection. The
                // nested catch keeps a failure while logging from replacing the exit code.
                try
                {
                    Directory.CreateDirectory(requestDirectory);
                    File.WriteAllText(Path.Combine(requestDirectory, "request-self-test-error.txt"), ex.ToString());
                }
                catch
                {
                    // The primary exit code below remains sufficient for automation.
                }
                Shutdown(1);
            }
            return;
        }

        if (e.Args is ["--ui-smoke-test"])
        {
            try
            {
                // The windows are only constructed, never shown, and are closed in reverse order.
                // The test passes as long as no constructor or Close throws.
                var window = new MainWindow();
                var activation = new ActivationWindow(false);
                var request = new LicenseRequestWindow(false);
                var importPreview = new ProfileImportWindow("Test", string.Empty, [], false);
                importPreview.Close();
                request.Close();
                activation.Close();
                window.Close();
                Shutdown(0);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        if (e.Args is ["--targets-smoke-test"])
        {
            try
            {
                var targets = TargetService.LoadSystemTargets();
                // Fewer than 20 system targets counts as failure.
                Shutdown(targets.Count >= 20 ? 0 : 1);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        if (e.Args is ["--folder-browser-self-test", var browseRoot])
        {
            try
            {
                // The tree created is Visible, Visible\SecondLevel, Hidden with the Hidden
                // attribute, and System with the System attribute. The attributes are added with
                // |= so existing ones are kept.
                Directory.CreateDirectory(browseRoot);
                Directory.CreateDirectory(Path.Combine(browseRoot, "Visible"));
                Directory.CreateDirectory(Path.Combine(browseRoot, "Visible", "SecondLevel"));
                var hidden = Directory.CreateDirectory(Path.Combine(browseRoot, "Hidden"));
                var system = Directory.CreateDirectory(Path.Combine(browseRoot, "System"));
                hidden.Attributes |= FileAttributes.Hidden;
                system.Attributes |= FileAttributes.System;
                // The ids of both the System and the Hidden folder go into the set passed to the
                // enumerator.
                var hiddenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    FolderBrowserService.TargetId(system.FullName),
                    FolderBrowserService.TargetId(hidden.FullName)
                };
                var visibleNames = FolderBrowserService.EnumerateVisibleChildren(browseRoot, hiddenIds)
                    .Select(Path.GetFileName)
                    .ToArray();
                // The comparison is order-sensitive. It expects exactly System then Visible:
                // Hidden is dropped, System is still listed although its id is in the set, and
                // SecondLevel is absent because only direct children count.
                Shutdown(visibleNames.SequenceEqual(["System", "Visible"], StringComparer.OrdinalIgnoreCase) ? 0 : 1);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        if (e.Args is ["--nexus-self-test", var nexusKeyPath, var nexusRoot])
        {
            try
            {
                // nexusKeyPath is a registry path under HKEY_CURRENT_USER, not a file path.
                Directory.CreateDirectory(nexusRoot);
                // The service is pointed at a data folder under the test root before any backup or
                // apply call.
                NexusService.UseTestDataRoot(Path.Combine(nexusRoot, "data"));
                var originalIcon = Path.Combine(nexusRoot, "original.ico");
                var replacementIcon = Path.Combine(nexusRoot, "replacement.ico");
                // Both icon files contain a single zero byte. Only their paths are written and
                // compared.
                File.WriteAllBytes(originalIcon, [0]);
                File.WriteAllBytes(replacementIcon, [0]);
                // One dock item is created under the given key, with a Label and a plain string
                // IconPath value.
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(nexusKeyPath + "\\WorkShelf\\Docks\\Dock1\\Item1", true)!)
                {
                    key.SetValue("Label", "Test entry");
                    key.SetValue("IconPath", originalIcon, Microsoft.Win32.RegistryValueKind.String);
                }
                var items = NexusService.LoadItems(nexusKeyPath);
                // LoadItems must find exactly this one item and take its Name from the Label
                // value.
                if (items.Count != 1 || items[0].Name != "Test entry")
                {
                    Shutdown(1);
                    return;
                }
                // A null backup is turned into an exception, so the catch block logs it and exits
                // with 1.
                var backup = NexusService.CreateFullBackup(nexusKeyPath) ?? throw new InvalidOperationException("Full backup was not created.");
                NexusService.Apply(items[0], replacementIcon);
                var changed = string.Equals(ReadNexusIconPath(items[0]), replacementIcon, StringComparison.Ordinal);
                // Restoring the full backup must bring back the original icon path written above.
                NexusService.RestoreFullBackup(backup);
                var fullBackupRestored = string.Equals(ReadNexusIconPath(items[0]), originalIcon, StringComparison.Ordinal);
                // The replacement is applied a second time so that the per-item Restore is tested
                // separately from the full backup restore. Restore must return true and put the
                // original path back.
                NexusService.Apply(items[0], replacementIcon);
                var itemRestored = NexusService.Restore(items[0]) && string.Equals(ReadNexusIconPath(items[0]), originalIcon, StringComparison.Ordinal);
                // The test key tree is removed before exiting. Passing false means a missing key
                // does not throw.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(nexusKeyPath, false);
                Shutdown(changed && fullBackupRestored && itemRestored ? 0 : 1);
            }
            catch (Exception ex)
            {
                // On failure the exception is written to a file under the test root and the
                // registry tree is removed. Errors during this cleanup are swallowed so the exit
                // code stays 1.
                try
                {
                    Directory.CreateDirectory(nexusRoot);
                    File.WriteAllText(Path.Combine(nexusRoot, "nexus-self-test-error.txt"), ex.ToString());
                    Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(nexusKeyPath, false);
                }
                catch
                {
                }
                Shutdown(1);
            }
            return;
        }

        if (e.Args is ["--filetypes-self-test"])
        {
            try
            {
                // Ids are expected to start with "filetype:", so "filetype:.txt" becomes ".txt".
                // An id shorter than the prefix makes the slice throw, which ends in exit code 1.
                var extensions = TargetService.LoadFileTypeTargets().Select(x => x.Id["filetype:".Length..]).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var expected = new[] { ".txt", ".docx", ".docm", ".dotx", ".xlsx", ".xlsm", ".xlsb", ".xltx", ".pptx", ".pptm", ".ppsx", ".potx" };
                // All twelve listed extensions must be present, and ".exe" must not be.
                Shutdown(expected.All(extensions.Contains) && !extensions.Contains(".exe") ? 0 : 1);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        if (e.Args is ["--start11-backup-self-test", var start11Path])
        {
            try
            {
                var items = Start11Service.LoadBackup(start11Path);
                // The backup must yield at least one item, and every item needs a non-blank group
                // name and tile key.
                Shutdown(items.Count > 0 && items.All(x => !string.IsNullOrWhiteSpace(x.GroupName) && !string.IsNullOrWhiteSpace(x.TileKey)) ? 0 : 1);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        if (e.Args is ["--start11-dump", var start11DumpPath])
        {
            try
            {
                // Each item becomes one tab-separated line with group name, name, tile key and
                // icon path.
                var lines = Start11Service.LoadItems().Select(x => $"{x.GroupName}\t{x.Name}\t{x.TileKey}\t{x.IconPath}");
                File.WriteAllLines(start11DumpPath, lines);
                Shutdown(0);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        if (e.Args is ["--start11-self-test", var keyPath, var start11Root])
        {
            try
            {
                Directory.CreateDirectory(start11Root);
                // The service is switched to the given registry key and a data folder under the
                // test root before the test entries are written.
                Start11Service.UseTestContext(keyPath, Path.Combine(start11Root, "data"));
                var originalPng = Path.Combine(start11Root, "original.png");
                var replacementPng = Path.Combine(start11Root, "replacement.png");
                File.WriteAllBytes(originalPng, [0]);
                File.WriteAllBytes(replacementPng, [0]);
                // One group, one group entry and one custom tile image are written under the test
                // key. The tile is keyed by the entry path with its backslashes written as
                // underscores.
                using (var groups = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath + "\\Groups11", true)!)
                    groups.SetValue("0", "GRP1|Testgruppe|0", Microsoft.Win32.RegistryValueKind.String);
                using (var group = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath + "\\GroupContents11\\GRP1", true)!)
                    group.SetValue("0", @"%APPDATA%\Test\Demo.lnk|-1|0|0", Microsoft.Win32.RegistryValueKind.String);
                var tileKey = @"%APPDATA%_Test_Demo.lnk";
                using (var tiles = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath + "\\Start8\\CustomTiles", true)!)
                    tiles.SetValue(tileKey, originalPng, Microsoft.Win32.RegistryValueKind.String);
                var items = Start11Service.LoadItems();
                // LoadItems must return exactly one item whose group name is the one stored in the
                // group value.
                if (items.Count != 1 || items[0].GroupName != "Testgruppe")
                {
                    Shutdown(1);
                    return;
                }
                // The full backup is only checked for being non-null at the end. Unlike the Nexus
                // test, it is not restored here.
                var backup = Start11Service.CreateFullBackup();
                Start11Service.Apply(items[0], replacementPng);
                var changed = string.Equals(ReadStart11IconPath(keyPath, tileKey), replacementPng, StringComparison.Ordinal);
                var restored = Start11Service.Restore(items[0]) && string.Equals(ReadStart11IconPath(keyPath, tileKey), originalPng, StringComparison.Ordinal);
                // Cleanup runs before the result is reported. The catch block repeats it, ignoring
                // any error there.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
                Shutdown(backup is not null && changed && restored ? 0 : 1);
            }
            catch
            {
                try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(keyPath, false); }
                catch { }
                Shutdown(1);
            }
            return;
        }

        if (e.Args is ["--filetypes-dump", var listPath])
        {
            try
            {
                // The "filetype:" prefix is stripped as in the self-test, and each extension is
                // written on its own line.
                var lines = TargetService.LoadFileTypeTargets().Select(x => x.Id["filetype:".Length..]);
                File.WriteAllLines(listPath, lines);
                Shutdown(0);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        if (e.Args is ["--profile-self-test", var sourcePath, var profilePath])
        {
            try
            {
                var targets = TargetService.LoadSystemTargets();
                // The first system target is used, so an empty catalog throws and exits with 1.
                // The test then expects the exported profile to show exactly one item, selected.
                ProfileCatalog.Record(targets[0], sourcePath);
                ProfileService.Export(profilePath, "Self test", "Roundtrip", false);
                var preview = ProfileService.Inspect(profilePath, targets, [], [], false);
                Shutdown(preview.Items.Count == 1 && preview.Items[0].IsSelected ? 0 : 1);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }
        if (e.Args is ["--folder-icon-self-test", var testFolder, var testIcon])
        {
            try
            {
                TargetService.SetFolderIcon(testFolder, testIcon);
                // The target is built in memory with Kind Folder pointing at the test folder, so
                // CurrentIconPath is checked without going through the catalog.
                var target = new IconTarget { Id = "self-test", Kind = IconTargetKind.Folder, GermanName = "Test", EnglishName = "Test", Path = testFolder };
                var resolved = TargetService.CurrentIconPath(target);
                // Setting the icon must make the resolved path non-blank and an existing file.
                // After removal, the resolved path must be null.
                var hasIcon = !string.IsNullOrWhiteSpace(resolved) && File.Exists(resolved);
                TargetService.RemoveFolderIcon(testFolder);
                var removed = TargetService.CurrentIconPath(target) is null;
                Shutdown(hasIcon && removed ? 0 : 1);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }
        if (e.Args is ["--assignment-self-test", var assignmentIcon])
        {
            try
            {
                // The target path "test" is only used as an identity for the store and is never
                // touched on disk.
                var target = new IconTarget { Id = "self-test", Kind = IconTargetKind.Folder, GermanName = "Test", EnglishName = "Test", Path = "test" };
                AssignmentStore.Record(target, assignmentIcon);
                var found = string.Equals(AssignmentStore.GetIconPath(target), assignmentIcon, StringComparison.Ordinal);
                AssignmentStore.Remove(target);
                // The value read back must match the recorded path exactly, and after Remove the
                // store must no longer contain the target.
                Shutdown(found && !AssignmentStore.Contains(target) ? 0 : 1);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        // Normal start: the result of Load is ignored, and the window opens either way.
        LicenseService.Load();
        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    /// <summary>
    /// This is null when MainWindow is unset or of another type, so every forwarding handler below
    /// then does nothing.
    /// </summary>
    private MainWindow? Window => MainWindow as MainWindow;
    private void Target_DragEnter(object sender, DragEventArgs e) => Window?.Target_DragEnter(sender, e);
    private void Target_DragLeave(object sender, DragEventArgs e) => Window?.Target_DragLeave(sender, e);
    private void Target_DragOver(object sender, DragEventArgs e) => Window?.Target_DragOver(sender, e);
    private void Target_Drop(object sender, DragEventArgs e) => Window?.Target_Drop(sender, e);
    private void Reset_Click(object sender, RoutedEventArgs e) => Window?.Reset_Click(sender, e);
    private void Nexus_DragEnter(object sender, DragEventArgs e) => Window?.Nexus_DragEnter(sender, e);
    private void Nexus_DragLeave(object sender, DragEventArgs e) => Window?.Nexus_DragLeave(sender, e);
    private void Nexus_DragOver(object sender, DragEventArgs e) => Window?.Nexus_DragOver(sender, e);
    private void Nexus_Drop(object sender, DragEventArgs e) => Window?.Nexus_Drop(sender, e);
    private void Nexus_Reset_Click(object sender, RoutedEventArgs e) => Window?.Nexus_Reset_Click(sender, e);
    private void Start11_DragEnter(object sender, DragEventArgs e) => Window?.Start11_DragEnter(sender, e);
    private void Start11_DragLeave(object sender, DragEventArgs e) => Window?.Start11_DragLeave(sender, e);
    private void Start11_DragOver(object sender, DragEventArgs e) => Window?.Start11_DragOver(sender, e);
    private void Start11_Drop(object sender, DragEventArgs e) => Window?.Start11_Drop(sender, e);
    private void Start11_Reset_Click(object sender, RoutedEventArgs e) => Window?.Start11_Reset_Click(sender, e);

    /// <summary>
    /// Opens the key for reading under HKEY_CURRENT_USER. It returns null when the key is missing
    /// or the tile value is not a string.
    /// </summary>
    private static string? ReadStart11IconPath(string root, string tileKey)
    {
        using var tiles = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(root + "\\Start8\\CustomTiles");
        return tiles?.GetValue(tileKey) as string;
    }

    /// <summary>
    /// RegistrySubKey is opened relative to HKEY_CURRENT_USER. A missing key or a non-string
    /// IconPath value gives null.
    /// </summary>
    private static string? ReadNexusIconPath(NexusDockItem item)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(item.RegistrySubKey);
        return key?.GetValue("IconPath") as string;
    }
}
