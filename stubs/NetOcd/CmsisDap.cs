// Stand-in for the NetOcd CMSIS-DAP probe library, which no registry serves. It offers only the
// members NetOcdService calls: one simulated CMSIS-DAP v2 probe whose target keeps a flash memory
// laid out by the flash algorithm it is given. Erase, program and read really change and return
// that memory (for the life of the process). The target counts as detached while the file named
// by NETOCD_STANDIN_DETACHED exists.
namespace NetOcd.Probes.CmsisDap;

public sealed record CmsisDapProbeInfo(string SerialNumber, string Product, string UsbLocation);

/// <summary>A target flash as its algorithm describes it: range, page size, erased value and sectors.</summary>
public sealed record FlashLayout(uint Start, uint Size, uint PageSize, byte EmptyValue, IReadOnlyList<(uint Address, uint Size)> Sectors);

public static class CmsisDapProbe
{
    public const string Serial = "NOCD-SIM-0001";

    public static IReadOnlyList<CmsisDapProbeInfo> Enumerate() => [new(Serial, "NetOcd CMSIS-DAP v2 (simulated)", "1-4")];

    public static CmsisDapSession Open(string serialNumber) => serialNumber == Serial
        ? new CmsisDapSession()
        : throw new IOException($"CMSIS-DAP probe {serialNumber} not found.");
}

public sealed class CmsisDapSession : IDisposable
{
    private static readonly object Gate = new();
    private static FlashLayout? _layout;
    private static byte[] _flash = [];
    private bool _connected, _algorithm;

    public static bool TargetAttached
        => Environment.GetEnvironmentVariable("NETOCD_STANDIN_DETACHED") is not { Length: > 0 } path || !File.Exists(path);

    /// <summary>Connects over SWD; fails like a real probe when no target answers.</summary>
    public uint Connect(uint frequency, bool underReset)
    {
        if (frequency is < 1_000 or > 50_000_000) throw new ArgumentOutOfRangeException(nameof(frequency), $"SWD clock {frequency} Hz is out of range.");
        if (!TargetAttached) throw new IOException("No target responded on SWD (DP IDCODE read failed).");
        _connected = true;
        return 0x2BA01477; // The DP IDCODE of a Cortex-M SW-DP.
    }

    public void LoadFlashAlgorithm(uint loadAddress, byte[] code, FlashLayout layout)
    {
        Check();
        if (code.Length == 0) throw new ArgumentException("Empty flash algorithm.", nameof(code));
        lock (Gate)
        {
            // The simulated flash lives as long as the process; a different layout means another chip.
            if (_layout is null || _layout.Start != layout.Start || _layout.Size != layout.Size)
            {
                _flash = new byte[layout.Size];
                _flash.AsSpan().Fill(layout.EmptyValue);
            }
            _layout = layout;
        }
        _algorithm = true;
    }

    public void EraseChip()
    {
        lock (Gate) { Ready(); _flash.AsSpan().Fill(_layout!.EmptyValue); }
    }

    public void EraseSector(uint address)
    {
        lock (Gate)
        {
            Ready();
            var sector = _layout!.Sectors.FirstOrDefault(s => s.Address == address);
            if (sector.Size == 0) throw new IOException($"EraseSector(0x{address:X8}) failed: not a sector start.");
            _flash.AsSpan((int)(address - _layout.Start), (int)sector.Size).Fill(_layout.EmptyValue);
        }
    }

    /// <summary>Programs one page; like NOR flash, programming can only clear bits of the erased value.</summary>
    public void ProgramPage(uint address, ReadOnlySpan<byte> data)
    {
        lock (Gate)
        {
            Ready();
            if (data.Length > _layout!.PageSize || address < _layout.Start || address - _layout.Start + (uint)data.Length > _layout.Size)
                throw new IOException($"ProgramPage(0x{address:X8}, {data.Length}) failed: outside flash or larger than a page.");
            var target = _flash.AsSpan((int)(address - _layout.Start), data.Length);
            for (var i = 0; i < data.Length; i++)
                target[i] = _layout.EmptyValue == 0xFF ? (byte)(target[i] & data[i]) : (byte)(target[i] | data[i]);
        }
    }

    public byte[] ReadMemory(uint address, int length)
    {
        lock (Gate)
        {
            Ready();
            if (address < _layout!.Start || address - _layout.Start + (uint)length > _layout.Size)
                throw new IOException($"Memory read at 0x{address:X8} faulted.");
            return _flash.AsSpan((int)(address - _layout.Start), length).ToArray();
        }
    }

    public void Reset() => Check();

    private void Check()
    {
        if (!_connected) throw new InvalidOperationException("Not connected.");
        if (!TargetAttached) throw new IOException("Target lost (SWD fault).");
    }

    private void Ready()
    {
        Check();
        if (!_algorithm) throw new InvalidOperationException("No flash algorithm loaded.");
    }

    public void Dispose() => _connected = false;
}
