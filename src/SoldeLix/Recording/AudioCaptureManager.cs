/*
 * Records a microphone track and, when it can, a system-audio track into session files, and keeps
 * capture going when the default devices change. StartAsync creates an unbounded channel, a writer
 * task that drains it into AudioTrackWriter, two capture services whose BufferReady events feed
 * the channel, and a monitor task that polls the default endpoints every two seconds. When a
 * default device changes, the capture services are torn down and rebuilt under _restartLock while
 * the channel and writer stay in place. StopAsync takes the same lock, stops capture, completes
 * the channel, waits for the writer and returns the finalized result.
 */
using SoldeLix.Diagnostics;
using SoldeLix.Models;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.IO;
using System.Threading.Channels;

namespace SoldeLix.Recording;

public sealed class AudioCaptureManager : IDisposable
{
    /// <summary>
    /// Capture sources. They are replaced on every device-change restart and nulled on stop, while
    /// the writer and channel last for the whole session.
    /// </summary>
    private MicCaptureService? _mic;
    private SystemAudioCaptureService? _system;
    private AudioTrackWriter? _writer;
    private CancellationTokenSource? _cts;
    private Task? _writerTask;
    private Task? _deviceMonitorTask;
    /// <summary>
    /// Two producers (both capture services) feed one consumer (the writer loop). The channel is
    /// unbounded, so capture callbacks never wait on the writer.
    /// </summary>
    private Channel<CapturedAudioBuffer>? _channel;

    /// <summary>
    /// Default endpoint IDs last seen by the monitor. Null means there is no baseline yet, so the
    /// first poll records the IDs rather than restarting.
    /// </summary>
    private string? _currentRenderDeviceId;
    private string? _currentCaptureDeviceId;
    /// <summary>
    /// Serializes capture restarts against StopAsync, so a stop cannot interleave with services
    /// being rebuilt.
    /// </summary>
    private readonly SemaphoreSlim _restartLock = new(1, 1);
    /// <summary>
    /// End of the cooldown after a restart. Device changes seen before this time are neither acted
    /// on nor recorded, so they still trigger a restart once it passes. For example, a restart
    /// finishing at 12.0 s defers changes seen up to 17.0 s.
    /// </summary>
    private DateTimeOffset _ignoreDeviceChangesUntil = DateTimeOffset.MinValue;

    public bool IsRunning { get; private set; }
    public event Action<float>? MicLevelChanged;
    
    /// <summary>
    /// Session statistics, reset on each start and used only for logging.
    /// </summary>
    private DateTimeOffset _startedAtUtc;
    private long _micBufferCount;
    private long _systemBufferCount;
    private long _micBytes;
    private long _systemBytes;
    private DateTimeOffset _lastBufferStatsLog = DateTimeOffset.MinValue;

