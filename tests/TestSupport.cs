/*
 * Shared setup and helpers for every test in the assembly. TestApp isolates the process before any
 * test runs: a private temp folder, the environment variables that point the window and the
 * devices at it, and the headless Avalonia application. Ui reaches MainWindow's private fields and
 * methods by reflection and polls for conditions. Files makes small CMSIS packs, ELF flash
 * algorithms, Intel HEX files and byte patterns. Tests run one at a time because the programmer
 * and probe are each a single device for the whole process.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Alrero.Offline.Desktop;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Alrero.Tests.TestApp))]
// The stand-in programmer and probe are one device each for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alrero.Tests;

public static class TestApp
{
    /// <summary>
    /// The process id in the name keeps two test runs from sharing a folder.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "alrero-tests-" + Environment.ProcessId);
    /// <summary>
    /// Switch files: a test creates the file to flip a device state and deletes it to flip it back.
    /// </summary>
    public static readonly string Unplugged = Path.Combine(Root, "unplugged"), Detached = Path.Combine(Root, "detached");

    /// <summary>
    /// A module initializer runs before any test code in the assembly, so these variables are set
    /// before the window or a transport reads them.
    /// </summary>
    [ModuleInitializer]
    internal static void Isolate()
    {
        // The window's data folder, and the stand-ins' unplug and detach switches, live in a private folder.
        Directory.CreateDirectory(Root);
        // The window keeps its data under XDG_CONFIG_HOME, so the device library folder that tests
        // write to lives inside Root.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("NETOCD_STANDIN_DETACHED", Detached);
        // The stand-in libusb reads the C environment, which the managed one does not write through.
        setenv("ALRERO_STANDIN_UNPLUGGED", Unplugged, 1);
    }

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// The headless platform renders with Skia instead of its own drawing stub, because
    /// UseHeadlessDrawing is false.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>Reaches the window's private state the way its own handlers do.</summary>
public static class Ui
{
    /// <summary>
    /// Matches members of any visibility, static or instance.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    /// <summary>
    /// A missing field ends in a NullReferenceException because of the null-forgiving operator.
    /// Casting a null value to a value type throws as well.
    /// </summary>
    public static T Get<T>(object target, string name) => (T)target.GetType().GetField(name, Any)!.GetValue(target)!;
    public static void Set(object target, string name, object? value) => target.GetType().GetField(name, Any)!.SetValue(target, value);
    /// <summary>
    /// Given a Type, the method is treated as static and invoked with no instance. The lookup is by
    /// name only, so an overloaded name would throw AmbiguousMatchException.
    /// </summary>
    public static object? Call(object target, string name, params object?[] args)
        => (target as Type ?? target.GetType()).GetMethod(name, Any)!.Invoke(target is Type ? null : target, args);

    /// <summary>
    /// Checks the condition before each 25 ms sleep, so a condition that is already true returns at
    /// once. The count adds nominal sleep time rather than measured time. With 10,000 ms, the
    /// exception comes once the count reaches 10,025 and the condition is still false.
    /// </summary>
    public static async Task Until(Func<bool> condition, string failure, int timeoutMs = 10_000)
    {
        for (var waited = 0; !condition(); waited += 25)
        {
            if (waited > timeoutMs) throw new TimeoutException(failure);
            await Task.Delay(25);
        }
    }

    /// <summary>
    /// A null log text is read as empty, so Contains checks never throw.
    /// </summary>
    public static string Log(MainWindow window) => Get<Avalonia.Controls.TextBox>(window, "_log").Text ?? "";

    /// <summary>Runs one window action and waits until its operation has ended.</summary>
    public static async Task RunAsync(MainWindow window, Action action)
    {
        // Waiting for idle first keeps the action from being dropped while an earlier operation is
        // still running.
        await Until(() => !Get<bool>(window, "_busy"), "window stayed busy before the action");
        action();
        // Operations get 30 s, three times the default, since they include device I/O.
        await Until(() => !Get<bool>(window, "_busy"), "operation did not finish", 30_000);
    }

    public static async Task<MainWindow> OpenAsync(bool connected = true)
    {
        var window = new MainWindow();
        window.Show();
        // The window counts as ready once it is idle and has logged its chip library line.
        await Until(() => !Get<bool>(window, "_busy") && Log(window).Contains("芯片库："), "the chip library did not load");
        if (connected) await Until(() => Get<bool>(window, "_displayConnected"), "the programmer was not connected");
        return window;
    }

    public static async Task CloseAsync(MainWindow window)
    {
        window.Close();
        // Close only requests closing, so the window's own _closed flag is polled.
        await Until(() => Get<bool>(window, "_closed"), "the window did not close");
    }
}

/// <summary>Small CMSIS-Packs and HEX files made for the tests.</summary>
public static class Files
{
    /// <summary>
    /// Files share Root by name, so a later test that uses the same name overwrites the earlier
    /// file.
    /// </summary>
    public static string Temp(string name, byte[] data)
    {
        var path = Path.Combine(TestApp.Root, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>A pack whose chips have 64 KiB flash at 0x08000000 (4 KiB sectors, 1 KiB pages) and 20 KiB RAM.</summary>
    public static byte[] Pack(string name, params string[] chips)
    {
        // Each chip is an empty device element, so all its memories and algorithms come from the
        // family and sub-family.
        var devices = string.Concat(chips.Select(c => $"<device Dname=\"{c}\"/>"));
        // The family holds the RAM and both algorithms, and the sub-family holds the flash. The
        // first algorithm's name uses a backslash on purpose.
        var pdsc = $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <package schemaVersion="1.7"><vendor>Test</vendor><name>{name}</name><description>test pack</description>
            <devices><family Dfamily="TST32" Dvendor="Test:0">
            <memory id="IRAM1" start="0x20000000" size="0x5000" default="1"/>
            <algorithm name="Flash\TST32_64.FLM" start="0x08000000" size="0x10000" default="1"/>
            <algorithm name="Flash/TST32_OPT.FLM" start="0x1FFFF800" size="0x10"/>
            <subFamily DsubFamily="TST32F1"><memory id="IROM1" start="0x08000000" size="0x10000" startup="1" default="1"/>{devices}</subFamily>
            </family></devices></package>
            """;
        using var output = new MemoryStream();
        // The archive is disposed before ToArray, because ZipArchive writes its central directory
        // only on dispose.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create))
        {
            void Add(string path, byte[] data) { using var s = zip.CreateEntry(path).Open(); s.Write(data); }
            Add($"Test.{name}.pdsc", Encoding.UTF8.GetBytes(pdsc));
            Add("Flash/TST32_64.FLM", Flm(0x0800_0000, 0x1_0000));
            Add("Flash/TST32_OPT.FLM", Flm(0x1FFF_F800, 0x10));
        }
        return output.ToArray();
    }

    /// <summary>A minimal ARM ELF flash algorithm: PrgCode, PrgData, DevDscr and the five entry symbols.</summary>
    public static byte[] Flm(uint start, uint size)
    {
        var code = new byte[64];
        // The 176-byte device description of the CMSIS flash algorithm format: version, name,
        // device start and size, page size capped at 1 KiB, erased value 0xFF, sector size capped
        // at 4 KiB at offset 160, and a sector list ended by an all-ones pair. For the 16-byte
        // option range, page and sector size both become 16.
        var device = new byte[176];
        BinaryPrimitives.WriteUInt16LittleEndian(device, 0x0101);
        Encoding.ASCII.GetBytes("TST32 test flash", device.AsSpan(2));
        BinaryPrimitives.WriteUInt32LittleEndian(device.AsSpan(132), start);
        BinaryPrimitives.WriteUInt32LittleEndian(device.AsSpan(136), size);
        BinaryPrimitives.WriteUInt32LittleEndian(device.AsSpan(140), Math.Min(size, 0x400u));
        device[148] = 0xFF;
        BinaryPrimitives.WriteUInt32LittleEndian(device.AsSpan(160), Math.Min(size, 0x1000u));
        BinaryPrimitives.WriteUInt32LittleEndian(device.AsSpan(168), 0xFFFFFFFF);
        BinaryPrimitives.WriteUInt32LittleEndian(device.AsSpan(172), 0xFFFFFFFF);
        var names = new[] { "Init", "UnInit", "EraseChip", "EraseSector", "ProgramPage" };
        // String offset 0 must be the empty name, and symbol 0 must be the all-zero null entry of
        // 16 bytes.
        var strtab = new List<byte> { 0 };
        var symtab = new List<byte>(new byte[16]);
        for (var i = 0; i < names.Length; i++)
        {
            var entry = new byte[16];
            BinaryPrimitives.WriteUInt32LittleEndian(entry, (uint)strtab.Count);
            // The entry points lie 8 bytes apart in PrgCode, at 1, 9, 17, 25 and 33. Each has the
            // low bit set, which marks Thumb code on ARM.
            BinaryPrimitives.WriteUInt32LittleEndian(entry.AsSpan(4), (uint)(i * 8 + 1));
            symtab.AddRange(entry);
            strtab.AddRange(Encoding.ASCII.GetBytes(names[i] + "\0"));
        }
        // name, type, flags, address, data, link
        var sections = new (string Name, uint Type, uint Flags, uint Address, byte[] Data, uint Link)[]
        {
            ("", 0, 0, 0, [], 0), ("PrgCode", 1, 6, 0, code, 0), ("PrgData", 1, 3, 64, new byte[16], 0),
            ("DevDscr", 1, 2, 80, device, 0), (".symtab", 2, 0, 0, symtab.ToArray(), 5), (".strtab", 3, 0, 0, strtab.ToArray(), 0), (".shstrtab", 3, 0, 0, [], 0)
        };
        var shstr = new List<byte> { 0 };
        // The null section gets offset 0, which points at the leading zero byte.
        var nameOffsets = sections.Select(s => { var at = shstr.Count; if (s.Name.Length > 0) shstr.AddRange(Encoding.ASCII.GetBytes(s.Name + "\0")); return at; }).ToArray();
        // The section-name table can only be filled in after every name offset has been taken.
        sections[6].Data = shstr.ToArray();
        // The first 52 bytes are reserved for the ELF32 header, which is written at the end.
        var body = new List<byte>(new byte[52]);
        var offsets = new int[sections.Length];
        for (var i = 0; i < sections.Length; i++) { offsets[i] = body.Count; body.AddRange(sections[i].Data); }
        // The 40-byte section headers follow the last section's data, and this offset goes into
        // the header as e_shoff.
        var table = body.Count;
        for (var i = 0; i < sections.Length; i++)
        {
            var header = new byte[40];
            var s = sections[i];
            foreach (var (at, value) in new[] { (0, (uint)nameOffsets[i]), (4, s.Type), (8, s.Flags), (12, s.Address), (16, (uint)offsets[i]), (20, (uint)s.Data.Length), (24, s.Link) })
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(at), value);
            body.AddRange(header);
        }
        var elf = body.ToArray();
        // ELF magic, then 32-bit class, little-endian data and version 1.
        new byte[] { 0x7F, (byte)'E', (byte)'L', (byte)'F', 1, 1, 1 }.CopyTo(elf, 0);
        // Type 2 is an executable, machine 40 is ARM, and there are no program headers. The seven
        // section headers name section 6 as their string table.
        BinaryPrimitives.WriteUInt16LittleEndian(elf.AsSpan(16), 2);
        BinaryPrimitives.WriteUInt16LittleEndian(elf.AsSpan(18), 40);
        BinaryPrimitives.WriteUInt32LittleEndian(elf.AsSpan(20), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(elf.AsSpan(32), (uint)table);
        BinaryPrimitives.WriteUInt16LittleEndian(elf.AsSpan(40), 52);
        BinaryPrimitives.WriteUInt16LittleEndian(elf.AsSpan(46), 40);
        BinaryPrimitives.WriteUInt16LittleEndian(elf.AsSpan(48), (ushort)sections.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(elf.AsSpan(50), 6);
        return elf;
    }

    /// <summary>Intel HEX of <paramref name="data"/> at <paramref name="address"/>, 16 bytes a record.</summary>
    public static byte[] Hex(uint address, byte[] data)
    {
        var text = new StringBuilder();
        // Writes one record: byte count, 16-bit offset with the high byte first, type, data and
        // checksum, all as hex after a colon.
        void Record(int type, uint offset, ReadOnlySpan<byte> bytes)
        {
            var record = new byte[bytes.Length + 5];
            record[0] = (byte)bytes.Length; record[1] = (byte)(offset >> 8); record[2] = (byte)offset; record[3] = (byte)type;
            bytes.CopyTo(record.AsSpan(4));
            // The checksum is the negated byte sum, so all bytes of the record add up to zero
            // modulo 256.
            record[^1] = (byte)-record.Aggregate(0, (sum, b) => sum + b);
            text.Append(':').Append(Convert.ToHexString(record)).Append('\n');
        }
        // No upper half can equal uint.MaxValue, so a type 04 record is always written before the
        // first data record.
        uint upper = uint.MaxValue;
        for (var i = 0; i < data.Length; i += 16)
        {
            var at = address + (uint)i;
            // A new type 04 record is written when a 16-byte step enters another 64 KiB block. A
            // record that starts just below a block boundary keeps its bytes in one record, as
            // with 0x0801FFF8.
            if (at >> 16 != upper) { upper = at >> 16; Record(4, 0, [(byte)(upper >> 8), (byte)upper]); }
            Record(0, at & 0xFFFF, data.AsSpan(i, Math.Min(16, data.Length - i)));
        }
        // The end-of-file record with no data, which every HEX file needs.
        Record(1, 0, []);
        return Encoding.ASCII.GetBytes(text.ToString());
    }

    /// <summary>
    /// Byte i is (i × 7 + seed) truncated to 8 bits: seed 1 gives 1, 8, 15 and so on, wrapping
    /// every 256 values.
    /// </summary>
    public static byte[] Bytes(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();
}
