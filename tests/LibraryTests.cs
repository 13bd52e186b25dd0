/*
 * Checks the device library that stores imported CMSIS packs on disk and the pack catalog that
 * resolves a chip name to its stored pack. Each test starts from its own empty folder, imports
 * packs built by Files.Pack, and then reads back sources and chips. Some checks reopen the same
 * folder with a new DeviceLibrary to show that the state is kept on disk rather than in the
 * instance. The last test seeds a bundled pack as built-in and shows how an external pack with the
 * same name shadows it until the external one is removed.
 */
using Alrero.Offline.Host.Packaging;
using Alrero.Offline.Host.Services;

namespace Alrero.Tests;

public class LibraryTests
{
    /// <summary>
    /// Each call makes a new, uniquely named temp folder, so no two libraries in these tests share
    /// stored packs.
    /// </summary>
    private static string NewDirectory() => Directory.CreateTempSubdirectory("alrero-library-").FullName;

    [Fact]
    public void Imported_pack_lists_its_chips_and_source_and_stays_after_a_restart()
    {
        var directory = NewDirectory();
        var result = new DeviceLibrary(directory).ImportExternal(Files.Pack("TST32_DFP", "TST32F103C8", "TST32F103CB"), "tst.pack");
        // The source id joins the "external:" prefix, the pack's vendor "Test" and its name.
        // Replaced is false because nothing with that id was stored before.
        Assert.Equal(("external:Test.TST32_DFP", 2, false), (result.SourceId, result.DeviceCount, result.Replaced));
        // A second instance over the same folder sees only what the first one wrote to disk.
        var reopened = new DeviceLibrary(directory);
        Assert.Equal(["TST32F103C8", "TST32F103CB"], reopened.ListDevices().Select(d => d.Name));
        Assert.Equal([new DeviceLibrarySource("external:Test.TST32_DFP", "Test TST32_DFP", "external", 2)], reopened.ListSources(true));
        // Memories and algorithms are inherited from the family and sub-family.
        var chip = reopened.ReadSource(result.SourceId).Devices[0];
        Assert.Equal(["IRAM1", "IROM1"], chip.Memories.Select(m => m.Name));
        // The pack lists the first algorithm as "Flash\TST32_64.FLM" with a backslash, so the
        // stored path comes back with the separator turned into "/".
        Assert.Equal(["Flash/TST32_64.FLM", "Flash/TST32_OPT.FLM"], chip.Algorithms.Select(a => a.Path));
        // Importing a pack with the same vendor and name again reports Replaced. The device count
        // then drops to one, so the old chips are dropped rather than merged.
        Assert.True(reopened.ImportExternal(Files.Pack("TST32_DFP", "TST32F103C8"), "again.pack").Replaced);
        Assert.Single(reopened.ListDevices());
    }

    [Fact]
    public void A_file_that_is_not_a_pack_or_has_no_chip_is_refused_and_nothing_is_stored()
    {
        var library = new DeviceLibrary(NewDirectory());
        // Plain text is not a readable pack. The error message has to name the file so the user
        // can tell which import failed.
        var text = Assert.Throws<InvalidDataException>(() => library.ImportExternal("not a pack"u8.ToArray(), "fake.pack"));
        Assert.Contains("fake.pack", text.Message);
        // A valid pack whose family lists no device is refused as well.
        Assert.Throws<InvalidDataException>(() => library.ImportExternal(Files.Pack("EMPTY_DFP"), "empty.pack"));
        Assert.Empty(library.ListSources(true));
        Assert.Empty(library.ListDevices());
    }

    [Fact]
    public void Bundled_pack_is_seeded_as_builtin_and_an_external_source_wins_until_removed()
    {
        var directory = NewDirectory();
        // SeedBuiltinLibrary reads packs from a "Packs" folder next to the test binaries, so one
        // is written there and removed in finally. Later tests therefore never see it.
        var bundled = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Packs")).FullName;
        File.WriteAllBytes(Path.Combine(bundled, "bundled.pack"), Files.Pack("TST32_DFP", "TST32F103C8"));
        // Passing a Type makes Ui.Call invoke the private static method with no instance.
        try { Ui.Call(typeof(Alrero.Offline.Desktop.MainWindow), "SeedBuiltinLibrary", directory); }
        finally { Directory.Delete(bundled, true); }
        var library = new DeviceLibrary(directory);
        var catalog = new PackCatalog(library);
        Assert.Equal("builtin:Test.TST32_DFP", library.ListDevices().Single().SourceId);
        var external = library.ImportExternal(Files.Pack("TST32_DFP", "TST32F103C8", "TST32F103CB"), "newer.pack");
        // After the external import, both chips, including the C8 that the built-in pack also has,
        // report the external source.
        Assert.All(library.ListDevices(), d => Assert.Equal(external.SourceId, d.SourceId));
        // ResolvePack matches the chip name case-insensitively here, and the result names the
        // external source.
        Assert.Contains("external", catalog.ResolvePack("tst32f103c8"));
        Assert.Throws<InvalidOperationException>(() => library.RemoveExternal("builtin:Test.TST32_DFP"));
        library.RemoveExternal(external.SourceId);
        // With the external source gone, the built-in C8 shows again. CB existed only in the
        // external pack, so resolving it fails below.
        Assert.Equal(new DeviceLibraryDevice("TST32F103C8", "builtin:Test.TST32_DFP", "Test TST32_DFP"), library.ListDevices().Single());
        Assert.Contains("builtin", catalog.ResolvePack("TST32F103C8"));
        Assert.Throws<InvalidOperationException>(() => catalog.ResolvePack("TST32F103CB"));
    }
}
