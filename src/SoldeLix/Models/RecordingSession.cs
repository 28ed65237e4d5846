/*
 * Result of finishing a recording: its directory and each source's segment paths.
 */
namespace SoldeLix.Models;

public sealed record RecordingFinalizeResult(
    string SessionDirectory,
    string[] MicSegments,
    string[] SystemSegments);
