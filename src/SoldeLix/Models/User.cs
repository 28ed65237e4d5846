/*
 * JSON model of the signed-in account: numeric id and plan, defaulting to "free".
 */
using System.Text.Json.Serialization;

namespace SoldeLix.Models;

public sealed class User
{
    [JsonPropertyName("id")]   public int Id { get; set; }
    [JsonPropertyName("plan")] public string Plan { get; set; } = "free";
}
