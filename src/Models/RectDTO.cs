/*
 * JSON rectangle with double values. ResolveEntry reads its Width and Height directly when it
 * falls back to the primary screen.
 */
using System.Text.Json.Serialization;

namespace ScreenStepsCapture.Models
{
    public class RectDTO
    {
        [JsonPropertyName("x")] public double X { get; set; }
        [JsonPropertyName("y")] public double Y { get; set; }
        [JsonPropertyName("width")] public double Width { get; set; }
        [JsonPropertyName("height")] public double Height { get; set; }
    }
}
