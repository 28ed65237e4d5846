/*
 * Client-side row that tracks one upload through its processing stages and exposes labels for a
 * bound list. Setting Status drives all the derived display properties; NoteId is set separately
 * and notifies on its own.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SoldeLix.Models;

/// <summary>Client-side overlay row for an in-flight upload.</summary>
public sealed class PendingUpload : INotifyPropertyChanged
{
    private UploadStatus _status;
    private int? _noteId;

    public Guid Id { get; } = Guid.NewGuid();
    public string FileName { get; init; } = "";
    public TimeSpan Duration { get; init; }
    public DateTime StartedAt { get; init; }

    public UploadStatus Status
    {
        get => _status;
        // Also raises StatusLabel, IsDone and IsProcessing, because they read _status and have no
        // setters to notify for themselves.
        set { _status = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusLabel));
               OnPropertyChanged(nameof(IsDone)); OnPropertyChanged(nameof(IsProcessing)); }
    }

    public int? NoteId
    {
        get => _noteId;
        set { _noteId = value; OnPropertyChanged(); }
    }

    public bool IsDone => _status == UploadStatus.Done;
    /// <summary>
    /// True for every status other than Done, not just Processing.
    /// </summary>
    public bool IsProcessing => _status != UploadStatus.Done;

    /// <summary>
    /// Unlisted values fall back to "Processing…".
    /// </summary>
    public string StatusLabel => _status switch
    {
        UploadStatus.Uploading       => "Uploading…",
        UploadStatus.Processing      => "Processing…",
        UploadStatus.Transcribing    => "Transcribing…",
        UploadStatus.GeneratingNotes => "Generating notes…",
        UploadStatus.Done            => "Ready",
        _                            => "Processing…",
    };

    /// <summary>
    /// An hour or more shows whole hours and zero-padded minutes with seconds dropped, e.g. 1:05:30
    /// gives "1h 05m"; shorter gives minutes:seconds, e.g. "3:07".
    /// </summary>
    public string DurationLabel =>
        Duration.TotalHours >= 1
            ? $"{(int)Duration.TotalHours}h {Duration.Minutes:00}m"
            : $"{Duration.Minutes}:{Duration.Seconds:00}";

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
