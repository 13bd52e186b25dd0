/*
 * Reads a CMSIS-Pack zip into device descriptions. The constructor parses the first .pdsc entry
 * and walks its device tree, collecting each named device or variant with the memories and flash
 * algorithms it inherits. The raw bytes stay in memory so ReadFile can reopen the archive later
 * and extract a file by the path the .pdsc gives.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace Alrero.Offline.Host.Packaging;

public sealed record PackMemory(string Name, uint Start, uint Size, bool IsFlash, bool IsRam, bool Default);
public sealed record PackAlgorithm(string Path, uint Start, uint Size, uint? RamStart, uint? RamSize, bool Default);
public sealed record PackDevice(string Name, IReadOnlyList<PackMemory> Memories, IReadOnlyList<PackAlgorithm> Algorithms);

/// <summary>A CMSIS-Pack: a zip holding one .pdsc that describes its devices, and the files it names (.FLM algorithms).</summary>
public sealed class CmsisPack
{
    private readonly byte[] _data;

    public string Vendor { get; }
    public string Name { get; }
    public IReadOnlyList<PackDevice> Devices { get; }

    private CmsisPack(byte[] data, string fileName)
    {
        // The archive is disposed before the constructor returns, so ReadFile opens a new one over
        // these bytes.
        _data = data;
        ZipArchive zip;
        try { zip = new ZipArchive(new MemoryStream(data)); }
        catch (InvalidDataException ex) { throw new InvalidDataException($"{fileName} 不是有效的 CMSIS-Pack（zip）文件：{ex.Message}"); }
        XDocument pdsc;
        using (zip)
        {
            // The first entry ending in .pdsc is used, compared case-insensitively, wherever it
            // sits in the zip.
            var entry = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".pdsc", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException($"{fileName} 中没有 .pdsc 描述文件，不是 CMSIS-Pack。");
            using var stream = entry.Open();
            try { pdsc = XDocument.Load(stream); }
            catch (System.Xml.XmlException ex) { throw new InvalidDataException($"{fileName} 的 .pdsc 无法解析：{ex.Message}"); }
        }
        var package = pdsc.Root!;
        Vendor = package.Element("vendor")?.Value.Trim() ?? "";
        // Without a name element, the pack takes its file name minus the extension.
        Name = package.Element("name")?.Value.Trim() ?? Path.GetFileNameWithoutExtension(fileName);
        var devices = new List<PackDevice>();
        foreach (var family in package.Element("devices")?.Elements("family") ?? [])
            Collect(family, [], [], devices);
        Devices = devices;
    }

    public static CmsisPack Parse(byte[] data, string fileName) => new(data, fileName);

    public static CmsisPack Load(string path) => new(File.ReadAllBytes(path), Path.GetFileName(path));

    /// <summary>A file the .pdsc names, such as "Flash\STM32F4xx_1024.FLM".</summary>
    public byte[] ReadFile(string relativePath)
    {
        // Separators are normalised and leading dots and slashes dropped: ".\Flash\A.FLM" becomes
        // "Flash/A.FLM". Matching is a case-insensitive suffix test, and the first matching entry
        // wins.
        var wanted = relativePath.Replace('\\', '/').TrimStart('.', '/');
        using var zip = new ZipArchive(new MemoryStream(_data));
        var entry = zip.Entries.FirstOrDefault(e => e.FullName.Replace('\\', '/').EndsWith(wanted, StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"Pack {Vendor}.{Name} 中没有 {relativePath}。");
        using var stream = entry.Open();
        using var output = new MemoryStream();
        stream.CopyTo(output);
        return output.ToArray();
    }

    // Memories and algorithms are inherited down family → subFamily → device → variant; a child's
    // memory of the same name replaces its parent's.
    private static void Collect(XElement element, List<PackMemory> memories, List<PackAlgorithm> algorithms, List<PackDevice> devices)
    {
        // The inherited lists are copied first, so a child's additions and replacements never
        // reach its siblings or its parent. A device's stored lists stay as they were when it was
        // added.
        memories = [.. memories];
        algorithms = [.. algorithms];
        foreach (var memory in element.Elements("memory"))
        {
            var name = (string?)memory.Attribute("name") ?? (string?)memory.Attribute("id") ?? "";
            var access = (string?)memory.Attribute("access") ?? "";
            // Flash when the name starts with IROM, or access is executable but not writable; RAM
            // when the name starts with IRAM, or access is writable. For example, "rx" counts as
            // flash and "rwx" as RAM only.
            var flash = name.StartsWith("IROM", StringComparison.OrdinalIgnoreCase) || access.Contains('x') && !access.Contains('w');
            var ram = name.StartsWith("IRAM", StringComparison.OrdinalIgnoreCase) || access.Contains('w');
            // A memory inherited under the same name is replaced, not duplicated.
            memories.RemoveAll(m => m.Name == name);
            memories.Add(new(name, Number(memory, "start"), Number(memory, "size"), flash, ram, (string?)memory.Attribute("default") == "1"));
        }
        foreach (var algorithm in element.Elements("algorithm"))
            algorithms.Add(new(((string?)algorithm.Attribute("name") ?? "").Replace('\\', '/'), Number(algorithm, "start"), Number(algorithm, "size"),
                algorithm.Attribute("RAMstart") is null ? null : Number(algorithm, "RAMstart"),
                algorithm.Attribute("RAMsize") is null ? null : Number(algorithm, "RAMsize"), (string?)algorithm.Attribute("default") == "1"));
        // Only device and variant elements that carry their name attribute become devices; family
        // and subFamily elements only pass their lists down.
        var nameAttribute = element.Name.LocalName switch { "device" => "Dname", "variant" => "Dvariant", _ => null };
        if (nameAttribute is not null && (string?)element.Attribute(nameAttribute) is { } deviceName)
            devices.Add(new(deviceName, memories, algorithms));
        foreach (var child in element.Elements().Where(e => e.Name.LocalName is "subFamily" or "device" or "variant"))
            Collect(child, memories, algorithms, devices);
    }

    private static uint Number(XElement element, string attribute)
    {
        // A missing attribute reads as 0. A "0x" prefix parses as hex, so "0x20000" gives 131072;
        // anything else parses as decimal.
        var text = ((string?)element.Attribute(attribute) ?? "0").Trim();
        return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? uint.Parse(text.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
            : uint.Parse(text, CultureInfo.InvariantCulture);
    }
}
