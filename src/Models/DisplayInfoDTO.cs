/*
 * JSON display identity. ResolveEntry trims Id, and a blank Id sends the frame to the primary
 * screen.
 */
using System.Text.Json.Serialization;

namespace ScreenStepsCapture.Models
{
    public class DisplayInfoDTO
    {
        [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
        [JsonPropertyName("platform")] public string Platform { get; set; } = string.Empty;
    }
}
