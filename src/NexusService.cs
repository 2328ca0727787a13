using System.IO;
using Microsoft.Win32;

namespace IconChanger2026;

internal static class NexusService
{
    public const string KeyPath = @"Software\WinSTEP2000\NeXuS";
    private const string ValueName = "IconPath";
    private static string? _dataRoot;
    private static string DataRoot => _dataRoot ?? Path.Combine(AppPaths.Root, "Nexus");
    private static string SavedPath => Path.Combine(DataRoot, "originals.json");

    public static void UseTestDataRoot(string dataRoot) => _dataRoot = dataRoot;

    /// <summary>
    /// Every key below HKCU\keyPath, at any depth, that has a string value IconPath.
    /// </summary>
    public static List<NexusDockItem> LoadItems(string keyPath)
    {
        var items = new List<NexusDockItem>();
        using var root = Registry.CurrentUser.OpenSubKey(keyPath);
        if (root is not null) Collect(root, keyPath, string.Empty, items);
        return items;
    }

    private static void Collect(RegistryKey parent, string keyPath, string prefix, List<NexusDockItem> items)
    {
        foreach (var name in parent.GetSubKeyNames())
        {
            using var key = parent.OpenSubKey(name)!;
            var id = prefix + name;
            if (key.GetValue(ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string icon)
                items.Add(new NexusDockItem
                {
                    Id = id, RootSubKey = keyPath, RegistrySubKey = keyPath + "\\" + id, RegistryValueName = ValueName,
                    RegistryValueKind = key.GetValueKind(ValueName), IconPath = icon,
                    Name = key.GetValue("Label") is string { Length: > 0 } label ? label : name
                });
            Collect(key, keyPath, id + "\\", items);
        }
    }

    public static void Apply(NexusDockItem item, string icon)
    {
        var saved = JsonFile.Load<List<NexusSavedValue>>(SavedPath) ?? [];
        using var key = Registry.CurrentUser.CreateSubKey(item.RegistrySubKey, true);
        if (!saved.Any(x => IsFor(x, item)))
        {
            var old = key.GetValue(item.RegistryValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            saved.Add(ToSaved(item, old ?? item.IconPath));
            JsonFile.Save(SavedPath, saved);
        }
        key.SetValue(item.RegistryValueName, icon, item.RegistryValueKind);
        item.IconPath = icon;
    }

    public static bool Restore(NexusDockItem item)
    {
        var saved = JsonFile.Load<List<NexusSavedValue>>(SavedPath) ?? [];
        var entry = saved.Find(x => IsFor(x, item));
        if (entry is null) return false;
        Write(entry);
        saved.Remove(entry);
        JsonFile.Save(SavedPath, saved);
        item.IconPath = entry.Value;
        return true;
    }

    public static string? CreateFullBackup(string keyPath)
    {
        var values = LoadItems(keyPath).Select(x => ToSaved(x, x.IconPath)).ToList();
        if (values.Count == 0) return null;
        var path = Path.Combine(DataRoot, $"backup-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json");
        JsonFile.Save(path, values);
        return path;
    }

    public static void RestoreFullBackup(string path)
    {
        foreach (var value in JsonFile.Load<List<NexusSavedValue>>(path) ?? []) Write(value);
    }

    private static bool IsFor(NexusSavedValue value, NexusDockItem item) =>
        value.RegistrySubKey == item.RegistrySubKey && value.ValueName == item.RegistryValueName;

    private static NexusSavedValue ToSaved(NexusDockItem item, string value) =>
        new(item.RootSubKey, item.RegistrySubKey, item.RegistryValueName, value, (int)item.RegistryValueKind, DateTime.UtcNow);

    private static void Write(NexusSavedValue value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(value.RegistrySubKey, true);
        key.SetValue(value.ValueName, value.Value, (RegistryValueKind)value.ValueKind);
    }
}
