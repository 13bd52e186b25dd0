using System.Runtime.InteropServices;

namespace Alrero.Offline.Host.Usb;

/// <summary>The few libusb-1.0 calls the host needs, and the programmer's USB identity.</summary>
internal static unsafe partial class LibUsb
{
    public const ushort VendorId = 0x1209, ProductId = 0xA1E0;
    public const int ErrorNoDevice = -4, ErrorTimeout = -7;
    private const string Library = "libusb-1.0";

    [StructLayout(LayoutKind.Sequential)]
    public struct DeviceDescriptor
    {
        public byte bLength, bDescriptorType;
        public ushort bcdUSB;
        public byte bDeviceClass, bDeviceSubClass, bDeviceProtocol, bMaxPacketSize0;
        public ushort idVendor, idProduct, bcdDevice;
        public byte iManufacturer, iProduct, iSerialNumber, bNumConfigurations;
    }

    [LibraryImport(Library, EntryPoint = "libusb_init")] public static partial int Init(out nint context);
    [LibraryImport(Library, EntryPoint = "libusb_exit")] public static partial void Exit(nint context);
    [LibraryImport(Library, EntryPoint = "libusb_get_device_list")] private static partial nint GetDeviceList(nint context, out nint* list);
    [LibraryImport(Library, EntryPoint = "libusb_free_device_list")] private static partial void FreeDeviceList(nint* list, int unref);
    [LibraryImport(Library, EntryPoint = "libusb_get_device_descriptor")] private static partial int GetDeviceDescriptor(nint device, out DeviceDescriptor descriptor);
    [LibraryImport(Library, EntryPoint = "libusb_get_bus_number")] private static partial byte GetBusNumber(nint device);
    [LibraryImport(Library, EntryPoint = "libusb_get_port_numbers")] private static partial int GetPortNumbers(nint device, byte* ports, int length);
    [LibraryImport(Library, EntryPoint = "libusb_open")] private static partial int Open(nint device, out nint handle);
    [LibraryImport(Library, EntryPoint = "libusb_close")] public static partial void Close(nint handle);
    [LibraryImport(Library, EntryPoint = "libusb_claim_interface")] public static partial int ClaimInterface(nint handle, int number);
    [LibraryImport(Library, EntryPoint = "libusb_release_interface")] public static partial int ReleaseInterface(nint handle, int number);
    [LibraryImport(Library, EntryPoint = "libusb_bulk_transfer")] public static partial int BulkTransfer(nint handle, byte endpoint, byte* data, int length, out int transferred, uint timeout);

    /// <summary>Bus-ports locations ("1-2.3") of every attached Alrero programmer.</summary>
    public static List<string> FindProgrammers(nint context) => Scan(context, false, null, out _);

    /// <summary>Opens the programmer at <paramref name="location"/>, or the first one when null.</summary>
    public static nint OpenProgrammer(nint context, string? location, out string? opened)
    {
        Scan(context, true, location, out var handle);
        opened = handle.Location;
        return handle.Handle;
    }

    private static List<string> Scan(nint context, bool openOne, string? wanted, out (nint Handle, string? Location) open)
    {
        open = default;
        var found = new List<string>();
        var count = (long)GetDeviceList(context, out var list);
        if (count < 0) throw new IOException($"无法读取 USB 设备列表（libusb {count}）。");
        var ports = stackalloc byte[8];
        try
        {
            for (var i = 0; i < count; i++)
            {
                if (GetDeviceDescriptor(list[i], out var descriptor) != 0 ||
                    descriptor.idVendor != VendorId || descriptor.idProduct != ProductId) continue;
                var depth = GetPortNumbers(list[i], ports, 8);
                var location = GetBusNumber(list[i]) + "-" + string.Join(".", new ReadOnlySpan<byte>(ports, Math.Max(depth, 0)).ToArray());
                found.Add(location);
                if (openOne && (wanted is null || wanted == location))
                {
                    var rc = Open(list[i], out var handle);
                    if (rc != 0) throw new IOException($"无法打开 Alrero Offline 设备 {location}（libusb {rc}）。");
                    open = (handle, location);
                    return found;
                }
            }
            return found;
        }
        finally { FreeDeviceList(list, 1); }
    }
}
