/*
 * Reads a start-menu tool's groups and custom tile images from the current user's registry into
 * bindable rows, lets the user point a tile at a new image and later put back the value it had
 * before, and checks and requests signed licence keys. Start11Service turns a snapshot of registry
 * string values into Start11Item rows. Before its first overwrite of a tile, it records that
 * tile's value in a JSON file, and it removes that record on restore. LicenseService verifies a
 * key's ECDsa signature and matches its payload against LicenseRequestService.MachineId, the same
 * id a licence request sends. UseTestContext redirects the registry key and data folder for every
 * later call.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net.Mail;
using System.Windows;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using System.Windows.Media;
using MediaColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;

namespace IconChanger2026
{
    /// <summary>
    /// One shown entry; setting Icon raises PropertyChanged so a bound image refreshes, while
    /// changes to IconPath raise no notification.
    /// </summary>
    public sealed class Start11Item : INotifyPropertyChanged
    {
        private ImageSource? _icon;

        /// <summary>
        /// BuildItems forms this as group id, a backslash, then TileKey, so one target listed in
        /// two groups still gets two distinct ids.
        /// </summary>
        public required string Id { get; init; }
        public required string GroupId { get; init; }
        public required string GroupName { get; init; }
        public required string Target { get; init; }
        public required string TileKey { get; init; }
        public required string Name { get; init; }
        public string IconPath { get; set; } = string.Empty;

        public ImageSource? Icon
        {
            get => _icon;
            set { _icon = value; Notify(); }
        }

        /// <summary>
        /// GroupName "Tools" with Target "C:\x\a.lnk" gives "Tools · C:\x\a.lnk".
        /// </summary>
        public string Detail => GroupName + " · " + Target;
        public string DropHint { get; private set; } = "PNG oder Bild hier ablegen";
        public string ResetLabel { get; private set; } = "Original";
        public string ResetToolTip { get; private set; } = "Die vor der ersten IconChanger-Änderung vorhandene Start11-Zuordnung wiederherstellen.";

        /// <summary>
        /// The setters are private and raise nothing themselves, so each of the three texts is
        /// notified by name after the swap.
        /// </summary>
        public void SetLanguage(bool english)
        {
            DropHint = english ? "Drop PNG or image here" : "PNG oder Bild hier ablegen";
            ResetLabel = english ? "Original" : "Original";
            ResetToolTip = english
                ? "Restore the Start11 assignment that existed before the first IconChanger change."
                : "Die vor der ersten IconChanger-Änderung vorhandene Start11-Zuordnung wiederherstellen.";
            Notify(nameof(DropHint));
            Notify(nameof(ResetLabel));
            Notify(nameof(ResetToolTip));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Existed false means the value was absent before the first Apply, so Restore deletes it
    /// instead of writing Value.
    /// </summary>
    internal sealed record Start11SavedValue(string TileKey, bool Existed, string Value, DateTime SavedUtc);

    internal static class Start11Service
    {
        /// <summary>
        /// Both stay null unless UseTestContext sets them; the properties then fall back to the
        /// real user key and the app data folder.
        /// </summary>
        private static string? _keyPath, _dataRoot;
        private static string KeyPath => _keyPath ?? @"Software\Stardock\Start8\Start8.ini";
        private static string DataRoot => _dataRoot ?? Path.Combine(AppPaths.Root, "Start11");
        private static string SavedPath => Path.Combine(DataRoot, "originals.json");
        private static string TilesPath => KeyPath + @"\Start8\CustomTiles";

        public static void UseTestContext(string keyPath, string dataRoot) => (_keyPath, _dataRoot) = (keyPath, dataRoot);

        public static List<Start11Item> LoadItems() => BuildItems(ReadSnapshot());

        /// <summary>
        /// Builds rows from a file written by CreateFullBackup without reading the registry; a null
        /// load result gives an empty list.
        /// </summary>
        public static List<Start11Item> LoadBackup(string path) => BuildItems(JsonFile.Load<Dictionary<string, Dictionary<string, string>>>(path) ?? []);

        public static string CreateFullBackup()
        {
            // The UTC timestamp has one-second resolution, so two backups in the same second get
            // the same file name.
            var path = Path.Combine(DataRoot, $"backup-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json");
            JsonFile.Save(path, ReadSnapshot());
            return path;
        }

        /// <summary>
        /// Relative key path (Groups11, GroupContents11\id, Start8\CustomTiles) to its string values.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> ReadSnapshot()
        {
            var snapshot = new Dictionary<string, Dictionary<string, string>>();
            using var root = Registry.CurrentUser.OpenSubKey(KeyPath);
            if (root is null) return snapshot;
            using var contents = root.OpenSubKey("GroupContents11");
            // The order is Groups11, then one GroupContents11 subkey per child, then CustomTiles;
            // a missing GroupContents11 key adds no child paths.
            string[] paths = ["Groups11", .. contents?.GetSubKeyNames().Select(x => @"GroupContents11\" + x) ?? [], @"Start8\CustomTiles"];
            foreach (var path in paths)
            {
                using var key = root.OpenSubKey(path);
                // Absent subkeys are left out rather than stored empty; BuildItems reads both
                // cases alike through GetValueOrDefault.
                if (key is null) continue;
                var values = new Dictionary<string, string>();
                snapshot[path] = values;
                // Only string values are kept, and DoNotExpandEnvironmentNames keeps expandable
                // strings as stored, with %VAR% text not filled in.
                foreach (var name in key.GetValueNames())
                    if (key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string value) values[name] = value;
            }
            return snapshot;
        }

        private static List<Start11Item> BuildItems(Dictionary<string, Dictionary<string, string>> snapshot)
        {
            var tiles = snapshot.GetValueOrDefault(@"Start8\CustomTiles") ?? [];
            var items = new List<Start11Item>();
            foreach (var group in (snapshot.GetValueOrDefault("Groups11") ?? []).Values)
            {
                // A group value is id|name|...|last field: the id picks its contents key and the
                // fields between first and last become the name, so "7|Work|Tools|x" gives
                // "Work|Tools"; fewer than three fields skips the group.
                var parts = group.Split('|');
                if (parts.Length < 3) continue;
                foreach (var entry in (snapshot.GetValueOrDefault(@"GroupContents11\" + parts[0]) ?? []).Values)
                {
                    // Only the text before the first | is the target; backslashes become
                    // underscores to form the CustomTiles value name, so "C:\Apps\a.lnk" gives
                    // "C:_Apps_a.lnk".
                    var target = entry.Split('|')[0];
                    var tileKey = target.Replace('\\', '_');
                    items.Add(new Start11Item
                    {
                        Id = parts[0] + "\\" + tileKey, GroupId = parts[0], GroupName = string.Join('|', parts[1..^1]), Target = target, TileKey = tileKey,
                        Name = Path.GetFileNameWithoutExtension(target), IconPath = tiles.GetValueOrDefault(tileKey) ?? string.Empty
                    });
                }
            }
            return items;
        }

        /// <summary>
        /// Converts a non-PNG image to PNG first; returns the path set.
        /// </summary>
        public static string Apply(Start11Item item, string image)
        {
            // A non-PNG image becomes a PNG named after the first 16 hex digits of its content's
            // SHA-256, so reusing an image maps to the same file and an existing one is not
            // rewritten.
            if (!Path.GetExtension(image).Equals(".png", StringComparison.OrdinalIgnoreCase))
            {
                var png = Path.Combine(DataRoot, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(image)))[..16] + ".png");
                if (!File.Exists(png))
                {
                    Directory.CreateDirectory(DataRoot);
                    // Only .ico files go through Icon with a 256-pixel size request; every other
                    // extension is decoded by Bitmap.
                    using var icon = Path.GetExtension(image).Equals(".ico", StringComparison.OrdinalIgnoreCase) ? new Icon(image, 256, 256) : null;
                    using var bitmap = icon?.ToBitmap() ?? new Bitmap(image);
                    bitmap.Save(png, ImageFormat.Png);
                }
                image = png;
            }
            var saved = JsonFile.Load<List<Start11SavedValue>>(SavedPath) ?? [];
            using var tiles = Registry.CurrentUser.CreateSubKey(TilesPath, true);
            // The old value is captured only on the first Apply for a tile and saved before the
            // registry write, so later Applies keep pointing Restore at the pre-change value.
            if (!saved.Any(x => x.TileKey == item.TileKey))
            {
                var old = tiles.GetValue(item.TileKey, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                // A value that exists but is not a string is recorded as existing with an empty
                // Value.
                saved.Add(new(item.TileKey, old is not null, old as string ?? string.Empty, DateTime.UtcNow));
                JsonFile.Save(SavedPath, saved);
            }
            // Only IconPath is updated here; Icon is left as it was.
            tiles.SetValue(item.TileKey, image, RegistryValueKind.String);
            item.IconPath = image;
            return image;
        }

        /// <summary>
        /// False when no record exists for the tile; after a restore the record is gone, so the
        /// next Apply captures the current value afresh.
        /// </summary>
        public static bool Restore(Start11Item item)
        {
            var saved = JsonFile.Load<List<Start11SavedValue>>(SavedPath) ?? [];
            var entry = saved.Find(x => x.TileKey == item.TileKey);
            if (entry is null) return false;
            using (var tiles = Registry.CurrentUser.CreateSubKey(TilesPath, true))
            {
                // DeleteValue with false does not throw when the value is already absent.
                if (entry.Existed) tiles.SetValue(item.TileKey, entry.Value, RegistryValueKind.String);
                else tiles.DeleteValue(item.TileKey, false);
            }
            saved.Remove(entry);
            JsonFile.Save(SavedPath, saved);
            // Becomes empty when the tile had no value before the first Apply.
            item.IconPath = entry.Value;
            return true;
        }
    }

    /// <summary>
    /// Checks Ultra licence keys: base64 of the licence JSON, ".", base64 of an ECDsa P-256/SHA-256
    /// signature over those bytes. Only the public key is in the program; the private half was
    /// not kept.
    /// </summary>
    internal static class LicenseService
    {
        private const string Product = "IconChanger2026";
        private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE6gIwVyeaOzmLMyc/etTI+/yfs+khb6UKLVtjdtjcJpjZRpJNDXx8m+p9lmq6i79mUQnoAHn4lUW5dumRsC3Yvg==";

        private static string KeyFile => Path.Combine(AppPaths.Root, "license.key");

        /// <summary>
        /// The licence that the last Load or Activate found valid, or null.
        /// </summary>
        public static UltraLicense? Current { get; private set; }

        public static bool Load()
        {
            UltraLicense? license = null;
            // license stays null unless Validate succeeds, so a missing or invalid file also
            // clears Current.
            var valid = File.Exists(KeyFile) && Validate(File.ReadAllText(KeyFile), out license);
            Current = license;
            return valid;
        }

        /// <summary>
        /// Stores the key only when it is valid.
        /// </summary>
        public static bool Activate(string key)
        {
            if (!Validate(key, out var license)) return false;
            Directory.CreateDirectory(AppPaths.Root);
            // The trimmed key is stored; Validate trims as well, so surrounding whitespace never
            // matters.
            File.WriteAllText(KeyFile, key.Trim());
            Current = license;
            return true;
        }

        /// <summary>
        /// Any malformed key is false; a valid one is for this product and this machine.
        /// </summary>
        public static bool Validate(string key, [NotNullWhen(true)] out UltraLicense? license)
        {
            license = null;
            try
            {
                // Base64 never contains a dot, so a well-formed key splits into exactly two parts.
                var parts = key.Trim().Split('.');
                if (parts.Length != 2) return false;
                var payload = Convert.FromBase64String(parts[0]);
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
                // The signature is checked over the raw payload bytes before any JSON is parsed,
                // and VerifyData expects the fixed-size r-then-s signature layout.
                if (!ecdsa.VerifyData(payload, Convert.FromBase64String(parts[1]), HashAlgorithmName.SHA256)) return false;
                var candidate = JsonSerializer.Deserialize<UltraLicense>(payload);
                // A null candidate makes the product comparison fail, so it returns false without
                // reading MachineId.
                if (candidate?.Product != Product || candidate.MachineId != LicenseRequestService.MachineId) return false;
                license = candidate;
                return true;
            }
            catch
            {
                // Bad base64, a bad signature length or invalid JSON all end here as false.
                return false;
            }
        }
    }

    /// <summary>
    /// Writes a licence request and a mail with it to the licence address.
    /// </summary>
    internal static class LicenseRequestService
    {
        /// <summary>
        /// A placeholder under a reserved domain: no licence address is known to this program.
        /// </summary>
        private const string LicenseAddress = "lizenz@iconchanger2026.example";

        /// <summary>
        /// A hash of the machine name.
        /// </summary>
        public static string MachineId => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName)))[..32];

        /// <summary>
        /// A malformed e-mail address throws FormatException before anything is written.
        /// </summary>
        public static (string MailFile, string RequestFile) Create(string customer, string email, bool english, bool open, string directory)
        {
            var sender = new MailAddress(email, customer);
            var requestFile = Path.Combine(directory, "license-request.json");
            // MachineId here is the value that Validate later compares, so a licence issued for
            // this request matches only this machine.
            JsonFile.Save(requestFile, new { Product = "IconChanger2026", Customer = customer, Email = sender.Address, MachineId, CreatedUtc = DateTime.UtcNow });
            // The mail is written to a pickup folder of its own, so the one file there is it.
            var pickup = Directory.CreateDirectory(Path.Combine(directory, Guid.NewGuid().ToString("N")));
            using (var message = new MailMessage(sender, new MailAddress(LicenseAddress)))
            using (var smtp = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = pickup.FullName })
            {
                message.Subject = english ? "License request IconChanger 2026 Ultra" : "Lizenzanfrage IconChanger 2026 Ultra";
                message.Body = english ? "Please issue an Ultra license for the attached request." : "Bitte stellen Sie für die angehängte Anfrage eine Ultra-Lizenz aus.";
                // Opens as an unsent draft in the mail program.
                message.Headers.Add("X-Unsent", "1");
                // The request JSON written above travels as the attachment.
                message.Attachments.Add(new Attachment(requestFile));
                smtp.Send(message);
            }
            var mailFile = Path.Combine(directory, "license-request.eml");
            // Single throws unless the pickup folder holds exactly one file; Move overwrites an
            // earlier license-request.eml.
            File.Move(pickup.GetFiles().Single().FullName, mailFile, true);
            // The folder is empty after the move, so a plain Delete suffices.
            pickup.Delete();
            // UseShellExecute opens the .eml with whatever program the system associates with it.
            if (open) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(mailFile) { UseShellExecute = true });
            return (mailFile, requestFile);
        }
    }
}
