/*
 * Turns the window's selections into device jobs and runs them one at a time. Inject, ProgramOta,
 * StartOnline and the refresh methods check their input on the UI thread, build a request, and
 * pass the async work to StartOperation. StartOperation tracks the single running operation and
 * can cancel a silent one and queue a new job behind it. ExecuteOperationAsync runs the work on
 * the thread pool and reports how it ended. Connection display state (_displayConnected,
 * _connectionRevision, _sessionUsbLocation) is changed on the UI thread by RefreshLayoutAsync,
 * UpdateProbeConnection and SetDisconnected, and OnClosing cancels and awaits the running
 * operation before it releases USB.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Alrero.Offline.Host.Core;
using Alrero.Offline.Host.Services;
using Alrero.Offline.Host.Services.Online;
using Alrero.Offline.Host.Usb;
using Microsoft.Extensions.Logging.Abstractions;

namespace Alrero.Offline.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Reads every control into the SlotBuildRequest before the background work starts, because
    /// controls must be read on the UI thread; the firmware list is added later with a
    /// with-expression.
    /// </summary>
    private void Inject()
    {
        if (_device.SelectedItem is not DeviceOption option || _selectedSlot is not { } slot || _firmwarePaths.Length == 0)
        {
            AppendLog("请选择目标芯片、镜像池和 HEX 固件。"); return;
        }
        // Copies the selected paths so that changing the selection while the job runs does not
        // change what gets built.
        var paths = _firmwarePaths.ToArray();
        // Power mode is sent as its numeric enum value, RAM usage as an invariant integer, erase
        // mode as the enum name, verify mode as a lowercase name, and start and completion actions
        // through ActionText.
        var request = new SlotBuildRequest
        {
            SourceId = option.Device.SourceId, Device = option.Device.Name,
            FirmwareName = _name.Text ?? "",
            PowerMode = ((uint)Value<TargetPowerMode>(_power)).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Baudrate = _baud.Text ?? "", AllowedProgramCount = _count.Text ?? "",
            RamUsagePercent = Value<int>(_ram).ToString(System.Globalization.CultureInfo.InvariantCulture),
            EraseMode = Value<TargetEraseMode>(_erase).ToString(),
            VerifyMode = Value<TargetVerifyMode>(_verify).ToString().ToLowerInvariant(),
            StartAction = ActionText(Value<TargetStartAction>(_start).ToString()),
            CompletionAction = ActionText(Value<TargetCompletionAction>(_finish).ToString()),
            SmartProgram = (_smart.IsChecked == true).ToString(), SwdEncryption = (_encryption.IsChecked == true).ToString(),
            PreProgramScript = _pre.Text ?? "", PostProgramScript = _post.Text ?? ""
        };
        StartOperation("生成并注入镜像", async ct =>
        {
            // Checks the combined size before anything is read: the limit is 268,435,456 bytes.
            // Each file is also limited by ReadLimitedAsync, which catches a file that grows after
            // this check.
            var totalInput = paths.Sum(static path => new FileInfo(path).Length);
            if (totalInput > 256L * 1024 * 1024)
                throw new InvalidDataException("目标 HEX 文件合计不能超过 256 MiB。");
            // The device config is fetched first because its TargetFirmwareMaxSize bounds the
            // built image and the same config is passed to ProgramSlotAsync.
            var config = await _client.GetDeviceConfigAsync(ct);
            var firmware = new List<FirmwareInput>();
            foreach (var path in paths)
            {
                var bytes = await ReadLimitedAsync(path, 256 * 1024 * 1024, ct);
                var sha = Convert.ToHexString(SHA256.HashData(bytes));
                AppendLog($"读取 HEX：{path} / {bytes.Length} 字节 / SHA256={sha}");
                firmware.Add(new(Path.GetFileName(path), bytes));
            }
            // The result carries the image plus its size, segment count, CRC32 and the number of
            // bytes outside the target flash that were skipped.
            var generated = SlotImageService.Build(request with { Firmware = firmware }, config.TargetFirmwareMaxSize, _library);
            // Checked between the build and the write, so a cancel that arrives during the build
            // never reaches the device.
            ct.ThrowIfCancellationRequested();
            AppendLog($"镜像已生成：{generated.FirmwareName} / {generated.Algorithm.Device}，{generated.Result.FirmwareSize} 字节，{generated.Result.SegmentCount} 段，固件 CRC32=0x{generated.Result.FirmwareCrc32:X8}。");
            if (generated.Result.SkippedSize > 0)
                AppendLog($"目标芯片 Flash 范围外有 {generated.Result.SkippedSize} 字节，未包含在烧录数据及上述固件 CRC 中。");
            // Writes to the slot that was selected when the job started, not to the slot that is
            // selected now.
            var programResult = await _client.ProgramSlotAsync(slot.Index, generated.Result.Image, config, ct);
            LogResult(programResult);
            // If the layout refresh fails it is only logged, so a completed write is still
            // reported as a success.
            await RefreshLayoutAfterWriteAsync(ct);
        }, usesDevice: true);
    }

    private void ProgramOta()
    {
        if (_otaPath is not { } path) { AppendLog("请选择 OTA HEX。"); return; }
        var reboot = _reboot.IsChecked == true;
        // The flag is set after StartOperation because StartOperation resets
        // _expectedDeviceTransition to false for every non-silent operation.
        StartOperation("OTA 升级", _ => ProgramFirmwareFileAsync(path, reboot), usesDevice: true);
        // A reboot into the new firmware re-enumerates the programmer: that removal is expected.
        _expectedDeviceTransition = reboot;
    }

    private void StartOnline(bool automatic)
    {
        if (_device.SelectedItem is not DeviceOption option || ((SelectingItemsControl)_probes).SelectedItem is not ProbeOption probe)
        { AppendLog("请选择芯片和调试器。"); return; }
        // The frequency must parse as an unsigned integer. A missing firmware path goes into the
        // request as an empty string, and the check is left to Validate.
        if (!uint.TryParse(_frequency.Text, out var frequency))
        { AppendLog("SWD 频率必须是 Hz 整数。"); return; }
        var request = new FlashRequest
        {
            Target = option.Device.Name,
            ProbeUid = probe.Probe.UniqueId,
            Frequency = frequency,
            FirmwarePath = _onlinePath ?? "",
            FirmwareName = Path.GetFileName(_onlinePath ?? ""),
            EraseMode = Value<string>(_onlineErase),
            CompatibilityMode = _compatible.IsChecked == true,
            Verify = _onlineVerify.IsChecked == true,
            ResetAfterFlash = _onlineReset.IsChecked == true,
            Automatic = automatic
        };
        var validationError = request.Validate();
        if (validationError is not null)
        {
            AppendLog(validationError); return;
        }
        StartOperation(automatic ? "自动烧录" : "在线烧录", _ => RunFlashJobAsync(request), usesDevice: true);
    }

    /// <summary>
    /// On any failure it closes the client and shows the disconnected state, then rethrows so that
    /// the caller's operation reports the error. The USB location and presence timestamp are
    /// recorded only after the layout read succeeds.
    /// </summary>
    private async Task ConnectAsync(CancellationToken ct)
    {
        try
        {
            await _client.ConnectAsync(ct);
            await RefreshLayoutAsync(ct);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Becomes null when the transport does not implement IUsbConnectionIdentity.
                _sessionUsbLocation = (_transport as IUsbConnectionIdentity)?.UsbLocation;
                _lastVerifiedPresenceAt = Stopwatch.GetTimestamp();
            });
        }
        catch
        {
            await _client.DisconnectAsync();
            await Dispatcher.UIThread.InvokeAsync(SetDisconnected);
            throw;
        }
    }

    private async Task PollDeviceAsync(CancellationToken ct)
    {
        // When _mode is 1 a poll only refreshes the probe list, without logging. Otherwise it
        // checks a live connection or tries to connect again.
        if (_mode == 1) { await RefreshProbesAsync(ct, log: false); return; }
        if (_client.IsConnected)
        {
            if (!await _client.CheckConnectionAsync(ct))
                await Dispatcher.UIThread.InvokeAsync(SetDisconnected);
        }
        else
            await ConnectAsync(ct);
    }

    /// <summary>
    /// Fetches the layout away from the UI thread and applies it to the controls on the UI thread.
    /// </summary>
    private async Task RefreshLayoutAsync(CancellationToken ct)
    {
        var layout = await _client.GetDeviceLayoutAsync(ct);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // The revision counter goes up only on a change from disconnected to connected, not on
            // every refresh.
            if (_displayConnected is false) _connectionRevision++;
            _displayConnected = true;
            _connection.Foreground = Brush(ThemeSuccess);
            _connection.Text = "● Alrero Offline";
            _connectionMode.Text = layout.Device.Mode.ToUpperInvariant() + " · USB";
            // Integer division: 16,777,216 bytes shows as 16 MiB, and any size under 1 MiB shows
            // as 0.
            _connectionCapacity.Text = (layout.Device.NorFlashSizeBytes / 1024 / 1024) + " MiB";
            ToolTip.SetTip(_connection, layout.Device.Info);
            _formatSummary.Text = layout.Config is null
                ? "设备尚未格式化，或处于 Bootloader 模式"
                : $"{layout.Config.SlotCount} 个镜像池 · 单池 {layout.Config.TargetFirmwareMaxSize / 1024} KiB · 已写入 {layout.Config.WriteCount} 次";
            // Keeps the same slot selected by index if it still exists. Otherwise it falls back to
            // the first slot, or to null when the layout has no slots.
            var selected = _selectedSlot?.Index;
            _deviceSlots = layout.Slots;
            _selectedSlot = _deviceSlots.FirstOrDefault(slot => slot.Index == selected) ?? _deviceSlots.FirstOrDefault();
            RefreshSlotTiles();
        });
    }

    private async Task RefreshLayoutAfterWriteAsync(CancellationToken ct)
    {
        try { await RefreshLayoutAsync(ct); }
        catch (Exception ex) { AppendLog("操作已成功，但刷新设备布局失败，请重新连接或手动刷新：" + ex.Message); }
    }

    private void RequestProbeRefresh()
    {
        // Runs as a silent operation, so a later non-silent job can cancel it. The button is
        // disabled while the refresh runs.
        StartOperation("刷新调试器", async ct =>
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _refreshProbesButton!.IsEnabled = false;
                _refreshProbesButton!.Content = "刷新中…";
            });
            try
            {
                await RefreshProbesAsync(ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                AppendLog("刷新调试器失败：" + ex.Message);
            }
            finally
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _refreshProbesButton!.Content = "刷新调试器";
                    _refreshProbesButton.IsEnabled = true;
                });
            }
        }, silent: true);
    }

    private Task RefreshProbesAsync(CancellationToken ct) => RefreshProbesAsync(ct, log: true);

    /// <summary>
    /// Closes the client connection before it lists probes. Cancellation is checked before and
    /// after the listing.
    /// </summary>
    private async Task RefreshProbesAsync(CancellationToken ct, bool log)
    {
        ct.ThrowIfCancellationRequested();
        await _client.DisconnectAsync();
        var probes = _netOcd.ListProbes();
        ct.ThrowIfCancellationRequested();
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // The mode is checked again on the UI thread because it may have changed while the
            // probes were being listed.
            if (_mode != 1) return;
            var previous = _probes.SelectedItem as ProbeOption;
            var existing = _probes.Items.OfType<ProbeOption>().Select(x => x.Probe);
            // The items are replaced only when the probe sequence differs, so an unchanged list
            // keeps its current selection.
            if (!existing.SequenceEqual(probes))
            {
                var items = probes.Select(x => new ProbeOption(x)).ToArray();
                _probes.ItemsSource = items;
                // Selects the same probe again by UniqueId, or the first probe when the previous
                // one is gone.
                _probes.SelectedItem = items.FirstOrDefault(x => x.Probe.UniqueId == previous?.Probe.UniqueId)
                    ?? items.FirstOrDefault();
            }
            UpdateProbeConnection();
        });
        if (log) AppendLog($"找到 {probes.Count} 个 CMSIS-DAP v2 调试器。");
    }

    private void UpdateProbeConnection()
    {
        if (_mode != 1) return;
        if (_probes.SelectedItem is not ProbeOption probe) { SetDisconnected(); return; }
        // The revision goes up when the display was disconnected or when the selected probe sits
        // at a different USB location.
        if (!_displayConnected || _sessionUsbLocation != probe.Probe.UsbLocation) _connectionRevision++;
        _displayConnected = true;
        _sessionUsbLocation = probe.Probe.UsbLocation;
        _lastVerifiedPresenceAt = Stopwatch.GetTimestamp();
        _connection.Foreground = Brush(ThemeSuccess);
        _connection.Text = "● " + (string.IsNullOrWhiteSpace(probe.Probe.Product) ? "CMSIS-DAP v2" : probe.Probe.Product);
        _connectionMode.Text = "在线 · CMSIS-DAP v2";
        _connectionCapacity.Text = "—";
        ToolTip.SetTip(_connection, probe.Probe.UniqueId);
    }

    private async Task ReloadLibraryAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Library listing runs before the UI-thread hop. The device choices and the first source
        // are set up together with the new lists.
        var devices = _library.ListDevices();
        var sources = _library.ListSources(true);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _devices = devices; _librarySummary.Text = $"{devices.Count} 个芯片 · {sources.Count} 个来源";
            ReloadDeviceChoices();
            ((ItemsControl)_sources).ItemsSource = sources.Select(x => new SourceOption(x)).ToArray();
            ((SelectingItemsControl)_sources).SelectedIndex = sources.Count > 0 ? 0 : -1;
        });
        AppendLog($"芯片库：{devices.Count} 个芯片，{sources.Count} 个来源。");
    }

    private void StartOperation(string title, Func<CancellationToken, Task> work, bool silent = false, bool usesDevice = false)
    {
        // Rejected while closing. While busy, a new request is accepted only if it is non-silent
        // and the running operation is silent. For example, a running probe refresh gets cancelled
        // by Inject, while a second Inject or any silent request is dropped.
        if (_closing || _busy && (silent || !_silentOperation)) return;
        Task? previous = null;
        if (_busy)
        {
            // The accepted job awaits the cancelled one, so the two never touch the device at the
            // same time.
            previous = _operation;
            _operationCancellation?.Cancel();
        }
        _busy = true;
        _silentOperation = silent;
        if (!silent)
        {
            _deviceRemovedDuringOperation = false;
            _activeDeviceLocation = usesDevice ? _sessionUsbLocation : null;
            _expectedDeviceTransition = false;
            _toolbar.IsEnabled = false; _workspace.IsEnabled = false; _device.IsEnabled = false;
            _cancel.IsEnabled = true;
            _progress.IsIndeterminate = true; _progress.Value = 0;
            _state.Text = title; _state.Foreground = Brush(ThemeAccent);
            AppendLog(title);
        }
        // Linked to the window lifetime, so closing also cancels the current operation.
        _operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        // Stored so that OnClosing and the next StartOperation can await it.
        _operation = ExecuteOperationAsync(title, work, silent, _operationCancellation, previous);
    }

    private async Task ExecuteOperationAsync(string title, Func<CancellationToken, Task> work, bool silent,
        CancellationTokenSource cancellation, Task? previousOperation = null)
    {
        try
        {
            // The previous operation catches its own failures, so awaiting it only waits for it to
            // end.
            if (previousOperation is not null)
                await previousOperation;
            cancellation.Token.ThrowIfCancellationRequested();
            await Task.Run(() => work(cancellation.Token));
            // If the device was removed while the work ran, a run that otherwise completed is
            // turned into a failure.
            if (!silent && _deviceRemovedDuringOperation)
                throw new IOException("设备已断开，请重新连接后重试。");
            if (!silent)
            {
                _state.Text = title + "完成";
                _state.Foreground = Brush(ThemeSuccess);
                AppendLog(title + "完成。");
            }
        }
        catch (OperationCanceledException)
        {
            if (!silent)
            {
                _state.Text = _deviceRemovedDuringOperation ? "设备已断开，任务已停止" : "任务已取消";
                _state.Foreground = Brush(_deviceRemovedDuringOperation ? ThemeError : ThemeMuted);
                AppendLog(_state.Text);
            }
        }
        catch (Exception ex)
        {
            if (!silent)
            {
                _state.Text = _deviceRemovedDuringOperation ? "设备已断开，任务已停止" : title + "失败：" + ex.Message; _state.Foreground = Brush(ThemeError);
                AppendLog(ex.Message);
            }
        }
        finally
        {
            cancellation.Dispose();
            // Only the operation that still owns _operationCancellation clears the busy state. A
            // superseded operation's cleanup leaves the state to the job that replaced it.
            if (ReferenceEquals(_operationCancellation, cancellation))
            {
                _operationCancellation = null;
                _busy = false; _silentOperation = false;
                if (silent is false)
                {
                    _progress.IsIndeterminate = false;
                    // The toolbar is enabled again only in device mode. Afterwards the device
                    // monitor is asked for a new scan.
                    _cancel.IsEnabled = false; _workspace.IsEnabled = true; _device.IsEnabled = true; _toolbar.IsEnabled = IsDeviceMode;
                    _activeDeviceLocation = null;
                    _deviceMonitor?.RequestScan();
                }
            }
        }
    }

    /// <summary>
    /// The first close request is cancelled so that cleanup can be awaited. Later requests are
    /// cancelled and ignored until cleanup sets _closed. The final Close() call then passes the
    /// first check.
    /// </summary>
    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_closed) return;
        e.Cancel = true;
        if (_closing) return;
        _closing = true;
        _timer.Stop();
        _lifetime.Cancel();
        _job?.Cancel();
        _state.Text = "正在停止任务并释放 USB…";
        if (_deviceMonitor is not null) await _deviceMonitor.DisposeAsync();
        // Waits for the running operation to end after the lifetime token was cancelled and before
        // USB is released.
        await _operation;
        try
        {
            await _client.DisconnectAsync();
            await _transport.DisposeAsync();
        }
        catch (Exception ex) { AppendLog(ex.Message); }
        _lifetime.Dispose();
        _closed = true;
        Close();
    }

    /// <summary>
    /// Starts in the last used folder if it still exists. Only picks with a local path are kept.
    /// The folder of the first pick is saved to _pickerSettings, and save errors are logged, not
    /// thrown.
    /// </summary>
    private async Task<string[]> PickAsync(string title, string extension, bool multiple = false, string? extraExtension = null)
    {
        IStorageFolder? start = null;
        if (_pickerDirectory is { } directory && Directory.Exists(directory))
            start = await StorageProvider.TryGetFolderFromPathAsync(directory);
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = multiple,
            FileTypeFilter = new[] { FileType(extension, extraExtension) },
            SuggestedStartLocation = start
        });
        var paths = files.Select(static x => x.TryGetLocalPath()).OfType<string>().ToArray();
        if (paths.Length != 0)
        {
            _pickerDirectory = Path.GetDirectoryName(paths[0]);
            try { await File.WriteAllTextAsync(_pickerSettings, _pickerDirectory); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { AppendLog("无法保存文件选择目录：" + ex.Message); }
        }
        return paths;
    }

    private Task<bool> ConfirmAsync(string title, string message, string confirmText)
        => new ConfirmationDialog(title, message, confirmText).ShowDialog<bool>(this);

    private void ReadTraffic()
    {
        // Reads from the trace by cursor, so each call returns only entries newer than the last
        // read. Dropped counts entries that were overwritten before they could be read.
        var snapshot = _trace.Read(_traceCursor);
        _traceCursor = snapshot.Cursor;
        if (snapshot.Dropped > 0) AppendLog($"USB 缓存覆盖 {snapshot.Dropped} 条。");
        foreach (var e in snapshot.Entries)
            AppendLog($"USB {e.Direction} EP{e.Endpoint:X2} {e.Transferred}/{e.Requested} rc={e.Result} {e.Hex}");
    }

    private void AppendLog(string text)
    {
        // Calls from other threads are posted to the UI thread and return at once, so log order
        // follows the order of posting.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => AppendLog(text));
            return;
        }
        var next = _log.Text + $"[{DateTime.Now:HH:mm:ss}] {text}\n";
        // Once the text passes 64,000 characters only the last 48,000 are kept. For example,
        // 64,010 characters are cut to 48,000, and the cut may fall in the middle of a line.
        _log.Text = next.Length <= 64_000 ? next : next[^48_000..];
        _log.CaretIndex = _log.Text.Length;
    }

    private void LogResult(object result) => AppendLog(JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>
    /// The session location is always cleared, but the UI reset and the revision bump happen only
    /// on a change from connected to disconnected.
    /// </summary>
    private void SetDisconnected()
    {
        _sessionUsbLocation = null;
        if (!_displayConnected) return;
        _connectionRevision++;
        _displayConnected = false;
        _connection.Foreground = Brush(ThemeMuted); _connection.Text = "未连接设备";
        ToolTip.SetTip(_connection, null);
        _connectionMode.Text = "等待 USB 设备"; _connectionCapacity.Text = "—";
        _formatSummary.Text = "连接 Alrero 后查看当前镜像池配置";
        _deviceSlots = []; _selectedSlot = null; RefreshSlotTiles();
    }

    /// <summary>
    /// Rejects the file by its length up front, then checks again while reading in 64 KiB chunks in
    /// case the file grows. The error message gives the limit in whole MiB, so 256 for the callers
    /// here.
    /// </summary>
    private static async Task<byte[]> ReadLimitedAsync(string path, long limit, CancellationToken ct)
    {
        await using var input = File.OpenRead(path);
        if (input.Length > limit) throw new InvalidDataException($"文件超过 {limit / 1024 / 1024} MiB：{path}");
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) != 0)
        {
            if (output.Length + read > limit) throw new InvalidDataException("读取期间文件增大，已超过大小限制。");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    internal void SelectSmokeTab(int index)
    {
        // Page navigation from outside is allowed only when the process was started with the
        // --smoke-test argument.
        if (!Environment.GetCommandLineArgs().Contains("--smoke-test"))
            throw new InvalidOperationException("Smoke navigation requires --smoke-test.");
        ShowPage(index);
    }
}
