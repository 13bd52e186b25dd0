/*
 * Integration tests for the USB programmer path. They drive a real AlreroClient over the libusb
 * transport, and the main window through the headless Avalonia UI helpers, reading and setting
 * private state by name. Creating the TestApp.Unplugged file is how each test makes the programmer
 * vanish; a finally block always deletes it so that later steps, and later tests, see the
 * programmer again. The tests also cover format planning, bootloader discovery, the bounded
 * traffic-log ring and the background device monitor's snapshots.
 */
using System.Reflection;
using Alrero.Offline.Desktop;
using Alrero.Offline.Host.Core;
using Alrero.Offline.Host.Usb;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Headless.XUnit;

namespace Alrero.Tests;

public class UsbTests
{
    /// <summary>
    /// Builds a client on the libusb transport and connects it. The traffic log has both flags off
    /// unless the caller supplies one.
    /// </summary>
    private static async Task<AlreroClient> ConnectAsync(UsbTrafficLog? log = null)
    {
        var client = new AlreroClient(new LibUsbAlreroTransport(log ?? new UsbTrafficLog(false, false)));
        await client.ConnectAsync();
        return client;
    }

    [AvaloniaFact]
    public async Task Window_connects_the_programmer_by_itself_and_follows_unplugging()
    {
        var window = await Ui.OpenAsync();
        Assert.Equal("APPLICATION · USB", Ui.Get<TextBlock>(window, "_connectionMode").Text);
        Assert.Equal("4 MiB", Ui.Get<TextBlock>(window, "_connectionCapacity").Text);
        Assert.Contains("UID:", ToolTip.GetTip(Ui.Get<TextBlock>(window, "_connection")) as string);
        File.WriteAllText(TestApp.Unplugged, "");
        try { await Ui.Until(() => !Ui.Get<bool>(window, "_displayConnected"), "unplugging was not noticed"); }
        finally { File.Delete(TestApp.Unplugged); }
        // Deleting the marker file must bring the connection back with no user action.
        await Ui.Until(() => Ui.Get<bool>(window, "_displayConnected"), "the programmer was not reconnected");
        // 断开 stays disconnected although the programmer is still on the bus.
        await Task.Delay(300);
        var disconnect = Ui.Get<StackPanel>(window, "_toolbar").GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "断开");
        await Ui.RunAsync(window, () => disconnect.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)));
        // The long wait gives automatic reconnection time to run, so the assertion below shows
        // that it chose not to.
        await Task.Delay(2500);
        Assert.False(Ui.Get<bool>(window, "_displayConnected"));
        await Ui.CloseAsync(window);
    }

    [AvaloniaFact]
    public async Task Programmer_leaving_during_a_device_operation_fails_it_unless_the_operation_expected_it()
    {
        var window = await Ui.OpenAsync(connected: false);
        // Pretends an operation is running on the device at location 1-2, so an empty snapshot
        // means that device left.
        Ui.Set(window, "_activeDeviceLocation", "1-2");
        Ui.Set(window, "_expectedDeviceTransition", true);
        // Invokes the private reconciler by reflection; its result is cast to Task<bool> and
        // awaited.
        await (Task<bool>)Ui.Call(window, "ReconcileDeviceSnapshotAsync", new UsbDeviceSnapshot([], false))!;
        Assert.False(Ui.Get<bool>(window, "_deviceRemovedDuringOperation"));
        Ui.Set(window, "_expectedDeviceTransition", false);
        await (Task<bool>)Ui.Call(window, "ReconcileDeviceSnapshotAsync", new UsbDeviceSnapshot([], false))!;
        Assert.True(Ui.Get<bool>(window, "_deviceRemovedDuringOperation"));
        // Clears the fake active device before closing.
        Ui.Set(window, "_activeDeviceLocation", null);
        await Ui.CloseAsync(window);
    }

    [Fact]
    public async Task Format_plans_pools_from_nor_size_and_refuses_bad_capacity()
    {
        var client = await ConnectAsync();
        var result = await client.FormatAsync(256 * 1024);
        // With 256 KiB pools, the expected count is (4096 - 64) / 256 = 4032 / 256, which integer
        // division truncates to 15. This matches the 15 in the config below.
        Assert.Equal((4 * 1024 - 64) / 256, result.SlotCount);
        var layout = await client.GetDeviceLayoutAsync();
        // The write count is copied from the device, so only the slot count and pool size are
        // checked.
        Assert.Equal(new AlreroDeviceConfig(15, 256 * 1024, layout.Config!.WriteCount), layout.Config);
        Assert.All(layout.Slots, slot => Assert.Equal("empty", slot.State));
        // A pool size of 1000 is refused, with a message naming 4 KiB.
        var refused = await Assert.ThrowsAsync<AlreroDeviceException>(() => client.FormatAsync(1000));
        Assert.Contains("4 KiB", refused.Message);
        await client.DisconnectAsync();
        Assert.False(client.IsConnected);
        // Once disconnected, a device request fails with IOException.
        await Assert.ThrowsAsync<IOException>(() => client.RefreshDeviceInfoAsync());
    }

    [Fact]
    public async Task Bootloader_layout_comes_from_service_one_alone()
    {
        // Uses the window's private smoke-test transport, found by reflection, in place of USB
        // hardware.
        var type = typeof(MainWindow).GetNestedType("DiscoverySmokeTransport", BindingFlags.NonPublic)!;
        var transport = (IAlreroTransport)Activator.CreateInstance(type)!;
        type.GetProperty("Present")!.SetValue(transport, true);
        var client = new AlreroClient(transport);
        await client.ConnectAsync();
        var layout = await client.GetDeviceLayoutAsync();
        Assert.Equal("bootloader", layout.Device.Mode);
        Assert.Null(layout.Config);
        Assert.Empty(layout.Slots);
        // The transport must have answered exactly one info request; the bootloader layout is
        // built from that reply alone.
        Assert.Equal(1, type.GetProperty("InfoRequests")!.GetValue(transport));
    }

    [Fact]
    public async Task Traffic_log_traces_transfers_only_when_enabled_and_keeps_a_bounded_ring()
    {
        var log = new UsbTrafficLog(false, true, capacity: 3);
        var client = await ConnectAsync(log);
        await client.RefreshDeviceInfoAsync();
        // Nothing is recorded while the log is disabled.
        Assert.Empty(log.Read(0).Entries);
        log.SetEnabled(true);
        await client.RefreshDeviceInfoAsync();
        var traced = log.Read(0);
        Assert.Equal(["OUT", "IN"], traced.Entries.Select(e => e.Direction));
        // The first outgoing packet must match the pattern, with any byte in the middle position.
        Assert.Matches("^680000..01$", traced.Entries[0].Hex);
        await client.RefreshDeviceInfoAsync();
        var wrapped = log.Read(traced.Cursor);
        // With capacity 3, the third refresh adds two transfers. The cursor must advance by
        // exactly 2, and the dropped count plus the entries returned must total 2.
        Assert.Equal((2L, 1L), (wrapped.Cursor - traced.Cursor, wrapped.Dropped + wrapped.Entries.Count - 1));
        log.Clear();
        Assert.Empty(log.Read(0).Entries);
        await client.DisconnectAsync();
    }

    [Fact]
    public async Task Monitor_reports_the_programmer_arriving_and_leaving()
    {
        var seen = new List<UsbDeviceSnapshot>();
        // The callback can run off the test thread, so the list is only touched under its lock.
        var monitor = new UsbDeviceMonitor(snapshot => { lock (seen) seen.Add(snapshot); return Task.FromResult(true); }, _ => { });
        monitor.Start();
        await Ui.Until(() => { lock (seen) return seen.Count == 1; }, "no first snapshot");
        File.WriteAllText(TestApp.Unplugged, "");
        try { await Ui.Until(() => { lock (seen) return seen.Count == 2; }, "removal was not reported"); }
        finally { File.Delete(TestApp.Unplugged); }
        monitor.RequestScan();
        await Ui.Until(() => { lock (seen) return seen.Count >= 3; }, "a requested scan was not reported");
        await monitor.DisposeAsync();
        Assert.Equal(["1-2"], seen[0].Locations);
        Assert.Empty(seen[1].Locations);
        Assert.False(seen[0].Requested);
    }
}
