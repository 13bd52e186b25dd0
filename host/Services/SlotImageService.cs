using System.Text;
using Alrero.Offline.Host.Core;
using Alrero.Offline.Host.Support;

namespace Alrero.Offline.Host.Services;

public sealed record FirmwareInput(string Name, byte[] Data);

/// <summary>What the offline page asks for, as the user typed it; <see cref="SlotImageService.Build"/> checks it.</summary>
public sealed record SlotBuildRequest
{
    public string SourceId { get; init; } = "";
    public string Device { get; init; } = "";
    public string FirmwareName { get; init; } = "";
    public string PowerMode { get; init; } = "";
    public string Baudrate { get; init; } = "";
    public string AllowedProgramCount { get; init; } = "";
    public string RamUsagePercent { get; init; } = "";
    public string EraseMode { get; init; } = "";
    public string VerifyMode { get; init; } = "";
    public string StartAction { get; init; } = "";
    public string CompletionAction { get; init; } = "";
    public string SmartProgram { get; init; } = "";
    public string SwdEncryption { get; init; } = "";
    public string PreProgramScript { get; init; } = "";
    public string PostProgramScript { get; init; } = "";
    public IReadOnlyList<FirmwareInput> Firmware { get; init; } = [];
}

public sealed record SlotImageResult(byte[] Image, int FirmwareSize, int SegmentCount, uint FirmwareCrc32, long SkippedSize);
public sealed record SlotBuildOutput(string FirmwareName, CmsisFlashAlgorithm Algorithm, SlotImageResult Result);

/// <summary>
/// Builds one pool image: a 96-byte header (magic "ALRI", firmware name at byte 8, options,
/// section offsets), the flash algorithm, the firmware segments, both scripts, and the image CRC32.
/// </summary>
public static class SlotImageService
{
    public const int MaxNameBytes = 31, MaxScriptAlgorithms = 5;

    public static SlotBuildOutput Build(SlotBuildRequest request, uint maxSize, DeviceLibrary library)
    {
        if (request.Firmware.Count == 0) throw new InvalidDataException("请选择 HEX 固件。");
        var name = string.IsNullOrWhiteSpace(request.FirmwareName) ? Path.GetFileNameWithoutExtension(request.Firmware[0].Name) : request.FirmwareName.Trim();
        if (Encoding.UTF8.GetByteCount(name) > MaxNameBytes) throw new InvalidDataException($"固件名称“{name}”超过 {MaxNameBytes} 个字符（UTF-8 字节）。");
        var power = Enum<TargetPowerMode>(request.PowerMode, "目标供电");
        var baud = Number(request.Baudrate, "SWD 频率");
        if (baud == 0) throw new InvalidDataException("SWD 频率必须大于 0。");
        var allowed = string.IsNullOrWhiteSpace(request.AllowedProgramCount) ? uint.MaxValue : Number(request.AllowedProgramCount, "允许烧录次数");
        var ram = Number(request.RamUsagePercent, "RAM 使用比例");
        if (ram is 0 or > 100) throw new InvalidDataException("RAM 使用比例必须在 1–100 之间。");
        var erase = Enum<TargetEraseMode>(request.EraseMode, "擦除方式");
        var verify = Enum<TargetVerifyMode>(request.VerifyMode, "校验方式");
        var start = Enum<TargetStartAction>(request.StartAction, "开始动作");
        var finish = Enum<TargetCompletionAction>(request.CompletionAction, "完成动作");
        var smart = Flag(request.SmartProgram, "智能烧录");
        var encrypt = Flag(request.SwdEncryption, "SWD 加密传输");

        var pack = library.ReadSource(request.SourceId);
        var algorithm = CmsisPackAlgorithmBuilder.Build(pack, request.Device, (int)ram);
        var segments = Merge(request.Firmware);
        var (kept, skipped) = Clip(segments, algorithm.FlashStart, algorithm.FlashStart + algorithm.FlashSize);
        if (kept.Count == 0) throw new InvalidDataException($"HEX 中没有位于 {algorithm.Device} Flash（0x{algorithm.FlashStart:X8}，{algorithm.FlashSize} 字节）内的数据。");
        byte[] Script(string text, string label)
        {
            try
            {
                var auxiliary = CmsisPackAlgorithmBuilder.BuildAuxiliaryAlgorithms(pack, request.Device, TargetScriptCompiler.FindFlmAccesses(text), (int)ram);
                return TargetScriptCompiler.Compile(text, auxiliary, MaxScriptAlgorithms)?.Image ?? [];
            }
            catch (InvalidDataException ex) { throw new InvalidDataException(label + "：" + ex.Message); }
        }
        var pre = Script(request.PreProgramScript, "烧录前脚本");
        var post = Script(request.PostProgramScript, "烧录后脚本");

        var firmware = kept.SelectMany(s => s.Data).ToArray();
        var firmwareCrc = Checksums.Crc32(firmware);
        var body = new MemoryStream();
        var writer = new BinaryWriter(body);
        writer.Write(new byte[96]);
        var algorithmOffset = (uint)body.Position;
        foreach (var value in new[] { algorithm.LoadAddress, (uint)algorithm.Code.Length, algorithm.Init, algorithm.UnInit, algorithm.EraseChip, algorithm.EraseSector,
                     algorithm.ProgramPage, algorithm.StaticBase, algorithm.BufferAddress, algorithm.StackPointer, algorithm.FlashStart, algorithm.FlashSize, algorithm.PageSize, algorithm.EmptyValue })
            writer.Write(value);
        writer.Write(algorithm.Code);
        var algorithmLength = (uint)body.Position - algorithmOffset;
        var segmentOffset = (uint)body.Position;
        foreach (var segment in kept)
        {
            writer.Write(segment.Address); writer.Write(segment.Data.Length); writer.Write(segment.Data);
            writer.Write(new byte[(4 - segment.Data.Length % 4) % 4]);
        }
        var preOffset = (uint)body.Position; writer.Write(pre);
        var postOffset = (uint)body.Position; writer.Write(post);

        writer.Seek(0, SeekOrigin.Begin);
        writer.Write("ALRI"u8); writer.Write((ushort)1); writer.Write((ushort)96);
        var nameBytes = new byte[32]; Encoding.UTF8.GetBytes(name, nameBytes); writer.Write(nameBytes);
        writer.Write([(byte)power, (byte)ram, (byte)erase, (byte)verify, (byte)start, (byte)finish, (byte)((smart ? 1 : 0) | (encrypt ? 2 : 0)), 0]);
        foreach (var value in new[] { baud, allowed, (uint)firmware.Length, firmwareCrc })
            writer.Write(value);
        writer.Write((ushort)kept.Count); writer.Write((ushort)0);
        foreach (var value in new[] { algorithmOffset, algorithmLength, segmentOffset, preOffset, (uint)pre.Length, postOffset, (uint)post.Length })
            writer.Write(value);
        var image = body.ToArray();
        image = [.. image, .. BitConverter.GetBytes(Checksums.Crc32(image))];
        if (image.Length > maxSize) throw new InvalidDataException($"镜像 {image.Length} 字节超过单池容量 {maxSize} 字节。");
        return new(name, algorithm, new(image, firmware.Length, kept.Count, firmwareCrc, skipped));
    }

