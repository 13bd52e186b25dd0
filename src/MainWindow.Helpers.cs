/*
 * Builds MainWindow's small controls and hex file cards, prepares the data folder and seeds
 * bundled packs, shows OTA progress, and answers the USB monitor. ReconcileDeviceSnapshotAsync
 * runs on the UI thread and reads window state such as _busy, _mode, _sessionUsbLocation and
 * _displayConnected. It starts background work through StartOperation and never waits for that
 * work to finish. Returning false marks the snapshot as unsettled, so the monitor hands it over
 * again on a later scan. VerifyDiscoveryAsync drives that method directly with hand-made snapshots
 * and polls the window until each expected state appears.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Alrero.Offline.Host.Core;
using Alrero.Offline.Host.Services.Online;
using Alrero.Offline.Host.Usb;

namespace Alrero.Offline.Desktop;

public sealed partial class MainWindow : Window
{
    private static StackPanel Page() => new() { Spacing = 12 };

    private static TextBlock Heading(string text)
        => new() { Text = text, FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = Brush(ThemeText), TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// First throws when the selected value is not among the values, so callers must pass one of
    /// them.
    /// </summary>
    private static ComboBox Select<T>(IEnumerable<T> values, Func<T, string> label, T selected)
    {
        var items = values.Select(value => new Choice<T>(value, label(value))).ToArray();
        return new ComboBox
        {
            ItemsSource = items, HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedItem = items.First(item => EqualityComparer<T>.Default.Equals(item.Value, selected))
        };
    }

    /// <summary>
    /// Throws when nothing is selected, or when T differs from the type the box was built with.
    /// </summary>
    private static T Value<T>(ComboBox box) => ((Choice<T>)box.SelectedItem!).Value;

    private static TextBox Input(string placeholder) => new() { PlaceholderText = placeholder };

    private static TextBox ScriptInput() => new()
    {
        AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, MinHeight = 120, FontFamily = Typography.CodeFont,
        PlaceholderText = "每行一条指令：write / read / wait / delay / flm，# 开始注释"
    };

    private static TextBox ReadOnly(string placeholder) => new() { IsReadOnly = true, PlaceholderText = placeholder };

    private static StackPanel Field(string label, Control control)
    {
        var field = new StackPanel { Spacing = 6 };
        field.Children.Add(Caption(label));
        field.Children.Add(control);
        return field;
    }

    /// <summary>
    /// One equal star column per control; for example, three controls give three equal widths with
    /// 12 px gaps.
    /// </summary>
    private static Grid Row(params Control[] controls)
    {
        var row = new Grid { ColumnSpacing = 12 };
        for (var i = 0; i < controls.Length; i++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Grid.SetColumn(controls[i], i);
            controls[i].HorizontalAlignment = HorizontalAlignment.Stretch;
            row.Children.Add(controls[i]);
        }
        return row;
    }

    private static Button ActionButton(string text, Action action)
    {
        var button = new Button { Content = text };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>A button whose work awaits a picker or a dialog first; a failure lands in the log.</summary>
    private Button AsyncButton(string text, Func<Task> action) => ActionButton(text, async () =>
    {
        // The click handler is an async lambda with no task to await. Catching here keeps its
        // exceptions from escaping and sends them to the log.
        try { await action(); }
        catch (Exception ex) { AppendLog(ex.Message); }
    });

    private static ScrollViewer Scroll(Control content) => new() { Content = content, Padding = new(0, 0, 12, 0) };

    /// <summary>
    /// For example, ("bin", "hex") gives a "BIN 文件" entry matching *.bin and *.hex.
    /// </summary>
    private static FilePickerFileType FileType(string extension, string? extraExtension = null)
        => new(extension.ToUpperInvariant() + " 文件")
        {
            Patterns = extraExtension is null ? ["*." + extension] : ["*." + extension, "*." + extraExtension]
        };

    /// <summary>
    /// Matches the enum member names as strings. Any other name, including an empty one, gets the
    /// fallback label.
    /// </summary>
    private static string ActionLabel(string action) => action switch
    {
        nameof(TargetStartAction.Connect) => "直接连接",
        nameof(TargetStartAction.ResetConnect) => "复位后连接",
        nameof(TargetCompletionAction.Reset) => "复位运行",
        nameof(TargetCompletionAction.Run) => "直接运行",
        _ => "无动作"
    };

    /// <summary>The request spelling of an action, which the image builder parses back case-insensitively.</summary>
    private static string ActionText(string action) => action.ToLowerInvariant();

    private void RefreshFirmwareCards()
    {
        _firmwareCards.Children.Clear();
        // Each remove button captures its own path and rebuilds the card list without it.
        foreach (var path in _firmwarePaths)
            _firmwareCards.Children.Add(FirmwareCard(path, () => { _firmwarePaths = _firmwarePaths.Where(x => x != path).ToArray(); RefreshFirmwareCards(); }));
        _firmwareCards.Children.Add(AddCard("添加 HEX 文件（可多选）", async () =>
        {
            var paths = await PickAsync("选择目标 HEX", "hex", multiple: true);
            // Union keeps the existing order and drops paths already present, so picking the same
            // file twice adds it once.
            _firmwarePaths = _firmwarePaths.Union(paths).ToArray();
            RefreshFirmwareCards();
        }));
        ResizeHexCards(_firmwareCards);
    }

    private void RefreshOtaCard()
    {
        _otaCards.Children.Clear();
        // The OTA panel always holds exactly one card: either the chosen file or the add button.
        _otaCards.Children.Add(_otaPath is { } path
            ? FirmwareCard(path, () => { _otaPath = null; RefreshOtaCard(); })
            : AddCard("选择 APP / BL 升级 HEX", async () =>
            {
                var paths = await PickAsync("选择升级 HEX", "hex");
                // An empty pick leaves the panel unchanged.
                if (paths.Length == 0) return;
                _otaPath = paths[0];
                RefreshOtaCard();
            }));
        ResizeHexCards(_otaCards);
    }

    private Control AddCard(string text, Func<Task> pick)
    {
        var card = AsyncButton("＋ " + text, pick);
        card.Classes.Add("quiet");
        card.HorizontalAlignment = HorizontalAlignment.Stretch;
        card.HorizontalContentAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Stretch;
        card.VerticalContentAlignment = VerticalAlignment.Center;
        card.BorderBrush = Brush(ThemeBorder);
        card.BorderThickness = new(1);
        // The button fills a fixed-size grid that carries the margin; ResizeHexCards later changes
        // that grid's width.
        return new Grid { Width = 260, Height = 82, Margin = new(0, 0, 10, 8), Children = { card } };
    }

    /// <summary>Widens the cards so each row of the panel is filled: as many 260-wide columns as fit.</summary>
    private static void ResizeHexCards(WrapPanel panel)
    {
        // Before the first layout, Bounds is zero and cards keep their 260 width.
        var width = panel.Bounds.Width;
        if (width <= 0) return;
        // For example, a width of 820 gives 3 columns and cards of floor(273.33) - 10 = 263. With
        // the 10 margin, three cards take 819.
        var columns = Math.Max(1, (int)(width / 270));
        foreach (var card in panel.Children) card.Width = Math.Floor(width / columns) - 10;
    }

    private static string ResolveDataDirectory()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Alrero Offline");
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>Copies the packs bundled in the app's Packs folder into the library's built-in part, when new or changed.</summary>
    private static void SeedBuiltinLibrary(string library)
    {
        var bundled = Path.Combine(AppContext.BaseDirectory, "Packs");
        if (!Directory.Exists(bundled)) return;
        var builtin = Path.Combine(library, "builtin");
        Directory.CreateDirectory(builtin);
        foreach (var pack in Directory.GetFiles(bundled, "*.pack"))
        {
            var target = Path.Combine(builtin, Path.GetFileName(pack));
            // Copies when the target is missing, differs in size, or is older than the bundled
            // pack. A target of the same size that is newer is left alone.
            if (!File.Exists(target) || new FileInfo(target).Length != new FileInfo(pack).Length || File.GetLastWriteTimeUtc(target) < File.GetLastWriteTimeUtc(pack))
                File.Copy(pack, target, true);
        }
    }

    /// <summary>Runs work inside the operation StartOperation started, with that operation's token.</summary>
    private Task RunSerialOperationAsync(Func<CancellationToken, Task> work)
        => work(_operationCancellation?.Token ?? throw new InvalidOperationException("没有正在运行的设备操作。"));

    private void ApplyOtaProgress(AlreroOtaProgress progress)
    {
        _progress.IsIndeterminate = false;
        _progress.Value = progress.Percent;
        _state.Text = $"写入{(progress.Target == AlreroOtaTarget.Bootloader ? " BL 主体" : " APP")} · {progress.Percent:0.0}%";
    }

    /// <summary>
    /// Brings the window in line with what the USB monitor saw, and answers whether it already is.
    /// A device operation whose programmer left the bus is stopped as failed, unless the operation
    /// made it leave; on the online page the session is a probe, which this monitor does not
    /// follow. When idle, a programmer that appeared is connected and a connection whose
    /// programmer vanished is dropped; a requested scan of an unchanged bus only verifies the
    /// connection, so 断开 stays disconnected.
    /// </summary>
    private Task<bool> ReconcileDeviceSnapshotAsync(UsbDeviceSnapshot snapshot) => Dispatcher.UIThread.InvokeAsync(() =>
    {
        // Once closing, every snapshot is reported settled, so the monitor stops handing it over.
        if (_closing) return true;
        // This runs before the _busy test, so a removal still reaches the running operation; both
        // the token and the job are cancelled.
        if (IsDeviceMode && _activeDeviceLocation is { } active && !snapshot.Locations.Contains(active) && !_expectedDeviceTransition)
        {
            _deviceRemovedDuringOperation = true;
            _operationCancellation?.Cancel();
            _job?.Cancel();
        }
        // While busy, the snapshot stays unsettled and comes back on the next scan, about a second
        // later.
        if (_busy) return false;
        if (_mode == 1)
        {
            if (snapshot.Requested) StartOperation("刷新调试器", PollDeviceAsync, silent: true);
            return true;
        }
        // The session's programmer is gone, so the window disconnects. The answer stays false
        // until a later scan finds no session to drop.
        if (_sessionUsbLocation is { } session && !snapshot.Locations.Contains(session))
        {
            StartOperation("断开设备", async _ =>
            {
                await _client.DisconnectAsync();
                await Dispatcher.UIThread.InvokeAsync(SetDisconnected);
            }, silent: true);
            return false;
        }
        if (snapshot.Requested)
        {
            // Only a requested scan can trigger a presence check, and only if the last
            // verification is over 2 s old, so repeated requests do not stack checks.
            if (_client.IsConnected && Stopwatch.GetElapsedTime(_lastVerifiedPresenceAt) > TimeSpan.FromSeconds(2))
                StartOperation("检查设备", PollDeviceAsync, silent: true);
            return true;
        }
        // An empty bus, or a connection already shown, needs no action.
        if (snapshot.Locations.Count == 0 || _displayConnected) return true;
        // Unsettled until a scan finds it connected; asking for that scan at once keeps a quick 断开 from being undone.
        StartOperation("连接设备", async ct => { await ConnectAsync(ct); _deviceMonitor?.RequestScan(); }, silent: true);
        return false;
    }).GetTask();
}

public sealed partial class MainWindow
{
    /// <summary>
    /// Hidden regression entry of <c>--smoke-test</c>: a window on the discovery doubles connects
    /// a present bootloader, shows it disconnected once it is removed, and lists the given probes.
    /// </summary>
    internal static async Task VerifyDiscoveryAsync()
    {
        if (!Environment.GetCommandLineArgs().Contains("--smoke-test"))
            throw new InvalidOperationException("Discovery regression requires --smoke-test.");
        var transport = new DiscoverySmokeTransport { Present = true, UsbLocation = "3-1.2" };
        var probes = new DiscoverySmokeProbes { Items = [new ProbeView("SMOKE-DAP-1", "Smoke CMSIS-DAP", "3-4")] };
        var window = new MainWindow(transport, probes);
        window.Show();
        try
        {
            await Until(() => !window._busy, "The chip library must load.");
            // A present programmer in an unrequested snapshot takes the connect path.
            await window.ReconcileDeviceSnapshotAsync(new([transport.UsbLocation], false));
            await Until(() => window._displayConnected && window._connectionMode.Text == "BOOTLOADER · USB" && transport.InfoRequests > 0,
                "A present bootloader must be connected and shown.");
            transport.Present = false;
            // An empty, unrequested snapshot with a session takes the disconnect path.
            await window.ReconcileDeviceSnapshotAsync(new([], false));
            await Until(() => !window._displayConnected && window._connection.Text == "未连接设备" && !window._busy, "A removed bootloader must show as disconnected.");
            window.ShowPage(1);
            // Page 1, then a requested scan of an empty bus, leads to the probe listing checked
            // next.
            await window.ReconcileDeviceSnapshotAsync(new([], true));
            await Until(() => window._probes.Items.OfType<ProbeOption>().Select(x => x.Probe).SequenceEqual(probes.Items) &&
                window._connection.Text == "● Smoke CMSIS-DAP", "The online page must list the given probes and show the chosen one.");
            Console.WriteLine("PASS: discovery connects a present bootloader, shows its removal and lists CMSIS-DAP probes.");
        }
        finally { window.Close(); }
    }

    /// <summary>
    /// Polls every 50 ms. It throws once waited reaches 5050, so the condition gets about 5 s to
    /// hold.
    /// </summary>
    private static async Task Until(Func<bool> condition, string failure)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            if (waited > 5000) throw new InvalidOperationException(failure);
            await Task.Delay(50);
        }
    }
}
