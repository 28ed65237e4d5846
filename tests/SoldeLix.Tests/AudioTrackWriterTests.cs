/*
 * Checks that the track writer starts a new microphone WAV segment when the capture format
 * changes. It also checks that system output stays on its own track, and that FinalizeRecording
 * reports both lists of files, which are read back with NAudio.
 */
using NAudio.Wave;
using SoldeLix.Models;
using SoldeLix.Recording;

namespace SoldeLix.Tests;

public sealed class AudioTrackWriterTests
{
    [Fact]
    public void FormatChangeOpensANewMicSegmentAndSystemAudioKeepsItsOwnTrack()
    {
        var stereo = new WaveFormat(48000, 16, 2);
        var mono = new WaveFormat(16000, 16, 1);
        var loopback = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);
        using var writer = new AudioTrackWriter(Directory.CreateTempSubdirectory("renbeza-rec").FullName);

        writer.Write(Buffer(AudioSource.Microphone, stereo, 400));
        writer.Write(Buffer(AudioSource.SystemOutput, loopback, 800));
        writer.Write(Buffer(AudioSource.Microphone, stereo, 400));
        // The switch from 48 kHz stereo to 16 kHz mono opens the second mic segment, while the two
        // earlier stereo buffers, 400 + 400 bytes, stay together in the first.
        writer.Write(Buffer(AudioSource.Microphone, mono, 200));
        var result = writer.FinalizeRecording();

        Assert.Equal(2, result.MicSegments.Length);
        Assert.Single(result.SystemSegments);
        AssertWave(result.MicSegments[0], stereo, 800);
        AssertWave(result.MicSegments[1], mono, 200);
        AssertWave(result.SystemSegments[0], loopback, 800);
    }

    /// <summary>
    /// Each array is 16 bytes longer than the stated count, so the length checks pass only if the
    /// writer copies just the counted bytes.
    /// </summary>
    private static CapturedAudioBuffer Buffer(AudioSource source, WaveFormat format, int bytes) =>
        new(source, Enumerable.Range(0, bytes + 16).Select(i => (byte)i).ToArray(), bytes, format, DateTimeOffset.UtcNow);

    private static void AssertWave(string path, WaveFormat format, long bytes)
    {
        using var reader = new WaveFileReader(path);
        Assert.Equal(format, reader.WaveFormat);
        Assert.Equal(bytes, reader.Length);
    }
}
