/*
 * Checks that license keys made of a base64 payload, a dot and a base64 signature are refused
 * unless the program's own key signed them. Also checks that license requests write their two
 * files and that a backup file turns into grouped items with tile keys.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace IconChanger2026.Tests;

public class LicenseTests : TestRoot
{
    [Fact]
    public void GarbageAndForeignSignedKeysAreRefusedAndNotStored()
    {
        Assert.False(LicenseService.Validate("garbage", out _));
        // One string has no dot and the other has two parts that are not base64, so neither can
        // pass.
        Assert.False(LicenseService.Validate("a.b", out _));
        // The payload is well formed and bound to this machine's id, so only the signature can
        // make it fail.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new UltraLicense("IconChanger2026", "1", "Test", LicenseRequestService.MachineId, DateTime.UtcNow));
        // A freshly generated P-256 key stands for any key other than the program's.
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var key = Convert.ToBase64String(payload) + "." + Convert.ToBase64String(foreign.SignData(payload, HashAlgorithmName.SHA256));
        Assert.False(LicenseService.Validate(key, out var license));
        Assert.Null(license);
        // Activate must refuse without writing license.key, so the following Load finds no
        // license.
        Assert.False(LicenseService.Activate(key));
        Assert.False(File.Exists(Path.Combine(Root, "license.key")));
        Assert.False(LicenseService.Load());
    }

    [Fact]
    public void RequestWritesBothFilesAndRefusesAMalformedAddress()
    {
        var (mailFile, requestFile) = LicenseRequestService.Create("Testkunde", "test@example.invalid", false, false, Path.Combine(Root, "request"));
        Assert.Contains(LicenseRequestService.MachineId, File.ReadAllText(requestFile));
        Assert.Contains("test@example.invalid", File.ReadAllText(mailFile));
        // A malformed address throws FormatException before the output folder is created, as the
        // next line checks.
        Assert.Throws<FormatException>(() => LicenseRequestService.Create("Testkunde", "no address", false, false, Path.Combine(Root, "bad")));
        Assert.False(Directory.Exists(Path.Combine(Root, "bad")));
    }

    [Fact]
    public void Start11BackupGivesItemsWithGroupNamesAndTileKeys()
    {
        var backup = Path.Combine(Root, "backup.json");
        // Group GRP1 is named Testgruppe and lists one .lnk path. The tile key is that path with
        // backslashes turned into underscores, and it maps to tile.png.
        File.WriteAllText(backup, """
            { "Groups11": { "0": "GRP1|Testgruppe|0" },
              "GroupContents11\\GRP1": { "0": "%APPDATA%\\Test\\Demo.lnk|-1|0|0" },
              "Start8\\CustomTiles": { "%APPDATA%_Test_Demo.lnk": "tile.png" } }
            """);
        var item = Assert.Single(Start11Service.LoadBackup(backup));
        // The single item takes its group name through GRP1 and its tile image through the tile
        // key.
        Assert.Equal(("Testgruppe", "%APPDATA%_Test_Demo.lnk", "tile.png"), (item.GroupName, item.TileKey, item.IconPath));
    }
}
