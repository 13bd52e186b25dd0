/*
 * Builds the main window's styled layout pieces and holds its event handlers, option labels and
 * two in-memory discovery doubles. The static builders wrap content in a notice card, an expander,
 * a wrapping row or a grid with a footer. The handlers cancel work, reload the library, poll
 * traffic and restart monitoring. The doubles let discovery run with no hardware: the probe
 * service only lists probes and throws on any target call, and the transport answers one info
 * request with a canned frame that the next read returns.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Alrero.Offline.Host.Core;
using Alrero.Offline.Host.Services;
using Alrero.Offline.Host.Services.Online;
using Alrero.Offline.Host.Support;
using Alrero.Offline.Host.Usb;
using NetOcd.Probes.CmsisDap;

namespace Alrero.Offline.Desktop;

public sealed partial class MainWindow : Window
{
    private static Control Notice(string title, string text)
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(Heading(title)); panel.Children.Add(Caption(text));
        // The background and border brush are set after Surface returns, so they replace whatever
        // that helper applied.
        var border = Surface(panel, 16); border.Background = Brush("#F0F2F5"); border.BorderBrush = Brush(ThemeBorder); return border;
    }

    private static Control Fold(string title, Control content)
    {
        var expander = new Expander { Header = title, HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new(0), FontSize = 14 };
        // A left-only 2-pixel border with rounded right corners draws an accent bar down the left
        // edge of the folded body.
        var body = new Border { Child = content, Background = Brush("#F5F6F8"), BorderBrush = Brush("#B9C1CE"),
            BorderThickness = new(2,0,0,0), CornerRadius = new(0,5,5,0), Margin = new(14,0,14,14), Padding = new(18,16) };
        expander.Content = body;
        return expander;
    }

    private static Control ActionRow(params Control[] controls)
    {
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var control in controls)
        {
            // Each control's margin is overwritten, so any margin the caller set is lost; the
            // 12-unit right margin spaces the items.
            control.Margin = new(0,0,12,0);
            control.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(control);
        }
        return row;
    }

    private static Control WithActionFooter(Control body, params Control[] actions)
    {
        // The body in row 0 takes all remaining height, while the footer row is only as tall as
        // its content.
        var grid = new Grid { RowDefinitions = new("*,Auto") };
        grid.Children.Add(body);
        var footer = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 14 };
        for (int index = 0; index < actions.Length; index++)
        {
            // Only the last action goes to the right-hand Auto column; all earlier ones share
            // column 0. For three actions, indexes 0 and 1 land in column 0 and index 2 in column
            // 1; a single action goes to column 1.
            Grid.SetColumn(actions[index], index == actions.Length - 1 ? 1 : 0);
            actions[index].VerticalAlignment = VerticalAlignment.Center;
            footer.Children.Add(actions[index]);
        }
        var separator = new Border { Child = footer, Padding = new(0,14), Margin = new(0,12,0,0),
            BorderBrush = Brush(ThemeBorder), BorderThickness = new(0,1,0,0) };
        Grid.SetRow(separator, 1); grid.Children.Add(separator);
        return grid;
    }

    private static readonly string[] PageNames = ["脱机烧录", "在线烧录", "芯片库", "设备升级", "设备格式化"];

    /// <summary>
    /// Both the token source and the job are cancelled, each skipped when null, and the status text
    /// changes at once rather than waiting for the operation to stop.
    /// </summary>
    private void Cancel(object? sender, RoutedEventArgs e) { _operationCancellation?.Cancel(); _job?.Cancel(); _state.Text = "正在取消…"; }
    private void Lifecycle(object? sender, EventArgs e) => StartOperation("加载芯片库", ReloadLibraryAsync, false, false);
    private void PollTraffic(object? sender, EventArgs e) => ReadTraffic();
    /// <summary>
    /// The null-forgiving operator assumes _deviceMonitor was assigned before this handler fires.
    /// </summary>
    private void Resume(object? sender, EventArgs e) { _timer.Start(); _deviceMonitor!.Start(); }
    /// <summary>
    /// The records override ToString so list and combo controls show a readable label instead of
    /// the record's default text.
    /// </summary>
    private sealed record Choice<T>(T Value, string Label) { public override string ToString() => Label; }
    private sealed record DeviceOption(DeviceLibraryDevice Device) { public override string ToString() => $"{Device.Name} · {Device.SourceName}"; }
    private sealed record ProbeOption(ProbeView Probe) { public override string ToString() => $"{Probe.Product} · {Probe.UniqueId}"; }
    private sealed record SourceOption(DeviceLibrarySource Source) { public override string ToString() => $"{Source.DisplayName} · {Source.Kind} · {Source.Id}"; }
    private sealed class DiscoverySmokeProbes : INetOcdService
    {
        public Func<IReadOnlyList<ProbeView>>? Enumerate { get; set; }
        public IReadOnlyList<ProbeView> Items { get; set; } = [];
        /// <summary>
        /// A set Enumerate delegate takes precedence over Items, which defaults to an empty list.
        /// </summary>
        public IReadOnlyList<ProbeView> ListProbes() => Enumerate?.Invoke() ?? Items;
        /// <summary>
        /// Discovery must only list probes, so any call that would reach a target throws.
        /// </summary>
        public Task<TargetStatusView> GetTargetStatusAsync(FlashRequest request, string packPath, TimeSpan timeout, CancellationToken cancellationToken) => throw new InvalidOperationException("Discovery must not communicate with a target MCU.");
        public Task<FlashResultView> FlashAsync(FlashRequest request, string packPath, IProgress<FlashProgress>? progress, CancellationToken cancellationToken) => throw new InvalidOperationException("Discovery must not start a flash operation.");
    }

    private sealed class DiscoverySmokeTransport : IAlreroTransport, IUsbConnectionIdentity
    {
        /// <summary>
        /// Holds the reply that WriteAsync prepares for the next ReadAsync.
        /// </summary>
        private byte[] _response = [];
        public bool Present { get; set; }
        public string UsbLocation { get; set; }
        public bool IsConnected { get; private set; }
        public int ConnectAttempts { get; private set; }
        public int InfoRequests { get; private set; }
        public Task ConnectAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ConnectAttempts++;
            if (!Present) throw new IOException("Device is not present.");
            IsConnected = true;
            return Task.CompletedTask;
        }
        /// <summary>
        /// The compound assignment latches IsConnected to false once Present is false, and it stays
        /// false until ConnectAsync succeeds again.
        /// </summary>
        public Task<bool> CheckConnectionAsync(CancellationToken cancellationToken = default) => Task.FromResult(IsConnected &= Present);
        public Task DisconnectAsync() { IsConnected = false; return Task.CompletedTask; }
        public Task WriteAsync(ReadOnlyMemory<byte> data, int timeoutMs, CancellationToken cancellationToken = default)
        {
            // The request must arrive while connected and carry 1 at byte index 4; byte 3 is
            // echoed into the reply.
            if (!IsConnected || data.Span[4] != 1) throw new InvalidOperationException("Only connected Service01 discovery is expected.");
            InfoRequests++;
            var payload = System.Text.Encoding.UTF8.GetBytes("product name: Alrero Offline Bootloader. UID:ABC.");
            // Bytes 1 and 3 of the 4-byte body header are set, byte 3 holding the payload length,
            // which therefore must fit in one byte; the UTF-8 text follows from offset 4.
            var body = new byte[payload.Length + 4]; body[1] = 1; body[3] = (byte)payload.Length; payload.CopyTo(body, 4);
            _response = new AlreroFrame(104, 0, 1, data.Span[3], body).Encode();
            return Task.CompletedTask;
        }
        public Task<int> ReadAsync(Memory<byte> buffer, int timeoutMs, CancellationToken cancellationToken = default)
        {
            // The pending reply is returned once and then cleared, so a second read without a new
            // write returns 0.
            int count = _response.Length; _response.CopyTo(buffer); _response = []; return Task.FromResult(count);
        }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
