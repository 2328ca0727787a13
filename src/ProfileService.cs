/*
 * Packages assigned icons into a signed zip profile and reads such profiles back into an import
 * preview. Export takes the stored catalog entries (or the builder list), copies each existing
 * icon file into the archive under a name derived from its SHA-256 hash, then writes profile.json
 * and an HMAC of those exact manifest bytes. Inspect checks archive limits and entry paths,
 * verifies the HMAC before parsing the JSON, checks format and edition, then extracts each icon
 * into a fresh folder, rechecks its hash and matches it against the given targets. ProfileCatalog
 * keeps the assignments that Export reads, either in a JSON store or in an in-memory builder list.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace IconChanger2026;

internal static class ProfileService
{
    /// <summary>
    /// HMAC key used by Sign on both export and import, so a package verifies only under the same
    /// key.
    /// </summary>
    private static readonly byte[] PackageKey = Convert.FromBase64String("UExBQ0VIT0xERVI=");
    private const string Product = "IconChanger2026";
    private const string CurrentEdition = "Ultra";
    /// <summary>
    /// Written into exported manifests and compared in ValidateManifest, which refuses any package
    /// whose edition rank is above this one.
    /// </summary>
    private const int CurrentEditionRank = 3;
    private const string SignatureEntry = "signature.bin";

    public static void Export(string zipPath, string name, string description, bool builderMode = false)
    {
        // Entries whose icon file no longer exists are dropped, so a stale entry does not stop the
        // export. If nothing remains, the method throws before the zip file is created.
        var items = (builderMode ? ProfileCatalog.BuilderAll() : ProfileCatalog.All())
            .Where(x => File.Exists(NormalizeIconPath(x.IconPath))).ToList();
        if (items.Count == 0) throw new InvalidOperationException("Es sind keine exportierbaren Icon-Zuordnungen vorhanden.");
        using var file = File.Create(zipPath);
        using var zip = new ZipArchive(file, ZipArchiveMode.Create);
        var entries = new List<ProfileEntry>();
        var packaged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            var sourcePath = NormalizeIconPath(item.IconPath);
            var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(sourcePath)));
            // The name uses the first 24 hex digits of the hash, so identical icon files shared by
            // several entries map to one archive entry. Start11 icons get .png and every other
            // kind gets .ico.
            var iconFile = $"icons/{hash[..24]}" + (item.Kind == "Start11" ? ".png" : ".ico");
            // HashSet.Add returns false for a name that is already packaged, so each icon file is
            // written once while every entry still refers to it.
            if (packaged.Add(iconFile)) zip.CreateEntryFromFile(sourcePath, iconFile, CompressionLevel.Optimal);
            entries.Add(new ProfileEntry(item.Id, item.Kind, item.Name, item.Locator, iconFile, hash, item.TargetPath, item.AppUserModelId));
        }
        var manifest = new ProfileManifest(2, Product, CurrentEdition, CurrentEditionRank, name, description, DateTime.UtcNow, entries);
        // These exact bytes are both stored and signed. Inspect therefore verifies the stored
        // bytes before deserializing them, because serializing again could produce different
        // signature input.
        var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions { WriteIndented = true });
        using (var manifestStream = zip.CreateEntry("profile.json", CompressionLevel.Optimal).Open()) manifestStream.Write(manifestBytes);
        // Stored without compression; it holds the 32-byte HMAC of profile.json.
        using var signatureStream = zip.CreateEntry(SignatureEntry, CompressionLevel.NoCompression).Open();
        signatureStream.Write(Sign(manifestBytes));
    }

    public static (ProfileManifest Manifest, List<ProfileImportItem> Items) Inspect(string zipPath, IEnumerable<IconTarget> targets, IEnumerable<Start11Item> start11Targets, IEnumerable<NexusDockItem> nexusTargets, bool english)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        // Size and path checks run before any entry is read or extracted.
        ValidateArchive(zip);
        var manifestBytes = ReadEntry(zip, "profile.json");
        var signature = ReadEntry(zip, SignatureEntry);
        // Compares the recomputed HMAC with the stored one in fixed time. A mismatch stops the
        // import before the JSON is parsed.
        if (!CryptographicOperations.FixedTimeEquals(Sign(manifestBytes), signature)) throw new InvalidDataException("Die Paketsignatur ist ungültig. Das Profil wurde verändert oder stammt nicht von IconChanger 2026.");
        var manifest = JsonSerializer.Deserialize<ProfileManifest>(manifestBytes) ?? throw new InvalidDataException("Profil ist ungültig.");
        ValidateManifest(manifest);
        // Each inspection extracts into its own new GUID-named folder, so repeated imports do not
        // overwrite icons extracted earlier.
        var folder = Path.Combine(ProfileCatalog.Root, "Imported", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var targetList = targets.ToList();
        var start11List = start11Targets.ToList();
        var nexusList = nexusTargets.ToList();
        var items = new List<ProfileImportItem>();
        foreach (var entry in manifest.Assignments)
        {
            var zipEntry = zip.GetEntry(entry.IconFile);
            // An entry whose icon is absent from the archive is skipped rather than failing the
            // whole import.
            if (zipEntry is null) continue;
            // Only the file-name part of the entry path is used, so the file lands directly in the
            // new folder.
            var extractedPath = Path.Combine(folder, Path.GetFileName(entry.IconFile));
            using (var input = zipEntry.Open()) using (var output = File.Create(extractedPath)) input.CopyTo(output);
            // Compares the extracted bytes with the manifest hash, ignoring case. The manifest is
            // covered by the signature, so a replaced icon file aborts the whole inspection here.
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(extractedPath))), entry.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Icon-Prüfsumme stimmt nicht.");
            // General targets are matched by exact id for every kind. Start11 entries also match a
            // tile key through the locator, and Nexus entries match an id ignoring case.
            var target = targetList.FirstOrDefault(x => x.Id == entry.Id);
            var start11Target = entry.Kind == "Start11" ? start11List.FirstOrDefault(x => x.TileKey.Equals(entry.Locator, StringComparison.OrdinalIgnoreCase)) : null;
            var nexusTarget = entry.Kind == "Nexus" ? nexusList.FirstOrDefault(x => x.Id.Equals(entry.Id, StringComparison.OrdinalIgnoreCase)) : null;
            string? shortcutPath = null;
            // Shortcut locators are expanded from their %VARIABLE% form. If that file is absent, a
            // taskbar shortcut is searched for by name, target path and AppUserModel id, while a
            // plain shortcut falls back to a shortcut target with the same name.
            if (entry.Kind is "Shortcut" or "TaskbarShortcut")
            {
                var expanded = ProfileCatalog.Expand(entry.Locator);
                if (File.Exists(expanded)) shortcutPath = expanded;
                else if (entry.Kind == "TaskbarShortcut") shortcutPath = TaskbarShortcutService.Find(entry.Name, entry.TargetPath, entry.AppUserModelId);
                else target ??= targetList.FirstOrDefault(x => x.Kind == IconTargetKind.Shortcut && x.Name.Equals(entry.Name, StringComparison.CurrentCultureIgnoreCase));
            }
            var (groupEn, groupDe) = entry.Kind switch { "TaskbarShortcut" => ("Taskbar", "Taskleiste"), "Shortcut" => ("Shortcuts / Apps", "Shortcuts / Apps"), "FileType" => ("File types", "Dateitypen"), "Start11" => ("Start11", "Start11"), "Nexus" => ("Nexus", "Nexus"), _ => ("System", "System") };
            // A row is preselected and marked ready when any of the four lookups found something.
            // Otherwise it stays unselected with a not-found status in the chosen language.
            var selected = target is not null || shortcutPath is not null || start11Target is not null || nexusTarget is not null;
            items.Add(new ProfileImportItem { Entry = entry, IconPath = extractedPath, Target = target, Start11Target = start11Target, NexusTarget = nexusTarget, ShortcutPath = shortcutPath, Group = english ? groupEn : groupDe, IsSelected = selected, Status = selected ? (english ? "Ready" : "Bereit") : (english ? "Not found" : "Nicht gefunden") });
        }
        return (manifest, items);
    }

    private static void ValidateArchive(ZipArchive zip)
    {
        // Allows at most 5000 entries and 200,000,000 bytes of declared uncompressed length in
        // total, all read from the archive directory before any data is extracted.
        if (zip.Entries.Count > 5000 || zip.Entries.Sum(x => x.Length) > 200_000_000) throw new InvalidDataException("Profilarchiv ist zu groß.");
        foreach (var entry in zip.Entries)
        {
            // Rejects an entry name that contains '..' or a colon anywhere, or that is a rooted
            // path.
            if (entry.FullName.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(entry.FullName) || entry.FullName.Contains(':')) throw new InvalidDataException("Unsicherer Pfad im Profilarchiv.");
        }
    }

    private static byte[] ReadEntry(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name) ?? throw new InvalidDataException($"{name} fehlt.");
        // Caps profile.json and the signature at 10,000,000 bytes of declared length before they
        // are read into memory.
        if (entry.Length > 10_000_000) throw new InvalidDataException($"{name} ist zu groß.");
        using var input = entry.Open(); using var memory = new MemoryStream(); input.CopyTo(memory); return memory.ToArray();
    }

    private static byte[] Sign(byte[] manifestBytes)
    {
        using var hmac = new HMACSHA256(PackageKey);
        return hmac.ComputeHash(manifestBytes);
    }

    private static void ValidateManifest(ProfileManifest manifest)
    {
        // Unknown edition names map to rank 0, which the next check rejects.
        var rank = manifest.Edition switch { "Light" => 1, "Pro" => 2, "Ultra" => 3, "Hyper" => 4, "InternalBeta" => 5, _ => 0 };
        // The stated rank must equal the rank of the stated edition, so a Pro package claiming
        // rank 3 fails even though Pro ranks below Ultra.
        if (manifest.FormatVersion != 2 || manifest.Product != Product || rank == 0 || manifest.EditionRank != rank)
            throw new InvalidDataException("Das IconChanger-Paketformat oder die Editionsangabe ist ungültig.");
        // With the current rank at 3, Light, Pro and Ultra packages load, while Hyper (4) and
        // InternalBeta (5) are refused.
        if (manifest.EditionRank > CurrentEditionRank)
            throw new InvalidDataException($"Ein {manifest.Edition}-Paket kann mit IconChanger 2026 {CurrentEdition} nicht geladen werden.");
    }

    /// <summary>
    /// Strips a trailing ",index" and surrounding quotes from an icon location. For example,
    /// "C:\a.dll",3 has its last comma at 10, so value[..10] is "C:\a.dll" with quotes, which trims
    /// to C:\a.dll. A comma at position 0 or 1 is not treated as a marker.
    /// </summary>
    internal static string NormalizeIconPath(string value)
    {
        var marker = value.LastIndexOf(',');
        return marker > 1 ? value[..marker].Trim('"') : value.Trim('"');
    }
}

/// <summary>
/// One assignment of a profile package. The import grid shows it by its name.
/// </summary>
public sealed record ProfileEntry(string Id, string Kind, string Name, string Locator, string IconFile, string Sha256, string? TargetPath, string? AppUserModelId)
{
    public override string ToString() => Name;
}

/// <summary>
/// Serialized as profile.json. Export writes FormatVersion 2, and ValidateManifest accepts only
/// that version.
/// </summary>
internal sealed record ProfileManifest(int FormatVersion, string Product, string Edition, int EditionRank, string Name, string Description, DateTime CreatedUtc, List<ProfileEntry> Assignments);

/// <summary>
/// One row of the import preview.
/// </summary>
public class ProfileImportItem
{
    public required ProfileEntry Entry { get; init; }
    public required string IconPath { get; init; }
    public IconTarget? Target { get; init; }
    public Start11Item? Start11Target { get; init; }
    public NexusDockItem? NexusTarget { get; init; }
    public string? ShortcutPath { get; init; }
    public required string Group { get; init; }
    /// <summary>
    /// Unlike the init-only members, these two can change after construction; Inspect sets them
    /// from whether any target was found.
    /// </summary>
    public bool IsSelected { get; set; }
    public string Status { get; set; } = string.Empty;
}

/// <summary>
/// An icon that the program assigned, with what a profile needs to find its target again.
/// </summary>
internal sealed record ProfileCatalogEntry(string Id, string Kind, string Name, string Locator, string IconPath, string? TargetPath, string? AppUserModelId);

/// <summary>
/// The store of assigned icons, one entry per id, and the list that the profile builder fills
/// while its switch is on.
/// </summary>
internal static class ProfileCatalog
{
    /// <summary>
    /// Builder-mode list kept only in memory: Record never saves it to the store, so it lasts only
    /// as long as the process.
    /// </summary>
    private static readonly List<ProfileCatalogEntry> Builder = [];

    public static string Root => Path.Combine(AppPaths.Root, "Profiles");
    private static string StorePath => Path.Combine(Root, "assignments.json");

    /// <summary>
    /// Shortcuts keep their path with the user's folders as variables; taskbar shortcuts also
    /// keep their target path and AppUserModel id, by which another machine finds them.
    /// </summary>
    public static void Record(IconTarget target, string iconPath, bool builder = false)
    {
        // Only taskbar shortcuts read their link's target path and AppUserModel id; every other
        // kind stores nulls.
        var (targetPath, appUserModelId) = target.Kind == IconTargetKind.TaskbarShortcut ? TaskbarShortcutService.ReadLink(target.Path) : (null, null);
        var locator = target.Kind is IconTargetKind.Shortcut or IconTargetKind.TaskbarShortcut ? Collapse(target.Path) : target.Path;
        Record(new ProfileCatalogEntry(target.Id, target.Kind.ToString(), target.Name, locator, iconPath, targetPath, appUserModelId), builder);
    }

    public static void Record(Start11Item item, string iconPath, bool builder = false) =>
        Record(new ProfileCatalogEntry(item.Id, "Start11", item.Name, item.TileKey, iconPath, item.Target, null), builder);

    public static void Record(NexusDockItem item, string iconPath, bool builder = false) =>
        Record(new ProfileCatalogEntry(item.Id, "Nexus", item.Name, item.RegistrySubKey, iconPath, null, null), builder);

    /// <summary>
    /// Reloads the whole store on each call and turns a null load result into an empty list.
    /// </summary>
    public static List<ProfileCatalogEntry> All() => JsonFile.Load<List<ProfileCatalogEntry>>(StorePath) ?? [];

    /// <summary>
    /// Returns a copy, so callers cannot change the builder list through it.
    /// </summary>
    public static List<ProfileCatalogEntry> BuilderAll() => [.. Builder];

    public static void Remove(string id)
    {
        var entries = All();
        // The store is rewritten only when at least one entry was removed.
        if (entries.RemoveAll(x => x.Id == id) > 0) JsonFile.Save(StorePath, entries);
    }

    public static string Expand(string locator) => Environment.ExpandEnvironmentVariables(locator);

    private static void Record(ProfileCatalogEntry entry, bool builder)
    {
        var entries = builder ? Builder : All();
        // Replacing by id keeps one entry per id, with the newest assignment moved to the end.
        entries.RemoveAll(x => x.Id == entry.Id);
        entries.Add(entry);
        // The persistent store is rewritten in full on each record; the builder list is not saved.
        if (!builder) JsonFile.Save(StorePath, entries);
    }

    private static string Collapse(string path)
    {
        foreach (var variable in new[] { "APPDATA", "LOCALAPPDATA", "USERPROFILE" })
        {
            var folder = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrEmpty(folder) && path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return $"%{variable}%{path[folder.Length..]}";
        }
        return path;
    }
}

/// <summary>
/// The icons assigned to targets; the same records as ProfileCatalog.
/// </summary>
internal static class AssignmentStore
{
    public static void Record(IconTarget target, string iconPath) => ProfileCatalog.Record(target, iconPath);

    /// <summary>
    /// Each lookup reloads the persistent store; builder-mode entries are not visible here.
    /// </summary>
    public static string? GetIconPath(IconTarget target) => ProfileCatalog.All().FirstOrDefault(x => x.Id == target.Id)?.IconPath;

    public static void Remove(IconTarget target) => ProfileCatalog.Remove(target.Id);

    public static bool Contains(IconTarget target) => GetIconPath(target) is not null;
}
