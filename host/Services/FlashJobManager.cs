using System.Text.Json;
using Alrero.Offline.Host.Packaging;
using Alrero.Offline.Host.Services.Online;
using Microsoft.Extensions.Logging;

namespace Alrero.Offline.Host.Services;

public sealed record JobEvent(long Id, string Kind, string Json);
public sealed record JobSnapshot(string State, string? Error);

/// <summary>A running online flash: its events (progress, log, hint) numbered from 0, and its end state.</summary>
public sealed class FlashJob
{
    private readonly List<JobEvent> _events = [];
    private readonly CancellationTokenSource _cancellation = new();
    private volatile string _state = "running";
    private string? _error;

    internal CancellationToken Token => _cancellation.Token;
    public bool IsFinished => _state != "running";

    public void Cancel() => _cancellation.Cancel();

    public IReadOnlyList<JobEvent> EventsAfter(long id)
    {
        lock (_events) return _events.Where(e => e.Id >= id).ToArray();
    }

    public JobSnapshot Snapshot() => new(_state, _error);

    internal void Emit(string kind, object payload)
    {
        lock (_events) _events.Add(new(_events.Count, kind, JsonSerializer.Serialize(payload)));
    }

    internal void Finish(string state, string? error = null) { _error = error; _state = state; }
}

/// <summary>Runs one online flash job at a time: once, or board after board in automatic mode.</summary>
public sealed class FlashJobManager(INetOcdService netOcd, PackCatalog catalog, ILogger<FlashJobManager> logger)
{
    private static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(3), PollInterval = TimeSpan.FromMilliseconds(300);
    private FlashJob? _current;

    public FlashJob Start(FlashRequest request)
    {
        if (_current is { IsFinished: false }) throw new InvalidOperationException("已有烧录任务在运行。");
        var job = _current = new FlashJob();
        _ = Task.Run(async () =>
        {
            try
            {
                await RunAsync(job, request, catalog.ResolvePack(request.Target), job.Token);
                job.Finish("done");
            }
            catch (OperationCanceledException) when (job.Token.IsCancellationRequested) { job.Finish("cancelled"); }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Flash job failed");
                job.Finish("error", ex.Message);
            }
        });
        return job;
    }

    private async Task RunAsync(FlashJob job, FlashRequest request, string pack, CancellationToken ct)
    {
        if (!request.Automatic) { await FlashOnceAsync(job, request, pack, ct); return; }
        for (var board = 1; ; board++)
        {
            job.Emit("hint", new { message = "等待目标板接入…" });
            await WaitForTargetAsync(request, pack, true, ct);
            job.Emit("log", new { message = $"第 {board} 块目标板已接入，开始烧录。" });
            try
            {
                await FlashOnceAsync(job, request, pack, ct);
                job.Emit("hint", new { message = $"第 {board} 块烧录完成，请取下目标板并接入下一块。" });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                job.Emit("log", new { message = $"第 {board} 块烧录失败：{ex.Message}" });
                job.Emit("hint", new { message = $"第 {board} 块烧录失败，请取下目标板。" });
            }
            await WaitForTargetAsync(request, pack, false, ct);
        }
    }

    private async Task FlashOnceAsync(FlashJob job, FlashRequest request, string pack, CancellationToken ct)
    {
        var progress = new Progress(job);
        var result = await netOcd.FlashAsync(request, pack, progress, ct);
        job.Emit("log", new { message = $"烧录成功：{result.Target} / {result.Firmware}，{result.Bytes} 字节，" +
            (result.ChipErased ? "整片擦除" : $"擦除 {result.ErasedSectors} 个扇区") + (result.Verified ? "，校验通过" : "，未校验") +
            (result.Reset ? "，已复位" : "") + $"，用时 {result.Seconds} 秒。" });
    }

    private async Task WaitForTargetAsync(FlashRequest request, string pack, bool present, CancellationToken ct)
    {
        while ((await netOcd.GetTargetStatusAsync(request, pack, StatusTimeout, ct)).Present != present)
            await Task.Delay(PollInterval, ct);
    }

    // Reports synchronously, so the progress event precedes the job's next log line.
    private sealed class Progress(FlashJob job) : IProgress<FlashProgress>
    {
        public void Report(FlashProgress value) => job.Emit("progress", new { percent = value.Percent, stage = value.Stage });
    }
}
