/*
 * Wraps one NAudio WASAPI capture and re-raises each data callback as a CapturedAudioBuffer tagged
 * with its source and a UTC timestamp. CaptureFailed fires only when recording stops with an
 * exception, so a normal Stop raises nothing. Subclasses pick the device once at construction, so
 * a later change of the system default device is not followed.
 */
using NAudio.CoreAudioApi;
using SoldeLix.Models;

namespace SoldeLix.Recording;

/// <summary>Shared body of the microphone and system audio capture services.</summary>
public abstract class WasapiCaptureService : IDisposable
{
    private readonly WasapiCapture _capture;

    public event Action<CapturedAudioBuffer>? BufferReady;
    public event Action<Exception>? CaptureFailed;

    protected WasapiCaptureService(WasapiCapture capture, AudioSource source)
    {
        _capture = capture;
        // BufferSpan is already sliced to BytesRecorded; NAudio reuses the memory after the handler returns.
        _capture.DataAvailable += (_, e) => BufferReady?.Invoke(new CapturedAudioBuffer(
            source, e.BufferSpan.ToArray(), e.BytesRecorded, _capture.WaveFormat, DateTimeOffset.UtcNow));
        _capture.RecordingStopped += (_, e) =>
        {
            if (e.Exception is not null)
            {
                CaptureFailed?.Invoke(e.Exception);
            }
        };
    }

    protected static MMDevice DefaultDevice(DataFlow flow, Role role)
    {
        // The enumerator is disposed once the default endpoint has been returned.
        using var enumerator = new MMDeviceEnumerator();
        return enumerator.GetDefaultAudioEndpoint(flow, role);
    }

    public void Start() => _capture.StartRecording();

    public void Stop() => _capture.StopRecording();

    public void Dispose() => _capture.Dispose();
}
