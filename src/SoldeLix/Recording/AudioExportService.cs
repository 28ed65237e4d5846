/*
 * Turns a finalized recording's WAV segments into upload-ready AAC files. Each track's segments
 * are resampled into one merged 48 kHz 16-bit stereo WAV, which is then encoded to AAC at 128 kbps
 * and saved under an .m4a name in the session directory. The microphone track is required, and any
 * failure on it throws. The system track first has unusable segments filtered out, and any failure
 * on it is logged and yields null, so the export continues with the microphone alone.
 */
using SoldeLix.Diagnostics;
using SoldeLix.Models;
using NAudio.MediaFoundation;
using NAudio.Wave;
using System.IO;

namespace SoldeLix.Recording;

public sealed class AudioExportService
{
    /// <summary>
    /// Target format of every merged WAV and of the encoder input: 48 000 Hz, 16-bit, 2 channels,
    /// which is 192 000 bytes per second.
    /// </summary>
    private static readonly WaveFormat UploadWaveFormat = new(48000, 16, 2);
    private const int AacBitrate = 128_000;

    /// <summary>
    /// Does all its work synchronously and returns an already-completed task.
    /// </summary>
    public Task<ExportedRecordingFiles> ExportForUploadAsync(RecordingFinalizeResult result)
    {
        AppLogger.Info(
            "RecordingUpload",
            $"Preparing recording files for upload; sessionDirectory='{result.SessionDirectory}', micSegments={result.MicSegments.Length}, systemSegments={result.SystemSegments.Length}");

        var micFile = ExportMicTrack(result.MicSegments, result.SessionDirectory);
        var systemFile = ExportSystemTrack(result.SystemSegments, result.SessionDirectory);

        // FileSize counts a null or missing path as 0, so a mic-only export sums just the mic
        // file.
        var totalBytes = FileSize(micFile) + FileSize(systemFile);

        AppLogger.Info("RecordingUpload", $"Prepared M4A upload files; totalBytes={totalBytes}");

        return Task.FromResult(new ExportedRecordingFiles(micFile, systemFile));
    }

    private static string ExportMicTrack(string[] sourceSegments, string sessionDirectory)
    {
        // An empty mic track aborts the whole export, unlike an empty system track.
        if (sourceSegments.Length == 0)
        {
            throw new InvalidOperationException("Mic recording has no segments; aborting upload");
        }

        var merged = Path.Combine(sessionDirectory, "upload_track_merged.wav");
        MergeSegments(sourceSegments, merged, "mic");
        return EncodeMergedTrack(merged, sessionDirectory, "upload_track.m4a", "mic");
    }

    /// <summary>
    /// Null means there is no system track: either no segment passed the filter, or merging or
    /// encoding threw.
    /// </summary>
    private static string? ExportSystemTrack(string[] sourceSegments, string sessionDirectory)
    {
        var systemSegments = FilterSystemSegments(sourceSegments);
        if (systemSegments.Length == 0)
        {
            AppLogger.Info("RecordingUpload", "No usable system segments found; proceeding mic-only");
            return null;
        }

        try
        {
            var merged = Path.Combine(sessionDirectory, "system_upload_merged.wav");
            MergeSegments(systemSegments, merged, "system");
            return EncodeMergedTrack(merged, sessionDirectory, "system_upload.m4a", "system");
        }
        catch (Exception ex)
        {
            AppLogger.Error("RecordingUpload", "System track merge/export failed; proceeding mic-only", ex);
            return null;
        }
    }

    /// <summary>
    /// Concatenates the segments in array order into one file, converting each one to
    /// UploadWaveFormat so that segments in differing formats can be joined.
    /// </summary>
    private static void MergeSegments(string[] sourceSegments, string mergedPath, string trackName)
    {
        AppLogger.Info(
            "RecordingUpload",
            $"Merging {trackName} segments; count={sourceSegments.Length}, output='{mergedPath}'");

        // Removes any earlier merge output before the writer creates the file again.
        if (File.Exists(mergedPath))
        {
            File.Delete(mergedPath);
        }

        using var writer = new WaveFileWriter(mergedPath, UploadWaveFormat);
        foreach (var source in sourceSegments)
        {
            var sourceInfo = new FileInfo(source);
            AppLogger.Info(
                "RecordingUpload",
                $"Appending {trackName} segment; path='{source}', bytes={(sourceInfo.Exists ? sourceInfo.Length : 0)}");

            using var reader = new WaveFileReader(source);
            using var resampler = new MediaFoundationResampler(reader, UploadWaveFormat)
            {
                ResamplerQuality = 60
            };

            // One second of output per read: 48000 × 2 channels × 2 bytes = 192 000 bytes.
            var buffer = new byte[UploadWaveFormat.AverageBytesPerSecond];
            int read;
            while ((read = resampler.Read(buffer.AsSpan())) > 0)
            {
                writer.Write(buffer, 0, read);
            }
        }

        writer.Flush();
        var mergedInfo = new FileInfo(mergedPath);
        AppLogger.Info(
            "RecordingUpload",
            $"Merged {trackName} segments; output='{mergedPath}', bytes={(mergedInfo.Exists ? mergedInfo.Length : 0)}");
    }

