/*
 * Appends timestamped, levelled lines to one log file under the local application data folder.
 * Info, Warn and Error all go through one writer that serialises appends behind a static lock.
 */
using System.IO;

namespace SoldeLix.Diagnostics;

public static class AppLogger
{
    private static readonly object Gate = new();
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renbeza", "renbeza.log");

    public static void Info(string category, string message) => Write("INFO", category, message);

    public static void Warn(string category, string message) => Write("WARN", category, message);

    public static void Error(string category, string message, Exception ex) => Write("ERROR", category, $"{message}; error='{ex}'");

    private static void Write(string level, string category, string message)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {level} [{category}] {message}{Environment.NewLine}";
        lock (Gate)
        {
            // Creating the folder on every write brings it back if it was removed; otherwise
            // AppendAllText would throw.
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            File.AppendAllText(LogPath, line);
        }
    }
}
