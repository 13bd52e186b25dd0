/*
 * Defines the programmer's wire frame, the service numbers AlreroClient sends and the records that
 * carry decoded device, pool and programming results. A frame is encoded as four header bytes
 * followed by the payload.
 */
namespace Alrero.Offline.Host.Core;

public sealed record HostVersion(string Version)
{
    public static HostVersion Current { get; } = new(typeof(HostVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0");
}

/// <summary>One bulk pipe to the programmer: a request frame out, its reply frame in.</summary>
public interface IAlreroTransport : IAsyncDisposable
{
    bool IsConnected { get; }
    Task ConnectAsync(CancellationToken cancellationToken = default);
    Task<bool> CheckConnectionAsync(CancellationToken cancellationToken = default);
    Task DisconnectAsync();
    Task WriteAsync(ReadOnlyMemory<byte> data, int timeoutMs, CancellationToken cancellationToken = default);
    Task<int> ReadAsync(Memory<byte> buffer, int timeoutMs, CancellationToken cancellationToken = default);
}

/// <summary>
/// Wire frame: marker 104, flags, direction (0 request, 1 reply), sequence, then the payload.
/// A request payload starts with the service number; a reply payload is status, service,
/// 16-bit big-endian data length, data.
/// </summary>
public sealed record AlreroFrame(byte Marker, byte Flags, byte Direction, byte Sequence, byte[] Payload)
{
    public const byte FrameMarker = 104;

    /// <summary>
    /// The header is always Marker, Flags, Direction, Sequence, in that order, before the payload.
    /// </summary>
    public byte[] Encode() => [Marker, Flags, Direction, Sequence, .. Payload];

    public static AlreroFrame Decode(ReadOnlySpan<byte> data)
    {
        // Only the four header bytes and the marker are checked. The payload may be empty, and the
        // caller checks service and length.
        if (data.Length < 4 || data[0] != FrameMarker) throw new InvalidDataException("设备应答帧格式错误。");
        return new(data[0], data[1], data[2], data[3], data[4..].ToArray());
    }
}

public static class AlreroService
{
    public const byte Info = 1, Config = 2, PoolTable = 3, Format = 4, SlotWrite = 5, SlotCommit = 6,
        OtaBegin = 7, OtaWrite = 8, OtaFinish = 9;
}

/// <summary>
/// Because it derives from IOException, handlers that catch IOException also receive device
/// refusals.
/// </summary>
public sealed class AlreroDeviceException(string message) : IOException(message);

public enum TargetPowerMode : uint { None, V18, V33, V50 }
public enum TargetEraseMode { Combined, Sector, Chip, None }
public enum TargetVerifyMode { None, Crc32, Full }
public enum TargetStartAction { Connect, ResetConnect }
public enum TargetCompletionAction { None, Reset, Run }

public sealed record AlreroDeviceInfo(string Mode, long NorFlashSizeBytes, string Info);
/// <summary>
/// Filled from the config reply. TargetFirmwareMaxSize is the per-pool capacity that
/// ProgramSlotAsync checks images against.
/// </summary>
public sealed record AlreroDeviceConfig(int SlotCount, uint TargetFirmwareMaxSize, uint WriteCount);
public sealed record AlreroSlotInfo(int Index, string? FirmwareName, string State, uint Length, uint Crc32);
public sealed record AlreroDeviceLayout(AlreroDeviceInfo Device, AlreroDeviceConfig? Config, IReadOnlyList<AlreroSlotInfo> Slots);
public sealed record AlreroSlotLayout(string LayoutHash, IReadOnlyList<AlreroSlotInfo> Slots);
public sealed record AlreroFileInfo(string Path, long FileLen, long PadLen, ushort Crc16, long ModifiedUtc);
public sealed record InitializationResult(int SlotCount, uint SlotSize);
public sealed record AlreroSlotProgramResult(int Slot, string FirmwareName, int Length, uint Crc32, uint WriteCount);
