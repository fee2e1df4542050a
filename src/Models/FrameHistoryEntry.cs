/*
 * One saved frame as JSON: its rectangle and display identity. Defaults give empty objects when a
 * property is absent.
 */
using System.Text.Json.Serialization;

namespace ScreenStepsCapture.Models
{
    public class FrameHistoryEntry
    {
        [JsonPropertyName("selectionPoints")] public RectDTO SelectionPoints { get; set; } = new();

        [JsonPropertyName("displayScale")] public double? DisplayScale { get; set; }

        [JsonPropertyName("displayInfo")] public DisplayInfoDTO DisplayInfo { get; set; } = new();
    }
}