    /// <summary>
    /// Encodes to a sibling path with an .mp4 extension, then renames it to outputFileName. For
    /// example, upload_track.m4a is written as upload_track.mp4 and then moved. Both paths are
    /// deleted first, because File.Move throws when the destination exists.
    /// </summary>
    private static string EncodeMergedTrack(string mergedPath, string sessionDirectory, string outputFileName, string trackName)
    {
        var outputPath = Path.Combine(sessionDirectory, outputFileName);
        var mergedInfo = new FileInfo(mergedPath);
        AppLogger.Info(
            "RecordingUpload",
            $"Encoding merged {trackName} WAV to M4A; source='{mergedPath}', sourceBytes={(mergedInfo.Exists ? mergedInfo.Length : 0)}, output='{outputPath}'");

        var encodedOutputPath = Path.ChangeExtension(outputPath, ".mp4");
        if (File.Exists(outputPath))
        {
            File.Delete(outputPath);
        }

        if (File.Exists(encodedOutputPath))
        {
            File.Delete(encodedOutputPath);
        }

        using var reader = new WaveFileReader(mergedPath);
        // Feeds the encoder through a resampler fixed at UploadWaveFormat, so its input has
        // exactly that format.
        using var resampler = new MediaFoundationResampler(reader, UploadWaveFormat)
        {
            ResamplerQuality = 60
        };

        MediaFoundationEncoder.EncodeToAac(resampler, encodedOutputPath, AacBitrate);
        File.Move(encodedOutputPath, outputPath);

        var outputInfo = new FileInfo(outputPath);
        AppLogger.Info(
            "RecordingUpload",
            $"Encoded {trackName} M4A; output='{outputPath}', exists={outputInfo.Exists}, bytes={(outputInfo.Exists ? outputInfo.Length : 0)}");

        return outputPath;
    }

    /// <summary>
    /// Keeps only segments that exist, are larger than 16 KiB (a file of exactly 16 384 bytes is
    /// skipped) and open as WAV with a positive duration. A file that fails to open is skipped
    /// rather than thrown.
    /// </summary>
    private static string[] FilterSystemSegments(string[] sourceSegments)
    {
        var filtered = new List<string>();

        foreach (var path in sourceSegments)
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length <= 16 * 1024)
            {
                AppLogger.Info(
                    "RecordingUpload",
                    $"Skipping system segment; too small or missing path='{path}', bytes={(info.Exists ? info.Length : 0)}");
                continue;
            }

            try
            {
                using var reader = new WaveFileReader(path);
                if (reader.TotalTime <= TimeSpan.Zero)
                {
                    AppLogger.Info("RecordingUpload", $"Skipping system segment; zero duration path='{path}'");
                    continue;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Info(
                    "RecordingUpload",
                    $"Skipping system segment; no readable audio track path='{path}', error='{ex.Message}'");
                continue;
            }

            filtered.Add(path);
        }

        AppLogger.Info(
            "RecordingUpload",
            $"System segment filter complete; input={sourceSegments.Length}, usable={filtered.Count}");

        return filtered.ToArray();
    }

    /// <summary>
    /// Zero for a null, blank or missing path.
    /// </summary>
    private static long FileSize(string? path) =>
        string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? 0L : new FileInfo(path).Length;
}

/// <summary>
/// Paths of the encoded tracks as ExportForUploadAsync returns them. SystemFile receives null when
/// the export is mic-only.
/// </summary>
public sealed record ExportedRecordingFiles(string MicFile, string SystemFile);
