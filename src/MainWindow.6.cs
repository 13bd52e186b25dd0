/*
 * Runs three window operations: a device-search helper, OTA firmware programming, and a flash job.
 * The search helper sets text in the device picker's inner TextBox and waits for the picker's
 * Populated event. The two write operations run inside RunSerialOperationAsync and receive its
 * cancellation token. They push progress and status to the UI thread through Dispatcher.UIThread.
 * The flash job is kept in the shared _job field while it runs and is cleared when it ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Alrero.Offline.Host.Core;
using Alrero.Offline.Host.Services.Online;
using Alrero.Offline.Host.Services;

namespace Alrero.Offline.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The handler is attached before Text is set, so a Populated event raised by the text change
    /// cannot be missed; only DeviceOption items are returned, and items of other types are
    /// dropped.
    /// </summary>
    private async System.Threading.Tasks.Task<DeviceOption[]> TypeChipQueryAsync(string text)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // event handler.
        var populated = new System.Threading.Tasks.TaskCompletionSource<DeviceOption[]>(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        void ForegroundPopulated(object? sender, PopulatedEventArgs args)
            => populated.TrySetResult(args.Data.OfType<DeviceOption>().ToArray());
        _device.Populated += ForegroundPopulated;
        try
        {
            // First throws if the picker has no TextBox descendant yet, for example before its
            // template is applied.
            var input = _device.GetVisualDescendants().OfType<TextBox>().First();
            input.Focus();
            input.Text = text;
            try
            {
                // WaitAsync throws TimeoutException if no Populated arrives within 5 seconds; the
                // catch rethrows it with the picker's state for diagnosis.
                return await populated.Task.WaitAsync(TimeSpan.FromSeconds(5));
            }
            catch (TimeoutException exception)
            {
                throw new InvalidOperationException(
                    $"Search did not populate: mode={_mode}, input={input.Text}, text={_device.Text}, enabled={_device.IsEffectivelyEnabled}, focused={input.IsFocused}, filter={_device.FilterMode}, count={_device.ItemsSource?.Cast<object>().Count()}.",
                    exception);
            }
        }
        finally
        {
            // Detached on every exit path, so a later population never reaches a completion source
            // that is already finished.
            _device.Populated -= ForegroundPopulated;
        }
    }

    private async Task ProgramFirmwareFileAsync(string path, bool reboot)
    {
        await RunSerialOperationAsync(async ct =>
        {
            byte[] hex = await FirmwareFileReader.ReadHexAsync(path, 4 * 1024 * 1024, ct);

            AlreroOtaImage image = AlreroOtaImage.FromHex(hex);
            AppendLog($"OTA 固件：{System.IO.Path.GetFileName(path)} / {(image.Target == AlreroOtaTarget.Bootloader ? "BL 主体" : "APP")} / 0x{image.Address:X8} / {image.PlaintextLength} 字节。");

            // Progress may be reported off the UI thread, so ReportProgress marshals it; the
            // result is logged and the layout refreshed only after programming returns.
            AlreroOtaResult result = await _client.ProgramOtaAsync(
                image,
                ct,
                ReportProgress,
                default(AlreroOtaVerifyMode),
                reboot);
            LogResult(result);
            await RefreshLayoutAfterWriteAsync(ct);
        });

        // Post queues the update without waiting, so the OTA loop is never blocked on the UI.
        void ReportProgress(AlreroOtaProgress progress) =>
            Dispatcher.UIThread.Post(() => ApplyOtaProgress(progress));
    }

    private async Task RunFlashJobAsync(FlashRequest request)
    {
        await RunSerialOperationAsync(async ct =>
        {
            await _client.DisconnectAsync();
            _job = _jobs.Start(request);
            using CancellationTokenRegistration registration = ct.Register(() => _job?.Cancel());
            // Cursor past the last handled event: after handling the event with Id 7 it becomes 8,
            // so the same event is not processed twice.
            long nextEventId = 0;
            try
            {
                while (true)
                {
                    foreach (JobEvent jobEvent in _job.EventsAfter(nextEventId))
                    {
                        nextEventId = jobEvent.Id + 1;
                        using JsonDocument document = JsonDocument.Parse(jobEvent.Json);
                        JsonElement root = document.RootElement;
                        if (jobEvent.Kind == "progress")
                        {
                            double percent = root.GetProperty("percent").GetDouble();
                            string? stage = root.GetProperty("stage").GetString();
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                _progress.IsIndeterminate = false;
                                _progress.Value = percent;
                                _state.Text = $"{stage} · {percent:0.0}%";
                            });
                        }
                        else if (jobEvent.Kind == "log")
                        {
                            AppendLog(root.GetProperty("message").GetString() ?? "");
                        }
                        else if (jobEvent.Kind == "hint")
                        {
                            string? hint = root.GetProperty("message").GetString();
                            if (hint != null)
                                await Dispatcher.UIThread.InvokeAsync(() => _state.Text = hint);
                        }
                    }

                    // The loop stops only when the job has finished and no events remain, so
                    // events emitted just before finishing are still drained; otherwise it polls
                    // every 100 ms.
                    if (_job.IsFinished && _job.EventsAfter(nextEventId).Count == 0)
                        break;
                    await Task.Delay(100);
                }

                JobSnapshot snapshot = _job.Snapshot();
                // An error state becomes an IOException; a requested cancellation then throws even
                // if the job finished normally.
                if (snapshot.State == "error")
                    throw new IOException(snapshot.Error);
                ct.ThrowIfCancellationRequested();
            }
            finally
            {
                // Cleared on success, error and cancellation alike.
                _job = null;
            }
        });
    }
}
