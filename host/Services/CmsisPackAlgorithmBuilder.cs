/*
 * Turns a pack's flash algorithm file, a 32-bit little-endian ELF, into a CmsisFlashAlgorithm that
 * can be loaded into target RAM. Place reads the ELF's sections and symbols and flattens the
 * loadable sections into one code image. It lays out header, code, page buffer and stack in the
 * chosen RAM, and resolves entry points as load address plus symbol value. The DevDscr section
 * supplies the flash range, page size, erased value and sector table. Build takes the device's
 * default algorithm, while BuildAuxiliaryAlgorithms looks algorithms up by name.
 */
using System.Buffers.Binary;
using System.Text;
using Alrero.Offline.Host.Packaging;

namespace Alrero.Offline.Host.Services;

public sealed record FlashSector(uint Address, uint Size);

/// <summary>A flash algorithm placed in the target's RAM: its code, entry points and FlashDevice description.</summary>
public sealed record CmsisFlashAlgorithm(string Device, string Path, uint LoadAddress, byte[] Code,
    uint Init, uint UnInit, uint EraseChip, uint EraseSector, uint ProgramPage,
    uint StaticBase, uint BufferAddress, uint StackPointer,
    string FlashName, uint FlashStart, uint FlashSize, uint PageSize, byte EmptyValue, IReadOnlyList<FlashSector> Sectors)
{
    /// <summary>Room left below the code for the breakpoint the entry points return to.</summary>
    public const uint HeaderSize = 32;
}

public sealed record CmsisAuxiliaryAlgorithmBuildResult(string Name, CmsisFlashAlgorithm Algorithm);

/// <summary>Reads a pack's .FLM (an ARM ELF) and places it in the chip's RAM.</summary>
public static class CmsisPackAlgorithmBuilder
{
    private const uint StackSize = 0x400;

    /// <summary>The chip's main algorithm: the default one, else the first that covers its flash.</summary>
    public static CmsisFlashAlgorithm Build(CmsisPack pack, string device, int ramPercent)
    {
        var chip = FindDevice(pack, device);
        // With no algorithm marked default, the first listed one is taken.
        var algorithm = chip.Algorithms.FirstOrDefault(a => a.Default) ?? chip.Algorithms.FirstOrDefault()
            ?? throw new InvalidDataException($"{device} 没有 Flash 算法。");
        return Place(pack, chip, algorithm, ramPercent);
    }

    public static IReadOnlyList<CmsisAuxiliaryAlgorithmBuildResult> BuildAuxiliaryAlgorithms(CmsisPack pack, string device, IReadOnlyList<string> names, int ramPercent)
    {
        var chip = FindDevice(pack, device);
        return names.Select(name =>
        {
            // A name matches the algorithm's file name with or without its extension, so "A.FLM"
            // and "A" both find "Flash/A.FLM".
            var algorithm = chip.Algorithms.FirstOrDefault(a => Matches(a.Path, name))
                ?? throw new InvalidDataException($"{device} 的 Pack 中没有算法 {name}。");
            return new CmsisAuxiliaryAlgorithmBuildResult(name, Place(pack, chip, algorithm, ramPercent));
        }).ToArray();
    }

    private static bool Matches(string path, string name)
        => string.Equals(System.IO.Path.GetFileName(path), name, StringComparison.OrdinalIgnoreCase)
           || string.Equals(System.IO.Path.GetFileNameWithoutExtension(path), name, StringComparison.OrdinalIgnoreCase);

    private static PackDevice FindDevice(CmsisPack pack, string device)
        => pack.Devices.FirstOrDefault(d => string.Equals(d.Name, device, StringComparison.OrdinalIgnoreCase))
           ?? throw new InvalidDataException($"Pack {pack.Vendor}.{pack.Name} 中没有芯片 {device}。");

