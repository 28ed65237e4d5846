/*
 * JSON model of a meeting attendee that carries only the name.
 */
using System.Text.Json.Serialization;

namespace SoldeLix.Models;

public sealed class Attendee
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
}
