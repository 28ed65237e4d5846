/*
 * Tells which stream a captured audio buffer came from.
 */
namespace SoldeLix.Models;

public enum AudioSource
{
    Microphone,
    SystemOutput
}
