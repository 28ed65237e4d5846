/*
 * Stages a pending recording upload can report, from Uploading to Done.
 */
namespace SoldeLix.Models;

public enum UploadStatus
{
    Uploading,
    Processing,
    Transcribing,
    GeneratingNotes,
    Done
}
