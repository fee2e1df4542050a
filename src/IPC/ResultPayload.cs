using System.Text.Json.Serialization;
using ScreenStepsCapture.Models;

namespace ScreenStepsCapture.IPC;

/// <summary>
/// Written as "ok", "error" or "cancelled" (OutputWriter names enums in camelCase).
/// </summary>
public enum ResultStatus
{
    Ok,
    Error,
    Cancelled
}

/// <summary>
/// The capture result. selectionPoints, displayInfo and displayScale carry the names of
/// FrameHistoryEntry, so a saved result can be handed back as frame history.
/// </summary>
public class ResultPayload
{
    [JsonPropertyName("status")] public ResultStatus Status { get; set; }
    [JsonPropertyName("errorMessage")] public string? ErrorMessage { get; set; }
    [JsonPropertyName("requestId")] public string? RequestId { get; set; }
    [JsonPropertyName("imagePath")] public string? ImagePath { get; set; }
    [JsonPropertyName("selectionPoints")] public RectDTO? SelectionPoints { get; set; }
    [JsonPropertyName("selectionPixels")] public RectDTO? SelectionPixels { get; set; }
    [JsonPropertyName("displayScale")] public double? DisplayScale { get; set; }
    [JsonPropertyName("displayInfo")] public DisplayInfoDTO? DisplayInfo { get; set; }
    [JsonPropertyName("timestamp")] public string? Timestamp { get; set; }
}

public class PermissionCheckResult
{
    [JsonPropertyName("status")] public string Status { get; set; } = string.Empty;
    [JsonPropertyName("permissionGranted")] public bool PermissionGranted { get; set; }
}

public class PermissionBootstrapResult
{
    [JsonPropertyName("status")] public string Status { get; set; } = string.Empty;
    [JsonPropertyName("action")] public string Action { get; set; } = string.Empty;
}
