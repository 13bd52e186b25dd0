/*
 * Flashes a HEX file into a target chip through a CMSIS-DAP probe. FlashAsync reads the HEX and
 * builds the chip's flash algorithm from its pack. It clips the data to the algorithm's flash
 * range and folds it into whole pages filled with the erased value. With a probe session open, it
 * connects, loads the algorithm, erases the chip or only the touched sectors, and programs pages
 * in address order. It can then read each page back and reset, reporting progress from 0 to 100.
 */
using System.Diagnostics;
using Alrero.Offline.Host.Packaging;
using Alrero.Offline.Host.Services;
using Alrero.Offline.Host.Support;
using NetOcd.Probes.CmsisDap;

namespace Alrero.Offline.Host.Services.Online;

public sealed record ProbeView(string UniqueId, string Product, string UsbLocation);
public sealed record TargetStatusView(bool Present, string Message);
public sealed record FlashProgress(double Percent, string Stage);
public sealed record FlashResultView(string Target, string Firmware, string Probe, int Bytes, int ErasedSectors, bool ChipErased, bool Verified, bool Reset, double Seconds);

public sealed record FlashRequest
{
    public string Target { get; init; } = "";
    public string ProbeUid { get; init; } = "";
    public uint Frequency { get; init; }
    public string FirmwarePath { get; init; } = "";
    public string FirmwareName { get; init; } = "";
    public string EraseMode { get; init; } = "auto";
    public bool CompatibilityMode { get; init; }
    public bool Verify { get; init; }
    public bool ResetAfterFlash { get; init; }
    public bool Automatic { get; init; }

    /// <summary>The message to show, or null when the request can start.</summary>
    public string? Validate()
    {
        if (string.IsNullOrWhiteSpace(FirmwarePath)) return "请选择在线烧录的 HEX 文件。";
        // Opening and disposing the file shows it exists and can be read at this moment.
        try { using var _ = File.OpenRead(FirmwarePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return "无法读取 HEX 文件：" + ex.Message; }
        if (string.IsNullOrWhiteSpace(Target)) return "请选择目标芯片。";
        if (string.IsNullOrWhiteSpace(ProbeUid)) return "请选择调试器。";
        if (Frequency == 0) return "SWD 频率必须大于 0。";
        return EraseMode is "auto" or "sector" or "chip" ? null : $"擦除方式“{EraseMode}”无效。";
    }
}

public interface INetOcdService
{
    IReadOnlyList<ProbeView> ListProbes();
    Task<TargetStatusView> GetTargetStatusAsync(FlashRequest request, string packPath, TimeSpan timeout, CancellationToken cancellationToken);
    Task<FlashResultView> FlashAsync(FlashRequest request, string packPath, IProgress<FlashProgress>? progress, CancellationToken cancellationToken);
}

/// <summary>Online programming through a CMSIS-DAP v2 probe with the chip pack's flash algorithm.</summary>
public sealed class NetOcdService : INetOcdService
{
    public IReadOnlyList<ProbeView> ListProbes()
        => CmsisDapProbe.Enumerate().Select(p => new ProbeView(p.SerialNumber, p.Product, p.UsbLocation)).ToArray();

    public async Task<TargetStatusView> GetTargetStatusAsync(FlashRequest request, string packPath, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Probe calls are synchronous, so they run on the thread pool; the session is disposed
        // when the lambda returns.
        var probe = Task.Run(() =>
        {
            using var session = CmsisDapProbe.Open(request.ProbeUid);
            // An IOException from Connect becomes a not-present status carrying its message,
            // instead of a failure.
            try { return new TargetStatusView(true, $"IDCODE 0x{session.Connect(request.Frequency, request.CompatibilityMode):X8}"); }
            catch (IOException ex) { return new TargetStatusView(false, ex.Message); }
        }, cancellationToken);
        // Once the timeout passes, WaitAsync throws TimeoutException to the caller.
        return await probe.WaitAsync(timeout, cancellationToken);
    }

