using System.Text.Json.Serialization;

namespace ScreenStepsCapture.Models;

/// <summary>
/// A frame history entry holding a previous selection rect.
/// The three properties below are serialized as JSON at the top level
/// (e.g. <c>{"selectionPoints": {…}, "displayInfo": {…}, "displayScale": 2.0}</c>),
/// NOT nested inside an object.
///
/// Used by the frame history cycler.
/// </summary>
public class FrameHistoryEntry
{
    [JsonPropertyName("selectionPoints")]
    public RectDTO SelectionPoints { get; set; } = new();

    /// <summary>
    /// Defaults to an empty object, so entries without displayInfo resolve against the primary
    /// screen.
    /// </summary>
    [JsonPropertyName("displayInfo")]
    public DisplayInfoDTO DisplayInfo { get; set; } = new();

    [JsonPropertyName("displayScale")]
    public double? DisplayScale { get; set; }
}