    public async Task StartAsync()
    {
        if (IsRunning)
        {
            AppLogger.Warn("Recording", "Start requested while recording is already running");
            return;
        }

        _startedAtUtc = DateTimeOffset.UtcNow;
        _micBufferCount = 0;
        _systemBufferCount = 0;
        _micBytes = 0;
        _systemBytes = 0;
        _lastBufferStatsLog = DateTimeOffset.MinValue;

        AppLogger.Info("Recording", "Start requested; initializing capture channel and track writer");
        _cts = new CancellationTokenSource();
        _channel = Channel.CreateUnbounded<CapturedAudioBuffer>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });

        var outputDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Renbeza Recordings");

        _writer = new AudioTrackWriter(outputDir);
        AppLogger.Info("Recording", $"Writer ready; sessionDirectory='{_writer.SessionDirectory}'");

        // The writer loop reads _channel and _writer, so both are created before the task is
        // started.
        _writerTask = Task.Run(() => WriterLoopAsync(_cts.Token));
        AppLogger.Info("Recording", "Writer loop started");

        _mic = new MicCaptureService();
        _system = new SystemAudioCaptureService();

        // Both services share one handler, which tells the sources apart by buffer.Source.
        _mic.BufferReady += OnBufferReady;
        _system.BufferReady += OnBufferReady;

        _mic.CaptureFailed += ex => AppLogger.Error("MicCapture", "Capture failed", ex);
        _system.CaptureFailed += ex => AppLogger.Error("SystemCapture", "Capture failed", ex);

        AppLogger.Info("MicCapture", "Starting microphone capture");
        _mic.Start();
        AppLogger.Info("MicCapture", "Microphone capture started");

        // System capture is optional: if it fails to start, recording continues with the
        // microphone only, whereas an exception from _mic.Start propagates out of StartAsync.
        try
        {
            AppLogger.Info("SystemCapture", "Starting system audio capture");
            _system.Start();
            AppLogger.Info("SystemCapture", "System audio capture started");
        }
        catch (Exception ex)
        {
            AppLogger.Warn("SystemCapture", $"Unavailable; continuing in mic-only mode: {ex.Message}");
        }

        // RestartCaptureServicesAsync checks this flag under the lock and does nothing once it is
        // false.
        IsRunning = true;
        _deviceMonitorTask = Task.Run(() => DeviceMonitorLoopAsync(_cts.Token));
        AppLogger.Info("Recording", "Recording is running; device monitor started");
    }

    /// <summary>
    /// Runs on the capture services' callback threads. Each buffer goes to the channel first, and
    /// the counters and level event are updated only for buffers the channel accepted.
    /// </summary>
    private void OnBufferReady(CapturedAudioBuffer buffer)
    {
        if (_channel is null)
        {
            return;
        }

        // An unbounded channel rejects writes only after it has been completed, which StopAsync
        // does, so buffers arriving after that are logged and dropped.
        if (!_channel.Writer.TryWrite(buffer))
        {
            AppLogger.Warn("Recording", $"Dropped {buffer.Source} buffer; writer channel rejected bytes={buffer.BytesRecorded}");
            return;
        }

        if (buffer.Source == AudioSource.Microphone)
        {
            _micBufferCount++;
            _micBytes += buffer.BytesRecorded;
            // Only microphone buffers drive the level event, and subscribers receive it on the
            // callback thread.
            var level = ComputeRms(buffer);
            MicLevelChanged?.Invoke(level);
        }
        else
        {
            _systemBufferCount++;
            _systemBytes += buffer.BytesRecorded;
        }

        var now = DateTimeOffset.UtcNow;
        // MinValue means nothing has been logged yet, so the first accepted buffer logs at once
        // and later ones log at most every 10 s.
        if (_lastBufferStatsLog == DateTimeOffset.MinValue || now - _lastBufferStatsLog >= TimeSpan.FromSeconds(10))
        {
            _lastBufferStatsLog = now;
            AppLogger.Info(
                "Recording",
                $"Capture buffers received; micBuffers={_micBufferCount}, micBytes={_micBytes}, systemBuffers={_systemBufferCount}, systemBytes={_systemBytes}");
        }
    }

    /// <summary>
    /// Single consumer of the channel. It ends normally once the channel is completed and drained,
    /// or with OperationCanceledException when the token is cancelled, which StopAsync swallows.
    /// </summary>
    private async Task WriterLoopAsync(CancellationToken token)
    {
        AppLogger.Info("Recording", "Writer loop awaiting audio buffers");
        await foreach (var buffer in _channel!.Reader.ReadAllAsync(token))
        {
            // A failed write loses that buffer but keeps the loop alive for later buffers.
            try
            {
                _writer?.Write(buffer);
            }
            catch (Exception ex)
            {
                AppLogger.Error("AudioTrackWriter", $"Write failed for source={buffer.Source}, bytes={buffer.BytesRecorded}", ex);
            }
        }

        AppLogger.Info("Recording", "Writer loop completed");
    }

    /// <summary>
    /// Polls rather than subscribing to notifications: every 2 s it reads the default render
    /// endpoint (multimedia role) and capture endpoint (communications role) and compares their IDs
    /// with the stored baseline.
    /// </summary>
    private async Task DeviceMonitorLoopAsync(CancellationToken token)
    {
        using var enumerator = new MMDeviceEnumerator();
        AppLogger.Info("DeviceMonitor", "Device monitor loop started");

        while (!token.IsCancellationRequested)
        {
            try
            {
                var currentDefaultRender = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                var currentDefaultCapture = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);

                // The first poll after a start only stores the baseline. Later polls restart
                // capture when either ID differs and the cooldown has passed.
                if (_currentRenderDeviceId is null)
                {
                    _currentRenderDeviceId = currentDefaultRender.ID;
                    _currentCaptureDeviceId = currentDefaultCapture.ID;
                    AppLogger.Info("DeviceMonitor", $"Initial devices; render='{currentDefaultRender.FriendlyName}', capture='{currentDefaultCapture.FriendlyName}'");
                }
                else if ((currentDefaultRender.ID != _currentRenderDeviceId || currentDefaultCapture.ID != _currentCaptureDeviceId)
                    && DateTimeOffset.UtcNow >= _ignoreDeviceChangesUntil)
                {
                    AppLogger.Warn("DeviceMonitor", $"Default audio device changed; render='{currentDefaultRender.FriendlyName}', capture='{currentDefaultCapture.FriendlyName}'");
                    // The IDs are updated before restarting, so the next poll compares against the
                    // new devices and does not restart again for the same change.
                    _currentRenderDeviceId = currentDefaultRender.ID;
                    _currentCaptureDeviceId = currentDefaultCapture.ID;
                    await RestartCaptureServicesAsync();
                }
            }
            catch (Exception ex)
            {
                // Endpoint lookup or restart failures are logged and polling continues.
                AppLogger.Error("DeviceMonitor", "Device monitor iteration failed", ex);
            }

            // Cancelling the token ends this wait early by throwing OperationCanceledException out
            // of the loop.
            await Task.Delay(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
        }

        AppLogger.Info("DeviceMonitor", "Device monitor loop stopped");
    }

    /// <summary>
    /// Stops and recreates both capture services with fresh handlers. The channel and writer are
    /// left untouched, so the new buffers continue the same session files.
    /// </summary>
    private async Task RestartCaptureServicesAsync()
    {
        // Returns without waiting on the lock while the previous restart's cooldown is still
        // active.
        if (DateTimeOffset.UtcNow < _ignoreDeviceChangesUntil)
        {
            AppLogger.Info("Recording", "Skipping capture restart due to device-change cooldown");
            return;
        }

        await _restartLock.WaitAsync();
        try
        {
            // StopAsync may have run while this call waited for the lock, in which case nothing is
            // restarted.
            if (!IsRunning)
            {
                return;
            }

            AppLogger.Warn("Recording", "Restarting capture services after default device change");

            _mic?.Stop();
            _system?.Stop();
            _mic = null;
            _system = null;

            // The lock is held through this pause, so a StopAsync arriving now waits until the new
            // services have started and then stops them.
            await Task.Delay(TimeSpan.FromSeconds(2));

            _mic = new MicCaptureService();
            _system = new SystemAudioCaptureService();
            _mic.BufferReady += OnBufferReady;
            _system.BufferReady += OnBufferReady;
            _mic.CaptureFailed += ex => AppLogger.Error("MicCapture", "Capture failed after restart", ex);
            _system.CaptureFailed += ex => AppLogger.Error("SystemCapture", "Capture failed after restart", ex);

            _mic.Start();
            AppLogger.Info("MicCapture", "Microphone capture restarted");

            try
            {
                _system.Start();
                AppLogger.Info("SystemCapture", "System audio capture restarted");
            }
            catch (Exception ex)
            {
                AppLogger.Warn("SystemCapture", $"Unavailable after restart; continuing mic-only: {ex.Message}");
            }

            // Starts the 5 s cooldown, which defers any change the monitor sees before it ends.
            _ignoreDeviceChangesUntil = DateTimeOffset.UtcNow.AddSeconds(5);
            AppLogger.Info("Recording", "Capture services restart complete");
        }
        finally
        {
            _restartLock.Release();
        }
    }

    /// <summary>
    /// Returns null when not running. Otherwise it returns FinalizeRecording's result, taken after
    /// the writer loop has ended.
    /// </summary>
    public async Task<RecordingFinalizeResult?> StopAsync()
    {
        if (!IsRunning)
        {
            AppLogger.Warn("Recording", "Stop requested while recording is not running");
            return null;
        }

        await _restartLock.WaitAsync();
        try
        {
            // Cleared under the lock so that a restart waiting on it sees the flag and returns.
            IsRunning = false;
            AppLogger.Info("Recording", "Stop requested; stopping mic and system capture");

            _mic?.Stop();
            _system?.Stop();
            _mic = null;
            _system = null;
        }
        finally
        {
            _restartLock.Release();
        }

        // Completing the channel makes OnBufferReady drop late buffers and lets ReadAllAsync end.
        // The cancellation that follows also ends the device monitor's delay.
        _channel?.Writer.TryComplete();
        _cts?.Cancel();

        if (_writerTask is not null)
        {
            try
            {
                await _writerTask;
            }
            catch (OperationCanceledException)
            {
                // Ignore.
            }
        }

        // Finalized only after the writer task has finished, so no Write runs during finalization.
        var result = _writer?.FinalizeRecording();
        if (result is not null)
        {
            AppLogger.Info(
                "Recording",
                $"Finalized recording; durationSeconds={(DateTimeOffset.UtcNow - _startedAtUtc).TotalSeconds:F1}, sessionDirectory='{result.SessionDirectory}', micSegments={result.MicSegments.Length}, systemSegments={result.SystemSegments.Length}, micBytes={_micBytes}, systemBytes={_systemBytes}");
        }
        _writer?.Dispose();
        _writer = null;

        _cts?.Dispose();
        _cts = null;

        // Cleared so the next session's monitor stores a new baseline instead of comparing against
        // the old devices.
        _currentRenderDeviceId = null;
        _currentCaptureDeviceId = null;

        return result;
    }

    /// <summary>
    /// Root mean square of all samples, with channels together, on a 0..1 scale for full-scale
    /// input. 32-bit float samples are used as they are, and 16-bit samples are divided by 32768.
    /// For example, if every sample is 16384, each gives 0.5, squared 0.25, mean 0.25, RMS 0.5. Any
    /// other format gives 0.
    /// </summary>
    private static float ComputeRms(CapturedAudioBuffer buffer)
    {
        var format = buffer.WaveFormat;
        var data = buffer.Buffer;
        var size = buffer.BytesRecorded;

        if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
        {
            // Integer division drops a trailing partial sample, so fewer than 4 bytes means no
            // samples and a level of 0.
            var samples = size / sizeof(float);
            if (samples == 0)
            {
                return 0;
            }

            double sum = 0;
            for (var i = 0; i < samples; i++)
            {
                var value = BitConverter.ToSingle(data, i * sizeof(float));
                sum += value * value;
            }

            return (float)Math.Sqrt(sum / samples);
        }

        if (format.BitsPerSample == 16)
        {
            var samples = size / sizeof(short);
            if (samples == 0)
            {
                return 0;
            }

            double sum = 0;
            for (var i = 0; i < samples; i++)
            {
                var value = BitConverter.ToInt16(data, i * sizeof(short)) / 32768d;
                sum += value * value;
            }

            return (float)Math.Sqrt(sum / samples);
        }

        return 0;
    }

    /// <summary>
    /// Releases resources without stopping capture or finalizing the recording, which only
    /// StopAsync does.
    /// </summary>
    public void Dispose()
    {
        _mic?.Dispose();
        _system?.Dispose();
        _writer?.Dispose();
        _cts?.Dispose();
        _restartLock.Dispose();
    }
}
