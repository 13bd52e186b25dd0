namespace Alrero.Offline.Host.Usb;

/// <summary>Alrero programmers on the bus at one scan; Requested marks an unchanged scan someone asked for.</summary>
public sealed record UsbDeviceSnapshot(IReadOnlyList<string> Locations, bool Requested);

/// <summary>
/// Polls libusb's device list about once a second, and at once on <see cref="RequestScan"/>, and
/// hands each changed or requested snapshot to the window. A snapshot the window has not
/// settled yet (it answers false) counts as unseen, so the next scan hands it over again.
/// </summary>
public sealed class UsbDeviceMonitor(Func<UsbDeviceSnapshot, Task<bool>> reconcile, Action<string> log) : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _wake = new(0);
    private Task _loop = Task.CompletedTask;
    private int _requested;

    public void Start() => _loop = Task.Run(RunAsync);

    public void RequestScan()
    {
        Interlocked.Exchange(ref _requested, 1);
        _wake.Release();
    }

    private async Task RunAsync()
    {
        nint context;
        try
        {
            if (LibUsb.Init(out context) != 0) { log("USB 初始化失败，自动检测设备已停用。"); return; }
        }
        catch (DllNotFoundException ex) { log("本机没有可用的 libusb-1.0，自动检测设备已停用：" + ex.Message); return; }
        IReadOnlyList<string>? last = null;
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    var locations = LibUsb.FindProgrammers(context);
                    var changed = last is null || !locations.SequenceEqual(last);
                    if (Interlocked.Exchange(ref _requested, 0) == 1 || changed)
                        last = await reconcile(new(locations, !changed)) ? locations : null;
                }
                catch (Exception ex) when (!_stop.IsCancellationRequested) { log("USB 设备扫描失败：" + ex.Message); }
                try { await _wake.WaitAsync(1000, _stop.Token); }
                catch (OperationCanceledException) { }
            }
        }
        finally { LibUsb.Exit(context); }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        await _loop;
    }
}
