using Alrero.Offline.Host.Packaging;

namespace Alrero.Offline.Host.Services;

public sealed record DeviceLibraryDevice(string Name, string SourceId, string SourceName);
public sealed record DeviceLibrarySource(string Id, string DisplayName, string Kind, int DeviceCount);
public sealed record DeviceLibraryImportResult(string SourceId, string DisplayName, int DeviceCount, bool Replaced);

/// <summary>
/// The chip library on disk: packs bundled with the app under builtin/, packs the user imported
/// under external/. An external source wins over a built-in one for a chip of the same name.
/// </summary>
public sealed class DeviceLibrary(string directory)
{
    public const string External = "external", Builtin = "builtin";
    private readonly Dictionary<string, (DateTime Written, CmsisPack Pack)> _cache = [];

    public string BuiltinDirectory => Path.Combine(directory, Builtin);
    private string ExternalDirectory => Path.Combine(directory, External);

    public IReadOnlyList<DeviceLibrarySource> ListSources(bool includeBuiltin)
        => Packs(includeBuiltin).Select(x => new DeviceLibrarySource(x.Id, Display(x.Pack), x.Kind, x.Pack.Devices.Count)).ToArray();

    public IReadOnlyList<DeviceLibraryDevice> ListDevices()
    {
        var devices = new Dictionary<string, DeviceLibraryDevice>(StringComparer.OrdinalIgnoreCase);
        // External packs come first, so the first source to claim a name keeps it.
        foreach (var (id, _, pack, _) in Packs(true))
            foreach (var device in pack.Devices)
                devices.TryAdd(device.Name, new(device.Name, id, Display(pack)));
        return devices.Values.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public DeviceLibraryImportResult ImportExternal(byte[] data, string fileName)
    {
        var pack = CmsisPack.Parse(data, fileName);
        if (pack.Devices.Count == 0) throw new InvalidDataException($"{fileName} 中没有任何芯片定义。");
        Directory.CreateDirectory(ExternalDirectory);
        var id = External + ":" + Key(pack);
        var path = Path.Combine(ExternalDirectory, Key(pack) + ".pack");
        var replaced = File.Exists(path);
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, data);
        File.Move(temporary, path, true);
        return new(id, Display(pack), pack.Devices.Count, replaced);
    }

    public void RemoveExternal(string id)
    {
        var source = Packs(false).FirstOrDefault(x => x.Id == id) ?? throw new InvalidOperationException($"没有外部来源 {id}。");
        File.Delete(source.Path);
    }

    public CmsisPack ReadSource(string id)
        => Packs(true).FirstOrDefault(x => x.Id == id)?.Pack ?? throw new InvalidOperationException($"芯片库中没有来源 {id}。");

    /// <summary>The pack file that serves a chip, with the same precedence as <see cref="ListDevices"/>.</summary>
    public string? FindPackFile(string device)
        => Packs(true).FirstOrDefault(x => x.Pack.Devices.Any(d => string.Equals(d.Name, device, StringComparison.OrdinalIgnoreCase)))?.Path;

    private sealed record Entry(string Id, string Kind, CmsisPack Pack, string Path);

    private List<Entry> Packs(bool includeBuiltin)
    {
        var result = new List<Entry>();
        foreach (var kind in includeBuiltin ? new[] { External, Builtin } : [External])
        {
            var folder = Path.Combine(directory, kind);
            if (!Directory.Exists(folder)) continue;
            foreach (var path in Directory.GetFiles(folder, "*.pack").Order(StringComparer.Ordinal))
            {
                lock (_cache)
                {
                    var written = File.GetLastWriteTimeUtc(path);
                    if (!_cache.TryGetValue(path, out var entry) || entry.Written != written)
                        _cache[path] = entry = (written, CmsisPack.Load(path));
                    result.Add(new(kind + ":" + Key(entry.Pack), kind, entry.Pack, path));
                }
            }
        }
        return result;
    }

    private static string Key(CmsisPack pack) => string.Join("_", $"{pack.Vendor}.{pack.Name}".Split(Path.GetInvalidFileNameChars()));
    private static string Display(CmsisPack pack) => string.IsNullOrEmpty(pack.Vendor) ? pack.Name : $"{pack.Vendor} {pack.Name}";
}