    public Task<FlashResultView> FlashAsync(FlashRequest request, string packPath, IProgress<FlashProgress>? progress, CancellationToken cancellationToken) => Task.Run(async () =>
    {
        var watch = Stopwatch.StartNew();
        var hex = await FirmwareFileReader.ReadHexAsync(request.FirmwarePath, 256L * 1024 * 1024, cancellationToken);
        var algorithm = CmsisPackAlgorithmBuilder.Build(CmsisPack.Load(packPath), request.Target, 100);
        var (segments, skipped) = SlotImageService.Clip(IntelHex.Parse(hex, request.FirmwareName), algorithm.FlashStart, algorithm.FlashStart + algorithm.FlashSize);
        // A single byte outside the flash range fails the whole request, as does a HEX with
        // nothing inside it.
        if (segments.Count == 0 || skipped > 0)
            throw new InvalidDataException($"HEX 有 {skipped} 字节不在 {algorithm.Device} 的 Flash（0x{algorithm.FlashStart:X8}，{algorithm.FlashSize} 字节）内。");
        // Page images, gaps filled with the erased value, in address order.
        var pages = new SortedDictionary<uint, byte[]>();
        foreach (var segment in segments)
            for (var address = segment.Address; address < segment.End; address++)
            {
                // Rounds down to a page boundary measured from FlashStart: with a start of
                // 0x08000000 and 0x400-byte pages, address 0x08000C10 falls in page 0x08000C00.
                var page = address - (address - algorithm.FlashStart) % algorithm.PageSize;
                // A new page starts as EmptyValue bytes, so addresses the HEX leaves out are
                // programmed with the erased value.
                if (!pages.TryGetValue(page, out var data)) pages[page] = data = Enumerable.Repeat(algorithm.EmptyValue, (int)algorithm.PageSize).ToArray();
                data[address - page] = segment.Data[address - segment.Address];
            }
        using var session = CmsisDapProbe.Open(request.ProbeUid);
        progress?.Report(new(0, "连接目标"));
        session.Connect(request.Frequency, request.CompatibilityMode);
        session.LoadFlashAlgorithm(algorithm.LoadAddress, algorithm.Code, new(algorithm.FlashStart, algorithm.FlashSize, algorithm.PageSize, algorithm.EmptyValue,
            algorithm.Sectors.Select(s => (s.Address, s.Size)).ToArray()));
        // A sector is chosen when any page overlaps it.
        var sectors = algorithm.Sectors.Where(s => pages.Keys.Any(p => p < s.Address + s.Size && p + algorithm.PageSize > s.Address)).ToArray();
        // Auto erases the whole chip once the data touches more than half of its sectors.
        var chip = request.EraseMode == "chip" || request.EraseMode == "auto" && algorithm.EraseChip != 0 && sectors.Length * 2 > algorithm.Sectors.Count;
        progress?.Report(new(5, "擦除"));
        if (chip) session.EraseChip();
        else
            foreach (var sector in sectors) { cancellationToken.ThrowIfCancellationRequested(); session.EraseSector(sector.Address); }
        var done = 0;
        foreach (var (address, data) in pages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            session.ProgramPage(address, data);
            // Programming spans 10 to 90 percent: with four pages it reports 30, 50, 70 and 90.
            progress?.Report(new(10 + 80.0 * ++done / pages.Count, "编程"));
        }
        if (request.Verify)
        {
            progress?.Report(new(90, "校验"));
            // Reading back runs after all pages are written and compares whole pages, padding
            // included.
            foreach (var (address, data) in pages)
                if (!session.ReadMemory(address, data.Length).AsSpan().SequenceEqual(data))
                    throw new IOException($"校验失败：0x{address:X8} 页读回数据与 HEX 不符。");
        }
        if (request.ResetAfterFlash) session.Reset();
        progress?.Report(new(100, "完成"));
        // Bytes counts HEX data only, not padding. After a chip erase the erased count is every
        // sector.
        return new FlashResultView(algorithm.Device, request.FirmwareName, request.ProbeUid, segments.Sum(s => s.Data.Length),
            chip ? algorithm.Sectors.Count : sectors.Length, chip, request.Verify, request.ResetAfterFlash, Math.Round(watch.Elapsed.TotalSeconds, 2));
    }, cancellationToken);
}
