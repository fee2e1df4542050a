/*
 * Turns the process's argument list into one capture request, keeping ids and paths as strings and
 * parsing rectangles and frame history from JSON. Parse walks the tokens left to right. After a
 * known flag it takes the next token as the value, and it steps past any other token singly.
 */
using System.Collections.Generic;
using System.Text.Json;
using ScreenStepsCapture.Models;

namespace ScreenStepsCapture.IPC;

public class CaptureArgs
{
    public string? RequestId { get; set; }
    public string? OutPath { get; set; }
    public string? OutDir { get; set; }
    public string? DisplayId { get; set; }
    public RectDTO? SelectionRect { get; set; }
    public RectDTO? DisplayBounds { get; set; }
    /// <summary>
    /// Starts empty, so a request without --frame-history still has a list to walk.
    /// </summary>
    public List<FrameHistoryEntry> FrameHistory { get; set; } = new();

    public static CaptureArgs Parse(string[] arguments)
    {
        var args = new CaptureArgs();

        // Receives the whole argument list; mode flags and --output-file are AppArgs' and are
        // skipped here like any other unknown token. A trailing flag with no value is ignored.
        for (int i = 0; i < arguments.Length; i++)
        {
            if (i + 1 >= arguments.Length) break;
            switch (arguments[i])
            {
                case "--request-id":
                    // The pre-increment consumes the value, so the loop's own increment lands on
                    // the next flag.
                    args.RequestId = arguments[++i];
                    break;
                case "--out-path":
                    args.OutPath = arguments[++i];
                    break;
                case "--out-dir":
                    args.OutDir = arguments[++i];
                    break;
                case "--display-id":
                    args.DisplayId = arguments[++i];
                    break;
                case "--selection-rect":
                    // Malformed JSON throws a JsonException from the deserializer, which Parse
                    // does not catch.
                    args.SelectionRect = JsonSerializer.Deserialize<RectDTO>(arguments[++i]);
                    break;
                case "--display-bounds":
                    args.DisplayBounds = JsonSerializer.Deserialize<RectDTO>(arguments[++i]);
                    break;
                case "--frame-history":
                    // A JSON array of entries, each {"selectionPoints": {...}, "displayInfo": {...}, "displayScale": 2.0}.
                    args.FrameHistory = JsonSerializer.Deserialize<List<FrameHistoryEntry>>(arguments[++i]) ?? new();
                    break;
            }
        }

        return args;
    }
}