    /// <summary>All files' data in address order; two files writing the same address is an error.</summary>
    public static List<HexSegment> Merge(IReadOnlyList<FirmwareInput> files)
    {
        var all = files.SelectMany(f => IntelHex.Parse(f.Data, f.Name).Select(s => (File: f.Name, Segment: s))).OrderBy(x => x.Segment.Address).ToList();
        for (var i = 1; i < all.Count; i++)
            if (all[i].Segment.Address < all[i - 1].Segment.End)
                throw new InvalidDataException($"{all[i].File} 与 {all[i - 1].File} 在 0x{all[i].Segment.Address:X8} 处数据重叠。");
        return all.Select(x => x.Segment).ToList();
    }

    public static (List<HexSegment> Kept, long Skipped) Clip(IEnumerable<HexSegment> segments, uint start, uint end)
    {
        var kept = new List<HexSegment>();
        long skipped = 0;
        foreach (var s in segments)
        {
            var from = Math.Max(s.Address, start);
            var to = Math.Min(s.End, end);
            if (to > from) kept.Add(new(from, s.Data.AsSpan((int)(from - s.Address), (int)(to - from)).ToArray()));
            skipped += s.Data.Length - Math.Max(0, (long)to - from);
        }
        return (kept, skipped);
    }

    private static uint Number(string text, string label)
        => TargetScriptCompiler.TryNumber(text.Trim(), out var value) ? value : throw new InvalidDataException($"{label}“{text}”不是有效的数字。");

    private static T Enum<T>(string text, string label) where T : struct, Enum
        => System.Enum.TryParse<T>(text.Trim(), true, out var value) && System.Enum.IsDefined(value) ? value
            : throw new InvalidDataException($"{label}“{text}”无效。");

    private static bool Flag(string text, string label)
        => bool.TryParse(text, out var value) ? value : throw new InvalidDataException($"{label}“{text}”无效。");
}

public static class FirmwareFileReader
{
    /// <summary>Reads a HEX file of at most <paramref name="maxBytes"/> bytes.</summary>
    public static async Task<byte[]> ReadHexAsync(string path, long maxBytes, CancellationToken ct = default)
    {
        await using var input = File.OpenRead(path);
        if (input.Length > maxBytes) throw new InvalidDataException($"{Path.GetFileName(path)} 超过 {maxBytes} 字节上限。");
        var data = new byte[input.Length];
        await input.ReadExactlyAsync(data, ct);
        return data;
    }
}
