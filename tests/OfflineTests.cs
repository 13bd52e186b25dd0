/*
 * Covers the offline side: building slot images from HEX files and request settings, writing them
 * into programmer pools, the Intel HEX reader, and the target script compiler. Most tests get a
 * fresh library holding one chip through Library() and a valid baseline request through Request().
 * Each check then changes one field with a `with` expression. The first test drives MainWindow
 * headlessly through the Ui helpers. The other tests call AlreroClient, SlotImageService, IntelHex
 * and TargetScriptCompiler directly.
 */
using System.Text;
using Alrero.Offline.Desktop;
using Alrero.Offline.Host.Core;
using Alrero.Offline.Host.Services;
using Alrero.Offline.Host.Support;
using Alrero.Offline.Host.Usb;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;

namespace Alrero.Tests;

public class OfflineTests
{
    private const string Chip = "TST32F103C8";

    /// <summary>
    /// Each call imports the one-chip test pack into a new temp folder and returns the source id
    /// that requests must name.
    /// </summary>
    private static (DeviceLibrary Library, string SourceId) Library()
    {
        var library = new DeviceLibrary(Directory.CreateTempSubdirectory("alrero-offline-").FullName);
        return (library, library.ImportExternal(Files.Pack("TST32_DFP", Chip), "tst.pack").SourceId);
    }

    /// <summary>
    /// Every setting is passed as text, and SlotImageService.Build checks the text itself (see
    /// Request_strings_are_checked_before_anything_is_built). Each firmware file uses its own
    /// length as the byte seed, so files of different lengths get different contents.
    /// </summary>
    private static SlotBuildRequest Request(string sourceId, params (string Name, uint Address, int Length)[] files) => new()
    {
        SourceId = sourceId, Device = Chip, FirmwareName = "demo", PowerMode = "2", Baudrate = "10000000", AllowedProgramCount = "",
        RamUsagePercent = "100", EraseMode = "Combined", VerifyMode = "crc32", StartAction = "connect", CompletionAction = "reset",
        SmartProgram = "False", SwdEncryption = "True",
        Firmware = files.Select(f => new FirmwareInput(f.Name, Files.Hex(f.Address, Files.Bytes(f.Length, f.Length)))).ToArray()
    };

