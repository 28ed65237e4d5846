/*
 * Writes captured microphone and system-output audio into separate WAV files inside one
 * timestamped session folder. Write sends each buffer to the writer for its source. That writer
 * opens on the first buffer, and it starts a new numbered segment file whenever the incoming wave
 * format differs from the open one. The two tracks keep their own writer, format and index state.
 * FinalizeRecording closes both writers and returns the segment paths, in opening order for each
 * track.
 */
using System.IO;
using SoldeLix.Diagnostics;
using SoldeLix.Models;
using NAudio.Wave;

namespace SoldeLix.Recording;

public sealed class AudioTrackWriter : IDisposable
{
    private readonly string _sessionDirectory;

    public string SessionDirectory => _sessionDirectory;

    public List<string> MicSegments { get; } = new();
    public List<string> SystemSegments { get; } = new();

    private WaveFileWriter? _micWriter;
    private WaveFileWriter? _systemWriter;

    private WaveFormat? _micFormat;
    private WaveFormat? _systemFormat;

    /// <summary>
    /// Indexes start at zero and grow only on a format change, so the first file is
    /// mic_track_000.wav and the one after a single change is mic_track_001.wav.
    /// </summary>
    private int _micSegmentIndex = 0;
    private int _systemSegmentIndex = 0;

    public AudioTrackWriter(string baseDirectory)
    {
        // The timestamp is only to the second, and Directory.CreateDirectory succeeds on an
        // existing folder, so two writers created in the same second share one directory.
        _sessionDirectory = Path.Combine(
            baseDirectory,
            $"Session_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}");

        Directory.CreateDirectory(_sessionDirectory);
        AppLogger.Info(nameof(AudioTrackWriter), $"Created recording session directory '{_sessionDirectory}'");
    }

    public void Write(CapturedAudioBuffer buffer)
    {
        // With no default branch, a buffer from any other source is dropped without an error.
        switch (buffer.Source)
        {
            case AudioSource.Microphone:
                WriteMic(buffer);
                break;

            case AudioSource.SystemOutput:
                WriteSystem(buffer);
                break;
        }
    }

    private void WriteMic(CapturedAudioBuffer buffer)
    {
        // A null format means no segment is open, so the first buffer never counts as a change.
        // For example, with a 48000 Hz stereo segment open, a 44100 Hz buffer closes segment 000,
        // and the block below opens 001 in the new format.
        if (_micFormat is not null && !SameFormat(_micFormat, buffer.WaveFormat))
        {
            AppLogger.Warn(nameof(AudioTrackWriter), $"Microphone format changed; closing segment index={_micSegmentIndex}");
            _micWriter?.Dispose();
            _micWriter = null;
            _micSegmentIndex++;
            _micFormat = null;
        }

        if (_micWriter == null)
        {
            var path = Path.Combine(
                _sessionDirectory,
                $"mic_track_{_micSegmentIndex:000}.wav");

            _micWriter = new WaveFileWriter(path, buffer.WaveFormat);
            _micFormat = buffer.WaveFormat;
            MicSegments.Add(path);
            AppLogger.Info(nameof(AudioTrackWriter), $"Opened microphone segment '{path}' format={FormatWaveFormat(buffer.WaveFormat)}");
        }

        // Only BytesRecorded bytes are written, because the array can be longer than the captured
        // data. Flushing after each buffer keeps the file on disk current.
        _micWriter.Write(buffer.Buffer, 0, buffer.BytesRecorded);
        _micWriter.Flush();
    }

    private void WriteSystem(CapturedAudioBuffer buffer)
    {
        // This is the same rotation as the microphone track, with its own index.
        if (_systemFormat is not null && !SameFormat(_systemFormat, buffer.WaveFormat))
        {
            AppLogger.Warn(nameof(AudioTrackWriter), $"System format changed; closing segment index={_systemSegmentIndex}");
            _systemWriter?.Dispose();
            _systemWriter = null;
            _systemSegmentIndex++;
            _systemFormat = null;
        }

        if (_systemWriter == null)
        {
            var path = Path.Combine(
                _sessionDirectory,
                $"system_track_{_systemSegmentIndex:000}.wav");

            _systemWriter = new WaveFileWriter(path, buffer.WaveFormat);
            _systemFormat = buffer.WaveFormat;
            SystemSegments.Add(path);
            AppLogger.Info(nameof(AudioTrackWriter), $"Opened system segment '{path}' format={FormatWaveFormat(buffer.WaveFormat)}");
        }

        _systemWriter.Write(buffer.Buffer, 0, buffer.BytesRecorded);
        _systemWriter.Flush();
    }

    public RecordingFinalizeResult FinalizeRecording()
    {
        // Disposing a WaveFileWriter writes its final header sizes, and nulling the fields stops
        // Dispose from closing them again.
        _micWriter?.Dispose();
        _systemWriter?.Dispose();
        _micWriter = null;
        _systemWriter = null;

        AppLogger.Info(nameof(AudioTrackWriter), $"Finalized WAV tracks; micSegments={MicSegments.Count}, systemSegments={SystemSegments.Count}");
        // A missing file is logged as exists=false with 0 bytes rather than throwing.
        foreach (var segment in MicSegments.Concat(SystemSegments))
        {
            var info = new FileInfo(segment);
            AppLogger.Info(nameof(AudioTrackWriter), $"Segment file; path='{segment}', exists={info.Exists}, bytes={(info.Exists ? info.Length : 0)}");
        }

        // ToArray returns new arrays, so the result does not follow later changes to the lists.
        return new RecordingFinalizeResult(
            SessionDirectory: _sessionDirectory,
            MicSegments: MicSegments.ToArray(),
            SystemSegments: SystemSegments.ToArray());
    }

    private static bool SameFormat(WaveFormat a, WaveFormat b)
    {
        // Only rate, channels, bit depth and encoding are compared; fields such as block align are
        // not checked.
        return a.SampleRate == b.SampleRate &&
               a.Channels == b.Channels &&
               a.BitsPerSample == b.BitsPerSample &&
               a.Encoding == b.Encoding;
    }

    private static string FormatWaveFormat(WaveFormat format)
    {
        return $"{format.SampleRate}Hz {format.Channels}ch {format.BitsPerSample}bit {format.Encoding}";
    }

    public void Dispose()
    {
        _micWriter?.Dispose();
        _systemWriter?.Dispose();
    }
}
