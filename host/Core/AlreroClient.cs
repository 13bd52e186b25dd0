/*
 * Drives the programmer over one IAlreroTransport. Every device call goes through RequestAsync,
 * which sends one framed request and decodes one reply while holding a single-permit gate, so
 * callers on different tasks never interleave frames. Info and config reads feed the pool layout,
 * and a SHA-256 layout hash keeps file inspection from running against a device that has changed
 * since it was read. Slot programming streams 4096-byte chunks, then a commit request returns the
 * stored pool record and the write count. A device in bootloader mode is asked only for its info.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Alrero.Offline.Host.Support;

namespace Alrero.Offline.Host.Core;

/// <summary>
/// The programmer's request/reply protocol over one transport. Requests are serialised, so the
/// hover details of a HEX card can ask while an operation is idle without interleaving frames.
/// </summary>
public sealed partial class AlreroClient(IAlreroTransport transport)
{
    public const int ChunkSize = 4096;
    private const int TimeoutMs = 2000;
    /// <summary>
    /// With one permit, the whole write-then-read exchange is a single critical section; without it
    /// a concurrent caller could read another request's reply.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Incremented inside the gate before each request. A reply is accepted only if it carries the
    /// same sequence, so a late reply to an earlier request is rejected instead of being taken as
    /// this one's.
    /// </summary>
    private byte _sequence;

    public bool IsConnected => transport.IsConnected;
    public Task ConnectAsync(CancellationToken ct = default) => transport.ConnectAsync(ct);
    public Task DisconnectAsync() => transport.DisconnectAsync();
    public Task<bool> CheckConnectionAsync(CancellationToken ct = default) => transport.CheckConnectionAsync(ct);

    private async Task<byte[]> RequestAsync(byte service, byte[] arguments, CancellationToken ct = default, int timeoutMs = TimeoutMs)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (!transport.IsConnected) throw new IOException("设备未连接。");
            var sequence = ++_sequence;
            await transport.WriteAsync(new AlreroFrame(AlreroFrame.FrameMarker, 0, 0, sequence, [service, .. arguments]).Encode(), timeoutMs, ct);
            // Sized for a full 4096-byte chunk plus room for the frame header and reply fields;
            // one ReadAsync call is taken as the whole reply frame.
            var buffer = new byte[ChunkSize + 1024];
            var count = await transport.ReadAsync(buffer, timeoutMs, ct);
            var frame = AlreroFrame.Decode(buffer.AsSpan(0, count));
            var reply = frame.Payload;
            // The payload must hold status, the echoed service and the 16-bit length before any of
            // them is read, which also keeps the spans at 2 and 4 in bounds.
            if (frame.Sequence != sequence || reply.Length < 4 || reply[1] != service)
                throw new InvalidDataException($"设备应答与请求不符（服务 {service}）。");
            // The declared big-endian length is clipped to what arrived: a payload of 0, 3, 0x00,
            // 0x05 followed by ten bytes yields five bytes, while declaring 0x0100 with ten bytes
            // yields ten.
            var data = reply.AsSpan(4, Math.Min(BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(2)), reply.Length - 4)).ToArray();
            // A non-zero status turns the data into the error text; AlreroDeviceException is an
            // IOException.
            if (reply[0] != 0)
                throw new AlreroDeviceException($"设备拒绝请求（服务 {service}，状态 0x{reply[0]:X2}）：{Encoding.UTF8.GetString(data)}");
            return data;
        }
        finally { _gate.Release(); }
    }

    public async Task<AlreroDeviceInfo> RefreshDeviceInfoAsync(CancellationToken ct = default)
    {
        var text = Encoding.UTF8.GetString(await RequestAsync(AlreroService.Info, [], ct));
        // Mode is decided by this substring alone, case-insensitively; any other text counts as
        // application.
        var mode = text.Contains("Bootloader", StringComparison.OrdinalIgnoreCase) ? "bootloader" : "application";
        var nor = NorPattern().Match(text);
        // Without a "NOR flash: <digits>" match the size is reported as 0.
        return new(mode, nor.Success ? long.Parse(nor.Groups[1].Value) : 0, text);
    }

    public async Task<AlreroDeviceLayout> GetDeviceLayoutAsync(CancellationToken ct = default)
    {
        var info = await RefreshDeviceInfoAsync(ct);
        // A bootloader answers only service 1: it has no pools to read.
        if (info.Mode == "bootloader") return new(info, null, []);
        var config = await ReadConfigAsync(ct);
        // An unformatted device yields a null config and an empty slot list, not an exception.
        return new(info, config, config is null ? [] : await ReadSlotsAsync(config, ct));
    }

    public async Task<AlreroDeviceConfig> GetDeviceConfigAsync(CancellationToken ct = default)
        => await ReadConfigAsync(ct) ?? throw new InvalidOperationException("设备尚未格式化，请先在“设备格式化”页规划镜像池。");

    public async Task<AlreroSlotLayout> GetSlotLayoutAsync(CancellationToken ct = default)
    {
        var config = await GetDeviceConfigAsync(ct);
        var slots = await ReadSlotsAsync(config, ct);
        // The hash covers slot count, slot size, write count and each slot's state, name and CRC,
        // e.g. "4/65536/12/programmed:fw:1A2B3C4D;empty::00000000". Programming, formatting or a
        // new write count changes it.
        var text = $"{config.SlotCount}/{config.TargetFirmwareMaxSize}/{config.WriteCount}/" + string.Join(";", slots.Select(x => $"{x.State}:{x.FirmwareName}:{x.Crc32:X8}"));
        return new(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))), slots);
    }

    /// <summary>Size, pool-padded size, CRC16 and time of a HEX file, as the layout it was asked for would store it.</summary>
    public async Task<AlreroFileInfo> InspectFileAsync(string layoutHash, string path, CancellationToken ct = default)
    {
        // This costs two device requests, config and pool table, and rejects a hash taken from an
        // older read.
        if ((await GetSlotLayoutAsync(ct)).LayoutHash != layoutHash)
            throw new InvalidOperationException("设备镜像池布局已变化，请重新读取。");
        var data = await File.ReadAllBytesAsync(path, ct);
        // Rounds up to whole chunks: 5000 bytes gives (5000 + 4095) / 4096 * 4096 = 8192. An empty
        // file gives 0, and its CRC16 is that of no bytes.
        var padded = new byte[(data.Length + ChunkSize - 1) / ChunkSize * ChunkSize];
        // The padding is 0xFF, so the CRC16 is that of the padded image, not the raw file.
        padded.AsSpan().Fill(0xFF);
        data.CopyTo(padded, 0);
        return new(path, data.Length, padded.Length, Checksums.Crc16(padded), new DateTimeOffset(File.GetLastWriteTimeUtc(path)).ToUnixTimeSeconds());
    }

    public async Task<InitializationResult> FormatAsync(uint slotSize, CancellationToken ct = default)
    {
        var data = await RequestAsync(AlreroService.Format, BitConverter.GetBytes(slotSize), ct, 10_000);
        // The reply's first two bytes, little-endian, are the resulting slot count.
        return new(BinaryPrimitives.ReadUInt16LittleEndian(data), slotSize);
    }

    public async Task<AlreroSlotProgramResult> ProgramSlotAsync(int index, byte[] image, AlreroDeviceConfig config, CancellationToken ct = default)
    {
        // The unsigned cast also rejects negatives: -1 becomes 4294967295, which is never below
        // SlotCount.
        if ((uint)index >= config.SlotCount) throw new ArgumentOutOfRangeException(nameof(index), $"镜像池 {index + 1} 不存在。");
        if (image.Length > config.TargetFirmwareMaxSize) throw new InvalidDataException($"镜像 {image.Length} 字节超过单池容量 {config.TargetFirmwareMaxSize} 字节。");
        await WriteChunksAsync(AlreroService.SlotWrite, U16(index), image, null, ct);
        var crc = Checksums.Crc32(image);
        // Commit carries the index, the length and the host CRC32 of the unpadded image. The reply
        // is the pool's 41-byte record followed by a u32 write count.
        var data = await RequestAsync(AlreroService.SlotCommit, [.. U16(index), .. BitConverter.GetBytes(image.Length), .. BitConverter.GetBytes(crc)], ct, 10_000);
        var slot = ParseSlots(data, 1)[0];
        return new(index, slot.FirmwareName ?? "", image.Length, crc, BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(SlotRecordSize)));
    }

    /// <summary>Sends data a chunk a request, each after the prefix and its offset, reporting the bytes written so far.</summary>
    private async Task WriteChunksAsync(byte service, byte[] prefix, byte[] data, Action<int>? written, CancellationToken ct)
    {
        // 10000 bytes go out at offsets 0, 4096 and 8192, the last chunk 1808 bytes, reporting
        // 4096, 8192 and 10000 written. Empty data sends nothing.
        for (var offset = 0; offset < data.Length; offset += ChunkSize)
        {
            ct.ThrowIfCancellationRequested();
            var chunk = data[offset..Math.Min(offset + ChunkSize, data.Length)];
            await RequestAsync(service, [.. prefix, .. BitConverter.GetBytes(offset), .. chunk], ct);
            written?.Invoke(offset + chunk.Length);
        }
    }

    private async Task<AlreroDeviceConfig?> ReadConfigAsync(CancellationToken ct)
    {
        // Config data: formatted flag, slot count (u16), slot size (u32), write count (u32).
        var data = await RequestAsync(AlreroService.Config, [], ct);
        // A zero formatted flag means no pools exist yet, and callers get null.
        if (data[0] == 0) return null;
        // Slot count at offset 1, slot size at 3 and write count at 7, all little-endian.
        return new(BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(1)), BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(3)),
            BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(7)));
    }

    private async Task<IReadOnlyList<AlreroSlotInfo>> ReadSlotsAsync(AlreroDeviceConfig config, CancellationToken ct)
        => ParseSlots(await RequestAsync(AlreroService.PoolTable, [], ct), config.SlotCount);

    // A pool record: state (0 empty, 1 programmed), length (u32), CRC32 (u32), name (32 bytes, NUL padded).
    private const int SlotRecordSize = 41;

    /// <summary>
    /// Parses at most count records, and only whole 41-byte records that are present: 100 bytes
    /// hold two, so a count of 4 yields two slots.
    /// </summary>
    private static AlreroSlotInfo[] ParseSlots(byte[] data, int count) => Enumerable.Range(0, Math.Min(count, data.Length / SlotRecordSize)).Select(i =>
    {
        var record = data.AsSpan(i * SlotRecordSize, SlotRecordSize);
        // The name is bytes 9 to 40 of the record, with trailing NULs removed.
        var name = Encoding.UTF8.GetString(record[9..]).TrimEnd('\0');
        // An empty pool, or a programmed one with a blank name, gets a null name.
        return new AlreroSlotInfo(i, record[0] == 0 || name.Length == 0 ? null : name, record[0] == 0 ? "empty" : "programmed",
            BinaryPrimitives.ReadUInt32LittleEndian(record[1..]), BinaryPrimitives.ReadUInt32LittleEndian(record[5..]));
    }).ToArray();

    /// <summary>
    /// Low byte first: 300 becomes 0x2C, 0x01.
    /// </summary>
    private static byte[] U16(int value) => [(byte)value, (byte)(value >> 8)];

    [GeneratedRegex(@"NOR flash:\s*(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex NorPattern();
}