    private static CmsisFlashAlgorithm Place(CmsisPack pack, PackDevice chip, PackAlgorithm algorithm, int ramPercent)
    {
        var elf = pack.ReadFile(algorithm.Path);
        var (sections, symbols) = ReadElf(elf, algorithm.Path);
        var description = sections.FirstOrDefault(s => s.Name == "DevDscr") ?? throw new InvalidDataException($"{algorithm.Path} 缺少 DevDscr（FlashDevice）段。");
        var loadable = sections.Where(s => s.Alloc && s.Name != "DevDscr").ToArray();
        if (loadable.Length == 0) throw new InvalidDataException($"{algorithm.Path} 没有可加载的代码段。");
        // The image runs from link address 0 to the highest section end, so each section lands at
        // its own address as an offset.
        var code = new byte[(int)loadable.Max(s => s.Address + s.Size)];
        // Sections without file data, such as zero-initialised ones, stay zero in the image.
        foreach (var section in loadable.Where(s => s.Data is not null)) section.Data!.CopyTo(code, (int)section.Address);
        // The algorithm's own RAMstart wins; otherwise the device's RAM memories are used, with
        // the default one first.
        var ram = algorithm.RamStart is { } start ? new PackMemory("algorithm", start, algorithm.RamSize ?? 0, false, true, true)
            : chip.Memories.Where(m => m.IsRam).OrderByDescending(m => m.Default).FirstOrDefault()
              ?? throw new InvalidDataException($"{chip.Name} 没有 RAM 定义，无法放置 Flash 算法。");
        // The ulong product avoids overflow: 0x20000 bytes at 50 percent gives 0x10000.
        var usable = (uint)(ram.Size * (ulong)ramPercent / 100);
        var d = description.Data!;
        var pageSize = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(140));
        // Worked layout: with RAM at 0x20000000, 0x1A2 bytes of code and 0x400-byte pages, code
        // loads at 0x20000020. The buffer goes at 0x200001C4 and the stack top at 0x200009C4,
        // which needs 0x9C4 bytes.
        var load = ram.Start + CmsisFlashAlgorithm.HeaderSize;
        // Rounds the end of the code up to a multiple of 4 for the page buffer.
        var buffer = (load + (uint)code.Length + 3) & ~3u;
        var stack = buffer + pageSize + StackSize;
        // The header, code, buffer and stack must fit within the allowed share of RAM.
        if (stack - ram.Start > usable)
            throw new InvalidDataException($"Flash 算法 {algorithm.Path} 需要 {stack - ram.Start} 字节 RAM，超过可用的 {usable} 字节（{ramPercent}%）。");
        // A missing required entry throws; a missing optional one gives 0, which FlashAsync reads
        // as having no chip erase.
        uint Entry(string name, bool required = true) => symbols.TryGetValue(name, out var value) ? load + value
            : required ? throw new InvalidDataException($"{algorithm.Path} 缺少入口 {name}。") : 0u;
        var flashStart = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(132));
        var flashSize = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(136));
        var sectors = new List<FlashSector>();
        var runs = new List<(uint Size, uint Offset)>();
        // The sector table is a list of 8-byte (size, offset) pairs starting at 160, ended by a
        // size of 0xFFFFFFFF or by the end of the section.
        for (var at = 160; at + 8 <= d.Length; at += 8)
        {
            var size = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(at));
            if (size == 0xFFFFFFFF) break;
            runs.Add((size, BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(at + 4))));
        }
        for (var i = 0; i < runs.Count; i++)
        {
            // Each run extends to the next run's offset, or to the flash size. Runs (0x4000 at 0)
            // and (0x10000 at 0x10000) with a 0x20000-byte flash give four 16 KiB sectors and one
            // 64 KiB sector.
            var end = i + 1 < runs.Count ? runs[i + 1].Offset : flashSize;
            // A zero size would never advance the offset, so such a run adds no sectors.
            for (var offset = runs[i].Offset; offset < end && runs[i].Size > 0; offset += runs[i].Size)
                sectors.Add(new(flashStart + offset, runs[i].Size));
        }
        var dataSection = loadable.FirstOrDefault(s => s.Name == "PrgData");
        // StaticBase is the load address plus the PrgData section address, or the load address
        // alone when there is no PrgData. The flash name is up to 128 ASCII bytes from offset 2,
        // and the erased value is the byte at 148.
        return new(chip.Name, algorithm.Path, load, code, Entry("Init"), Entry("UnInit"), Entry("EraseChip", false), Entry("EraseSector"),
            Entry("ProgramPage"), load + (dataSection?.Address ?? 0), buffer, stack,
            Encoding.ASCII.GetString(d, 2, 128).TrimEnd('\0'), flashStart, flashSize, pageSize, d[148], sectors);
    }

    private sealed record ElfSection(string Name, uint Address, uint Size, bool Alloc, byte[]? Data);

    private static (List<ElfSection>, Dictionary<string, uint>) ReadElf(byte[] elf, string name)
    {
        // ELF class 1 and data encoding 1 mean 32-bit and little-endian.
        if (elf.Length < 52 || elf[0] != 0x7F || elf[1] != 'E' || elf[2] != 'L' || elf[3] != 'F' || elf[4] != 1 || elf[5] != 1)
            throw new InvalidDataException($"{name} 不是 32 位小端 ELF 文件。");
        uint U32(int at) => BinaryPrimitives.ReadUInt32LittleEndian(elf.AsSpan(at));
        int U16(int at) => BinaryPrimitives.ReadUInt16LittleEndian(elf.AsSpan(at));
        // ELF header fields: section header table offset, header entry size, section count and the
        // index of the section-name string table.
        int table = (int)U32(0x20), entry = U16(0x2E), count = U16(0x30), names = U16(0x32);
        int Header(int index) => table + index * entry;
        string Text(int tableOffset, uint at)
        {
            var start = tableOffset + (int)at;
            return Encoding.ASCII.GetString(elf, start, Array.IndexOf(elf, (byte)0, start) - start);
        }
        var nameTable = (int)U32(Header(names) + 16);
        var sections = new List<ElfSection>();
        var symbols = new Dictionary<string, uint>();
        for (var i = 0; i < count; i++)
        {
            var h = Header(i);
            // Section header fields: name offset, type, flags, address, file offset and size.
            uint type = U32(h + 4), flags = U32(h + 8), address = U32(h + 12), offset = U32(h + 16), size = U32(h + 20);
            // Type 8 (no bits in the file) gets no data; flag bit 2 marks sections that occupy
            // memory.
            sections.Add(new(Text(nameTable, U32(h)), address, size, (flags & 2) != 0, type == 8 ? null : elf.AsSpan((int)offset, (int)size).ToArray()));
            if (type != 2) continue;
            // A symbol table's link field names the string table that holds its symbol names.
            var strings = (int)U32(Header((int)U32(h + 24)) + 16);
            for (var at = offset; at + 16 <= offset + size; at += 16)
            {
                var symbolName = Text(strings, U32((int)at));
                // Symbols are 16-byte entries with the name offset first and the value at 4. Bit
                // 0, the ARM Thumb marker, is cleared, and the first symbol of a name wins.
                if (symbolName.Length > 0) symbols.TryAdd(symbolName, U32((int)at + 4) & ~1u);
            }
        }
        return (sections, symbols);
    }
}