    [AvaloniaFact]
    public async Task Inject_builds_the_image_and_writes_it_into_the_chosen_pool()
    {
        // The programmer is formatted into 64 KiB pools and then disconnected, so that the window
        // can make its own connection, which OpenAsync waits for.
        var client = new AlreroClient(new LibUsbAlreroTransport(new UsbTrafficLog(false, false)));
        await client.ConnectAsync();
        await client.FormatAsync(64 * 1024);
        await client.DisconnectAsync();
        // The window reads its library from this folder under the XDG_CONFIG_HOME that
        // TestApp.Isolate sets, so the chip has to be imported there first.
        var libraryDirectory = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "Alrero Offline", "device-library");
        new DeviceLibrary(libraryDirectory).ImportExternal(Files.Pack("TST32_DFP", Chip), "tst.pack");
        var window = await Ui.OpenAsync();
        var picker = Ui.Get<AutoCompleteBox>(window, "_device");
        picker.SelectedItem = picker.ItemsSource!.Cast<object>().First(o => o.ToString()!.StartsWith(Chip));
        // Slot index 1 is chosen through the window's own private handler, as a click would.
        Ui.Call(window, "SelectSlot", Ui.Get<IReadOnlyList<AlreroSlotInfo>>(window, "_deviceSlots")[1]);
        // The files hold 3000 bytes at 0x08000000 and 100 bytes at 0x08004000, which gives the
        // 3100 bytes in 2 segments that the log line expects.
        Ui.Set(window, "_firmwarePaths", new[] { Files.Temp("a.hex", Files.Hex(0x0800_0000, Files.Bytes(3000, 1))), Files.Temp("b.hex", Files.Hex(0x0800_4000, Files.Bytes(100, 2))) });
        Ui.Get<TextBox>(window, "_name").Text = "demo";
        await Ui.RunAsync(window, () => Ui.Call(window, "Inject"));
        Assert.Contains("镜像已生成：demo / TST32F103C8，3100 字节，2 段", Ui.Log(window));
        // The slot list is refreshed from the programmer after writing, so the firmware name shows
        // up in slot 1.
        Assert.Equal("demo", Ui.Get<IReadOnlyList<AlreroSlotInfo>>(window, "_deviceSlots")[1].FirmwareName);
        // A file card shows its details on every hover, not only until the pointer first leaves it.
        Ui.Call(window, "RefreshFirmwareCards");
        Dispatcher.UIThread.RunJobs();
        // Each card is a Grid whose first child is the button that carries the tooltip.
        var card = (Button)((Grid)Ui.Get<WrapPanel>(window, "_firmwareCards").Children[0]).Children[0];
        var details = (TextBlock)ToolTip.GetTip(card)!;
        card.BringIntoView();
        Dispatcher.UIThread.RunJobs();
        var inside = card.TranslatePoint(new Point(20, 20), window)!.Value;
        // The pointer moves in, out to a point off the card, and back in. Only the second entry
        // proves that the tooltip still opens.
        foreach (var point in new[] { inside, new Point(5, 5), inside }) { window.MouseMove(point); Dispatcher.UIThread.RunJobs(); }
        Assert.True(details.IsVisible);
        // The CRC16 text appears only after the hovered file has been inspected, which finishes
        // later, so the test polls for it.
        await Ui.Until(() => details.Text!.Contains("CRC16"), "the hovered file was not inspected");
        await Ui.CloseAsync(window);
    }

    [Fact]
    public async Task Programmed_pool_is_stored_counted_and_file_details_follow_the_layout()
    {
        var (library, source) = Library();
        var client = new AlreroClient(new LibUsbAlreroTransport(new UsbTrafficLog(false, false)));
        await client.ConnectAsync();
        await client.FormatAsync(64 * 1024);
        var config = await client.GetDeviceConfigAsync();
        // The image is built with the pool size that the programmer reports after formatting.
        var built = SlotImageService.Build(Request(source, ("fw.hex", 0x0800_0000, 2000)), config.TargetFirmwareMaxSize, library);
        var layout = await client.GetSlotLayoutAsync();
        var hex = Files.Temp("fw.hex", Files.Hex(0x0800_0000, Files.Bytes(2000, 3)));
        var details = await client.InspectFileAsync(layout.LayoutHash, hex);
        // FileLen is the size of the HEX file on disk. PadLen is 8192 for this 2000-byte payload.
        Assert.Equal((new FileInfo(hex).Length, 8192L), (details.FileLen, details.PadLen));
        var written = await client.ProgramSlotAsync(2, built.Result.Image, config);
        // Each write raises the slot's write count by one over the count in the config read before
        // it.
        Assert.Equal(("demo", config.WriteCount + 1), (written.FirmwareName, written.WriteCount));
        Assert.Equal(Checksums.Crc32(built.Result.Image), (await client.GetSlotLayoutAsync()).Slots[2].Crc32);
        // Programming changes the layout, so the hash read before the write is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.InspectFileAsync(layout.LayoutHash, hex));
        // An image one byte larger than the 64 KiB pool is refused before anything is sent.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.ProgramSlotAsync(0, new byte[64 * 1024 + 1], config));
        await client.DisconnectAsync();
    }

    [Fact]
    public void Image_keeps_flash_data_counts_the_rest_and_respects_the_pool_size()
    {
        var (library, source) = Library();
        // Flash is 0x08000000 to 0x0800FFFF. a.hex runs from 0x0800FFF0 to 0x0801000F, so 16 of
        // its bytes lie in flash and 16 lie past the end. Add b.hex's 16 bytes and the image keeps
        // 32 bytes in 2 segments and counts 16 as skipped.
        var built = SlotImageService.Build(Request(source, ("a.hex", 0x0800_FFF0, 32), ("b.hex", 0x0800_0000, 16)), 64 * 1024, library);
        Assert.Equal((32, 2, 16L), (built.Result.FirmwareSize, built.Result.SegmentCount, built.Result.SkippedSize));
        Assert.Equal("ALRI", Encoding.ASCII.GetString(built.Result.Image, 0, 4));
        // The firmware name sits in a zero-padded 32-byte field starting at offset 8 of the image.
        Assert.Equal("demo", Encoding.UTF8.GetString(built.Result.Image, 8, 32).TrimEnd('\0'));
        // With the header added, 4096 bytes of data no longer fit in a 4096-byte pool.
        var large = Assert.Throws<InvalidDataException>(() => SlotImageService.Build(Request(source, ("a.hex", 0x0800_0000, 4096)), 4096, library));
        Assert.Contains("超过单池容量", large.Message);
        // A file with no byte in flash is refused, whereas bytes outside flash in a file that also
        // has flash data are only counted.
        Assert.Throws<InvalidDataException>(() => SlotImageService.Build(Request(source, ("ram.hex", 0x2000_0000, 64)), 64 * 1024, library));
        // The first file covers 0x08000000 to 0x0800001F and the second starts at 0x08000010, so
        // 16 bytes are claimed twice.
        var overlap = Assert.Throws<InvalidDataException>(() => SlotImageService.Build(Request(source, ("a.hex", 0x0800_0000, 32), ("b.hex", 0x0800_0010, 32)), 64 * 1024, library));
        Assert.Contains("重叠", overlap.Message);
    }

    [Fact]
    public void Request_strings_are_checked_before_anything_is_built()
    {
        var (library, source) = Library();
        var request = Request(source, ("first-file.hex", 0x0800_0000, 16));
        string Fails(SlotBuildRequest r) => Assert.Throws<InvalidDataException>(() => SlotImageService.Build(r, 64 * 1024, library)).Message;
        // The message names 31 as the length limit, which leaves room for a terminating zero in
        // the 32-byte name field.
        Assert.Contains("31", Fails(request with { FirmwareName = new string('x', 40) }));
        Assert.Contains("abc", Fails(request with { Baudrate = "abc" }));
        Assert.Contains("RAM", Fails(request with { RamUsagePercent = "0" }));
        Assert.Contains("擦除方式", Fails(request with { EraseMode = "Fast" }));
        Assert.Contains("允许烧录次数", Fails(request with { AllowedProgramCount = "-1" }));
        // An empty name falls back to the first file's name without its extension.
        Assert.Equal("first-file", SlotImageService.Build(request with { FirmwareName = "" }, 64 * 1024, library).FirmwareName);
        // 20 KiB of RAM at 1 % cannot hold the algorithm, its page buffer and stack.
        Assert.Contains("RAM", Fails(request with { RamUsagePercent = "1" }));
    }

    [Fact]
    public void Intel_hex_reader_checks_records_and_follows_extended_addresses()
    {
        var segments = IntelHex.Parse(Files.Hex(0x0801_FFF8, Files.Bytes(16, 0)));
        Assert.Equal([(0x0801_FFF8u, 16)], segments.Select(s => (s.Address, s.Data.Length)));
        // A type 02 record sets a segment base of 0x5678 × 16 = 0x56780. The data record's offset
        // 0x0010 then places the byte at 0x56790.
        Assert.Equal(0x0005_6790u, IntelHex.Parse(":0200000256782E\n:0100100042AD\n:00000001FF\n"u8.ToArray()).Single().Address);
        string Fails(string text) => Assert.Throws<InvalidDataException>(() => IntelHex.Parse(Encoding.ASCII.GetBytes(text))).Message;
        Assert.Contains("第 1 行校验和", Fails(":0100000042BE\n:00000001FF\n"));
        Assert.Contains("第 2 行", Fails(":0100000042BD\nhello\n:00000001FF\n"));
        Assert.Contains("缺少结束记录", Fails(":0100000042BD\n"));
        // Two data records at offset 0 overlap, and the reader refuses them.
        Assert.Contains("重叠", Fails(":0100000042BD\n:0100000043BC\n:00000001FF\n"));
        // Record type 06 is not one the reader accepts.
        Assert.Contains("类型 06", Fails(":00000006FA\n:00000001FF\n"));
    }

    [Fact]
    public void Script_compiler_counts_instructions_reports_lines_and_limits_algorithms()
    {
        var (library, source) = Library();
        var pack = library.ReadSource(source);
        // Blank lines, "#" comments and "//" comments alone compile to no script at all, rather
        // than to an empty one.
        Assert.Null(TargetScriptCompiler.Compile("  # nothing\n\n// here", [], 5));
        // A "#" comment after an instruction on the same line is allowed and does not count.
        Assert.Equal(3, TargetScriptCompiler.Compile("write 0x40021000 0x1 # clock\ndelay 10\nwait 0x40021000 0x2 0x2", [], 5)!.InstructionCount);
        Assert.Contains("第 2 行", Assert.Throws<InvalidDataException>(() => TargetScriptCompiler.Compile("delay 1\nblink 0x1", [], 5)).Message);
        Assert.Contains("第 1 行", Assert.Throws<InvalidDataException>(() => TargetScriptCompiler.Compile("write 0x1", [], 5)).Message);
        var script = "flm TST32_OPT erase 0x1FFFF800\nflm TST32_OPT.FLM program 0x1FFFF800 0xA55A";
        var accesses = TargetScriptCompiler.FindFlmAccesses(script);
        // The access names come back exactly as written, with and without the .FLM extension, in
        // script order.
        Assert.Equal(["TST32_OPT", "TST32_OPT.FLM"], accesses);
        var algorithms = CmsisPackAlgorithmBuilder.BuildAuxiliaryAlgorithms(pack, Chip, accesses, 100);
        // The first algorithm built is the option-bytes one, so its flash start comes from the
        // TST32_OPT.FLM range.
        Assert.Equal(0x1FFF_F800u, algorithms[0].Algorithm.FlashStart);
        Assert.Equal(2, TargetScriptCompiler.Compile(script, algorithms, 5)!.InstructionCount);
        // With 1 as the third argument, this two-line script is refused.
        Assert.Contains("最多调用 1 个", Assert.Throws<InvalidDataException>(() => TargetScriptCompiler.Compile(script, algorithms, 1)).Message);
        // If the algorithms the script needs were never built, the flm lines fail to compile.
        Assert.Contains("未构建", Assert.Throws<InvalidDataException>(() => TargetScriptCompiler.Compile(script, [], 5)).Message);
    }
}
