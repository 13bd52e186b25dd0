using Alrero.Offline.Host.Services;

namespace Alrero.Offline.Host.Packaging;

/// <summary>Which pack file serves a chip, over the window's own library.</summary>
public sealed class PackCatalog(DeviceLibrary library)
{
    public string ResolvePack(string device)
        => library.FindPackFile(device) ?? throw new InvalidOperationException($"芯片库中没有 {device}，请先导入其 CMSIS-Pack。");
}
