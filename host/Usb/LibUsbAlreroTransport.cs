/*
 * Runs bulk transfers to the programmer through libusb on pool threads, each returned as a task.
 * The context is created on the first connect and kept until disposal. The device handle is opened
 * and released under one lock, and every transfer takes the same lock. A transfer that reports the
 * device gone, or a presence check that no longer finds its bus location, releases the handle, so
 * IsConnected turns false on its own. Each transfer is recorded in the traffic log, whether it
 * succeeds or fails.
 */
using Alrero.Offline.Host.Core;

namespace Alrero.Offline.Host.Usb;

public interface IUsbConnectionIdentity
{
    /// <summary>Bus and port path of the connected device, such as "1-2.3"; null when not connected.</summary>
    string? UsbLocation { get; }
}

/// <summary>The programmer's bulk pipe through libusb-1.0: interface 0, endpoints 0x01 out and 0x81 in.</summary>
public sealed unsafe class LibUsbAlreroTransport(UsbTrafficLog log) : IAlreroTransport, IUsbConnectionIdentity
{
    private const byte OutEndpoint = 0x01, InEndpoint = 0x81;
    /// <summary>
    /// Every use of _handle goes through this lock, so Release cannot close the handle while a bulk
    /// transfer is still using it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Zero means none. The context outlives disconnects and is exited only in DisposeAsync.
    /// </summary>
    private nint _context, _handle;

    public string? UsbLocation { get; private set; }
    public bool IsConnected => _handle != 0;

    public Task ConnectAsync(CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        lock (_lock)
        {
            // Already connected: the call returns without opening anything again.
            if (_handle != 0) return;
            try
            {
                // Init runs only while no context exists. A missing native library is rethrown as
                // IOException, so callers handle one exception type.
                if (_context == 0 && LibUsb.Init(out _context) != 0) throw new IOException("无法初始化 libusb。");
            }
            catch (DllNotFoundException ex) { throw new IOException("本机没有可用的 libusb-1.0：" + ex.Message); }
            var handle = LibUsb.OpenProgrammer(_context, null, out var location);
            if (handle == 0) throw new IOException("未找到 Alrero Offline 设备。");
            var rc = LibUsb.ClaimInterface(handle, 0);
            // The handle is closed when the claim fails, so a failed connect leaves _handle at
            // zero and nothing open.
            if (rc != 0) { LibUsb.Close(handle); throw new IOException($"无法占用 Alrero Offline 的 USB 接口（libusb {rc}）。"); }
            _handle = handle; UsbLocation = location;
        }
    }, cancellationToken);

    public Task<bool> CheckConnectionAsync(CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        lock (_lock)
        {
            // Presence is judged by the location string in a fresh enumeration. If the device is
            // plugged into another port, its location changes and the handle is released.
            if (_handle != 0 && !LibUsb.FindProgrammers(_context).Contains(UsbLocation!)) Release();
            return _handle != 0;
        }
    }, cancellationToken);

    public Task DisconnectAsync()
    {
        lock (_lock) Release();
        return Task.CompletedTask;
    }

    public Task WriteAsync(ReadOnlyMemory<byte> data, int timeoutMs, CancellationToken cancellationToken = default)
        => Task.Run(() => { Transfer(OutEndpoint, data.ToArray(), data.Length, timeoutMs); }, cancellationToken);

    public Task<int> ReadAsync(Memory<byte> buffer, int timeoutMs, CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        // Only the transferred count is copied back; bytes of the buffer past it are left as they
        // were.
        var data = new byte[buffer.Length];
        var count = Transfer(InEndpoint, data, data.Length, timeoutMs);
        data.AsSpan(0, count).CopyTo(buffer.Span);
        return count;
    }, cancellationToken);

    private int Transfer(byte endpoint, byte[] data, int length, int timeoutMs)
    {
        lock (_lock)
        {
            if (_handle == 0) throw new IOException("设备未连接。");
            int rc, transferred;
            fixed (byte* pointer = data) rc = LibUsb.BulkTransfer(_handle, endpoint, pointer, length, out transferred, (uint)timeoutMs);
            // Logging happens before the result is checked, so timeouts and failures also appear,
            // with whatever bytes did get through.
            log.Record(endpoint == OutEndpoint ? "OUT" : "IN", endpoint, data.AsSpan(0, transferred), length, rc);
            // The handle is released before throwing, so IsConnected already reads false when the
            // caller sees the error.
            if (rc == LibUsb.ErrorNoDevice) Release();
            if (rc != 0) throw new IOException(rc == LibUsb.ErrorTimeout ? "设备响应超时。" : $"USB 传输失败（libusb {rc}）。");
            return transferred;
        }
    }

    private void Release()
    {
        // Safe to call twice: a second call finds zero and returns.
        if (_handle == 0) return;
        LibUsb.ReleaseInterface(_handle, 0);
        LibUsb.Close(_handle);
        _handle = 0; UsbLocation = null;
    }

    public ValueTask DisposeAsync()
    {
        lock (_lock)
        {
            Release();
            // Once the context is zeroed, a later ConnectAsync would initialise a new one.
            if (_context != 0) LibUsb.Exit(_context);
            _context = 0;
        }
        return ValueTask.CompletedTask;
    }
}
