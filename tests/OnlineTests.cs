/*
 * Covers online flashing: the NetOcd service that programs a target through a debug probe,
 * FlashRequest validation, and FlashJobManager jobs. One test drives MainWindow's online page
 * headlessly. Another calls NetOcdService directly against the probe with the CmsisDapProbe
 * serial. The job tests swap the service for Boards, which lets the test decide when a target is
 * present and whether a flash fails. Job results are read back through the events and snapshots
 * each job records.
 */
using Alrero.Offline.Host.Packaging;
using Alrero.Offline.Host.Services;
using Alrero.Offline.Host.Services.Online;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.Logging.Abstractions;

namespace Alrero.Tests;

public class OnlineTests
{
    private const string Chip = "TST32F103C8";

    /// <summary>
    /// Builds a new one-chip library, wraps it in a catalog, and resolves the chip's pack path that
    /// the service calls need.
    /// </summary>
    private static (PackCatalog Catalog, string Pack) Catalog()
    {
        var library = new DeviceLibrary(Directory.CreateTempSubdirectory("alrero-online-").FullName);
        library.ImportExternal(Files.Pack("TST32_DFP", Chip), "tst.pack");
        var catalog = new PackCatalog(library);
        return (catalog, catalog.ResolvePack(Chip));
    }

    /// <summary>
    /// The default request is valid: it names the test chip and the probe's serial, runs at 2 MHz,
    /// erases automatically, verifies and resets. The flag chooses an automatic job, one that keeps
    /// waiting for boards.
    /// </summary>
    private static FlashRequest Request(string hex, bool automatic = false) => new()
    {
        Target = Chip, ProbeUid = NetOcd.Probes.CmsisDap.CmsisDapProbe.Serial, Frequency = 2_000_000, FirmwarePath = hex,
        FirmwareName = Path.GetFileName(hex), EraseMode = "auto", Verify = true, ResetAfterFlash = true, Automatic = automatic
    };

