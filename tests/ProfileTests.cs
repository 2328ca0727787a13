/*
 * Tests profile packages: a zip holding profile.json, signature.bin and icons. ExportOne records
 * one icon in ProfileCatalog and exports it. Inspect must return that entry, and must refuse a
 * package whose manifest changed unsigned, a higher edition, or an unsafe entry path.
 * RewriteManifest edits a built zip, optionally re-signing through the private Sign method.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Xunit;

namespace IconChanger2026.Tests;

public class ProfileTests : TestRoot
{
    /// <summary>
    /// Uses a System target with a clsid-style id as the one entry that is recorded, exported and
    /// looked up in each test.
    /// </summary>
    private readonly IconTarget _target = new() { Id = "clsid:{TEST}", Kind = IconTargetKind.System, GermanName = "Test", EnglishName = "Test", Path = "{TEST}" };

    private string ExportOne()
    {
        var icon = Path.Combine(Root, "a.ico");
        File.WriteAllBytes(icon, [1, 2, 3]);
        // The three known bytes let the import test prove the icon came through unchanged.
        ProfileCatalog.Record(_target, icon);
        var zip = Path.Combine(Root, "profile.zip");
        ProfileService.Export(zip, "Test", "Roundtrip");
        return zip;
    }

    [Fact]
    public void ExportedProfileImportsItsEntryPreselected()
    {
        var (manifest, items) = ProfileService.Inspect(ExportOne(), [_target], [], [], true);
        var item = Assert.Single(items);
        Assert.Equal("Test", manifest.Name);
        Assert.True(item.IsSelected);
        // Assert.Same shows the item is matched to the supplied target instance itself.
        Assert.Same(_target, item.Target);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(item.IconPath));
    }

    [Fact]
    public void ChangedUnsafeAndHigherEditionPackagesAreRefused()
    {
        var zip = ExportOne();
        // Editing the manifest without re-signing must fail the signature check, whose message
        // contains "signatur".
        RewriteManifest(zip, json => json.Replace("Roundtrip", "Changed"), sign: false);
        Assert.Contains("signatur", Assert.Throws<InvalidDataException>(() => ProfileService.Inspect(zip, [_target], [], [], false)).Message);

        zip = ExportOne();
        // Re-signing lets the signature pass, so the refusal must come from the edition Hyper with
        // rank 4.
        RewriteManifest(zip, json => json.Replace("\"Ultra\"", "\"Hyper\"").Replace("\"EditionRank\": 3", "\"EditionRank\": 4"), sign: true);
        Assert.Contains("Hyper", Assert.Throws<InvalidDataException>(() => ProfileService.Inspect(zip, [_target], [], [], false)).Message);

        zip = ExportOne();
        // Only a traversal entry name is added; manifest and signature stay valid, so the path
        // check alone must refuse it.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update)) archive.CreateEntry("icons/../../evil.ico");
        Assert.Contains("Unsicherer Pfad", Assert.Throws<InvalidDataException>(() => ProfileService.Inspect(zip, [_target], [], [], false)).Message);
    }

    /// <summary>
    /// Changes profile.json; with sign, the package is signed again by the program's own method.
    /// </summary>
    private static void RewriteManifest(string zip, Func<string, string> change, bool sign)
    {
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Update);
        string json;
        using (var reader = new StreamReader(archive.GetEntry("profile.json")!.Open())) json = change(reader.ReadToEnd());
        var bytes = Encoding.UTF8.GetBytes(json);
        // Deleting and recreating the entry ensures no bytes of the old manifest remain.
        archive.GetEntry("profile.json")!.Delete();
        using (var stream = archive.CreateEntry("profile.json").Open()) stream.Write(bytes);
        if (!sign) return;
        // Signs exactly the new bytes with the program's private static Sign, so the signature
        // matches what Inspect reads.
        var signature = (byte[])typeof(ProfileService).GetMethod("Sign", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [bytes])!;
        archive.GetEntry("signature.bin")!.Delete();
        using (var stream = archive.CreateEntry("signature.bin").Open()) stream.Write(signature);
    }

    [Fact]
    public void AssignmentStoreRecordsLooksUpAndRemoves()
    {
        AssignmentStore.Record(_target, "icon.ico");
        Assert.Equal("icon.ico", AssignmentStore.GetIconPath(_target));
        // Recording through AssignmentStore also shows up in ProfileCatalog, with Kind stored as
        // the enum name "System".
        Assert.Contains(ProfileCatalog.All(), x => x.Id == _target.Id && x.Kind == "System");
        AssignmentStore.Remove(_target);
        Assert.False(AssignmentStore.Contains(_target));
    }
}
