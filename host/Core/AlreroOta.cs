using System.Buffers.Binary;
using Alrero.Offline.Host.Support;

namespace Alrero.Offline.Host.Core;

public enum AlreroOtaTarget : byte { Application = 1, Bootloader = 2 }

/// <summary>Crc32 is the default: the programmer checks the CRC32 of what it received before it installs it.</summary>
public enum AlreroOtaVerifyMode : byte { Crc32, None }

public sealed record AlreroOtaProgress(AlreroOtaTarget Target, int Written, int Total)
{
    public double Percent => Total == 0 ? 100 : Written * 100.0 / Total;
}

public sealed record AlreroOtaResult(AlreroOtaTarget Target, uint Address, int Length, uint Crc32, bool Verified, bool Rebooted);

/// <summary>
/// An encrypted upgrade image as its HEX places it: the bootloader body lives in the first
/// 64 KiB of the programmer's MCU flash, the application above it. The data stays encrypted;
/// it is written padded to the 16-byte cipher block.
/// </summary>
public sealed record AlreroOtaImage(AlreroOtaTarget Target, uint Address, int PlaintextLength, byte[] Data)
{
    public const uint BootloaderStart = 0x0800_0000, ApplicationStart = 0x0801_0000, ApplicationEnd = 0x0810_0000;

    public int Length => Data.Length;

    public static AlreroOtaImage FromHex(byte[] hex)
    {
        var segments = IntelHex.Parse(hex, "OTA HEX");
        if (segments.Count == 0) throw new InvalidDataException("OTA HEX 中没有数据。");
        uint start = segments[0].Address, end = segments[^1].End;
        var target = start >= BootloaderStart && end <= ApplicationStart ? AlreroOtaTarget.Bootloader
            : start >= ApplicationStart && end <= ApplicationEnd ? AlreroOtaTarget.Application
            : throw new InvalidDataException($"OTA HEX 地址范围 0x{start:X8}–0x{end:X8} 既不是 BL（0x{BootloaderStart:X8}–0x{ApplicationStart:X8}）也不是 APP（0x{ApplicationStart:X8}–0x{ApplicationEnd:X8}）固件。");
        var length = (int)(end - start);
        var data = new byte[(length + 15) / 16 * 16];
        data.AsSpan().Fill(0xFF);
        foreach (var segment in segments) segment.Data.CopyTo(data, segment.Address - start);
        return new(target, start, length, data);
    }
}

public sealed partial class AlreroClient
{
    public async Task<AlreroOtaResult> ProgramOtaAsync(AlreroOtaImage image, CancellationToken ct, Action<AlreroOtaProgress>? progress,
        AlreroOtaVerifyMode verify, bool reboot)
    {
        await RequestAsync(AlreroService.OtaBegin, [(byte)image.Target, .. BitConverter.GetBytes(image.Address), .. BitConverter.GetBytes(image.Length)], ct, 10_000);
        await WriteChunksAsync(AlreroService.OtaWrite, [], image.Data, written => progress?.Invoke(new(image.Target, written, image.Length)), ct);
        var crc = Checksums.Crc32(image.Data);
        var reply = await RequestAsync(AlreroService.OtaFinish, [(byte)verify, (byte)(reboot ? 1 : 0), .. BitConverter.GetBytes(crc)], ct, 10_000);
        if (reboot)
        {
            // The programmer leaves the bus to start the new firmware and enumerates again; the
            // old handle is dead, so reconnect once it is back.
            await transport.DisconnectAsync();
            for (var attempt = 0; ; attempt++)
            {
                await Task.Delay(500, ct);
                try { await transport.ConnectAsync(ct); break; }
                catch (IOException) when (attempt < 30) { }
            }
        }
        return new(image.Target, image.Address, image.PlaintextLength, crc, verify == AlreroOtaVerifyMode.Crc32 && reply.Length > 0 && reply[0] == 1, reboot);
    }
}