    [AvaloniaFact]
    public async Task Single_flash_through_the_window_programs_and_verifies_the_target()
    {
        new DeviceLibrary(Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "Alrero Offline", "device-library"))
            .ImportExternal(Files.Pack("TST32_DFP", Chip), "tst.pack");
        // The online page needs no programmer, so the window opens without waiting for one.
        var window = await Ui.OpenAsync(connected: false);
        Ui.Call(window, "ShowPage", 1);
        await Ui.RunAsync(window, () => Ui.Call(window, "RequestProbeRefresh"));
        Assert.Equal("● NetOcd CMSIS-DAP v2 (simulated)", Ui.Get<TextBlock>(window, "_connection").Text);
        var picker = Ui.Get<AutoCompleteBox>(window, "_device");
        picker.SelectedItem = picker.ItemsSource!.Cast<object>().First(o => o.ToString()!.StartsWith(Chip));
        // Starting with no HEX path only logs a prompt, and nothing is flashed.
        await Ui.RunAsync(window, () => Ui.Call(window, "StartOnline", false));
        Assert.Contains("请选择在线烧录的 HEX 文件。", Ui.Log(window));
        Ui.Set(window, "_onlinePath", Files.Temp("online.hex", Files.Hex(0x0800_0100, Files.Bytes(5000, 9))));
        await Ui.RunAsync(window, () => Ui.Call(window, "StartOnline", false));
        Assert.Contains("在线烧录完成", Ui.Log(window));
        // Lines logged from the job's thread are posted, and may land just after the operation ends.
        await Ui.Until(() => Ui.Log(window).Contains("烧录成功：TST32F103C8 / online.hex，5000 字节，擦除 2 个扇区，校验通过，已复位"), "no success line");
        await Ui.CloseAsync(window);
    }

    [Fact]
    public async Task Service_erases_programs_and_reads_back_the_target_and_notices_a_detached_one()
    {
        var (_, pack) = Catalog();
        var service = new NetOcdService();
        var result = await service.FlashAsync(Request(Files.Temp("full.hex", Files.Hex(0x0800_0000, Files.Bytes(40_000, 4)))), pack, null, CancellationToken.None);
        // In auto mode, this 40,000-byte image erases the whole chip.
        Assert.True(result.ChipErased);
        // A second image over the first needs its sectors erased, or verification would fail.
        var again = await service.FlashAsync(Request(Files.Temp("part.hex", Files.Hex(0x0800_1000, Files.Bytes(100, 77)))) with { EraseMode = "sector" }, pack, null, CancellationToken.None);
        // 100 bytes at 0x08001000 fall inside the single 4 KiB sector at that address.
        Assert.Equal((1, true), (again.ErasedSectors, again.Verified));
        // RAM at 0x20000000 is not in any flash range of the pack, so the image is refused.
        var outside = await Assert.ThrowsAsync<InvalidDataException>(() => service.FlashAsync(Request(Files.Temp("ram.hex", Files.Hex(0x2000_0000, new byte[16]))), pack, null, CancellationToken.None));
        Assert.Contains("不在", outside.Message);
        // Creating the file at TestApp.Detached, the path published through
        // NETOCD_STANDIN_DETACHED, makes the probe report no target.
        File.WriteAllText(TestApp.Detached, "");
        try
        {
            Assert.False((await service.GetTargetStatusAsync(Request("x.hex"), pack, TimeSpan.FromSeconds(2), CancellationToken.None)).Present);
            await Assert.ThrowsAsync<IOException>(() => service.FlashAsync(Request(Files.Temp("full.hex", Files.Hex(0x0800_0000, [1]))), pack, null, CancellationToken.None));
        }
        finally { File.Delete(TestApp.Detached); }
    }

    [Fact]
    public void Request_validation_names_what_is_missing()
    {
        var hex = Files.Temp("valid.hex", Files.Hex(0x0800_0000, [1]));
        Assert.Null(Request(hex).Validate());
        Assert.Contains("HEX", Request("").Validate());
        // A path that cannot be read is reported at validation, before any job starts.
        Assert.Contains("无法读取", Request(Path.Combine(TestApp.Root, "missing.hex")).Validate());
        Assert.Contains("芯片", (Request(hex) with { Target = "" }).Validate());
        Assert.Contains("调试器", (Request(hex) with { ProbeUid = "" }).Validate());
    }

    /// <summary>Boards come and go as the test says; each flash is counted.</summary>
    private sealed class Boards : INetOcdService
    {
        /// <summary>
        /// The test writes this field while the job's thread reads it, so it is volatile.
        /// </summary>
        public volatile bool Present;
        /// <summary>
        /// The count is raised with Interlocked because the job calls FlashAsync off the test's
        /// thread.
        /// </summary>
        public int Flashes;
        /// <summary>
        /// While set, every flash fails with this exception instead of returning a result.
        /// </summary>
        public Exception? Failure;
        public IReadOnlyList<ProbeView> ListProbes() => [];
        public Task<TargetStatusView> GetTargetStatusAsync(FlashRequest request, string packPath, TimeSpan timeout, CancellationToken cancellationToken)
            => Task.FromResult(new TargetStatusView(Present, ""));
        public Task<FlashResultView> FlashAsync(FlashRequest request, string packPath, IProgress<FlashProgress>? progress, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Flashes);
            // Each flash reports 50% once, so the job's progress events can be checked for it.
            progress?.Report(new(50, "编程"));
            return Failure is null ? Task.FromResult(new FlashResultView(Chip, "fw.hex", "P", 10, 1, false, true, true, 0)) : Task.FromException<FlashResultView>(Failure);
        }
    }

    /// <summary>
    /// Replays every event the job has recorded and returns the "message" field of those of one
    /// kind, in order.
    /// </summary>
    private static string[] Messages(FlashJob job, string kind)
        => job.EventsAfter(0).Where(e => e.Kind == kind).Select(e => System.Text.Json.JsonDocument.Parse(e.Json).RootElement.GetProperty("message").GetString()!).ToArray();

    [Fact]
    public async Task Automatic_job_waits_for_each_board_programs_it_and_ends_when_cancelled()
    {
        var boards = new Boards();
        var manager = new FlashJobManager(boards, Catalog().Catalog, NullLogger<FlashJobManager>.Instance);
        var job = manager.Start(Request("fw.hex", automatic: true));
        await Ui.Until(() => Messages(job, "hint").Contains("等待目标板接入…"), "no wait hint");
        // A second job cannot start while the automatic one is still running.
        Assert.Throws<InvalidOperationException>(() => manager.Start(Request("fw.hex")));
        boards.Present = true;
        await Ui.Until(() => boards.Flashes == 1 && Messages(job, "hint").Any(h => h.Contains("第 1 块烧录完成")), "first board");
        // The board stays present for another 400 ms, and the flash count must not rise, so a
        // board is programmed once per connection.
        await Task.Delay(400);
        Assert.Equal(1, boards.Flashes);
        // The board is removed long enough to be noticed before the next one is connected.
        boards.Present = false;
        await Task.Delay(400);
        boards.Failure = new IOException("SWD fault");
        boards.Present = true;
        // The failure is logged with the board's running number, and the job carries on waiting.
        await Ui.Until(() => Messages(job, "log").Contains("第 2 块烧录失败：SWD fault"), "second board failure");
        job.Cancel();
        await Ui.Until(() => job.IsFinished, "job did not end");
        // A cancelled job ends with status "cancelled" and no error text.
        Assert.Equal(new JobSnapshot("cancelled", null), job.Snapshot());
        Assert.Contains(job.EventsAfter(0), e => e.Kind == "progress" && e.Json.Contains("\"percent\":50"));
    }

    [Fact]
    public async Task Single_job_ends_in_error_for_a_failed_flash_or_an_unknown_chip()
    {
        var boards = new Boards { Present = true, Failure = new IOException("verify failed") };
        var manager = new FlashJobManager(boards, Catalog().Catalog, NullLogger<FlashJobManager>.Instance);
        var job = manager.Start(Request("fw.hex"));
        await Ui.Until(() => job.IsFinished, "job did not end");
        // A single job that fails ends with status "error" and the exception's message as its
        // error.
        Assert.Equal(new JobSnapshot("error", "verify failed"), job.Snapshot());
        var unknown = manager.Start(Request("fw.hex") with { Target = "NOPE" });
        await Ui.Until(() => unknown.IsFinished, "job did not end");
        Assert.Contains("NOPE", unknown.Snapshot().Error);
        // The unknown chip fails before any flash is attempted, so the count stays at the one from
        // the first job.
        Assert.Equal(1, boards.Flashes);
    }
}
