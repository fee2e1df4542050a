/*
 * Checks the edge cases the jobs rest on, mostly with fixed display rectangles in place of the
 * host's screens. It covers clamping into an uneven two-screen layout, a minimum size that grows
 * with DPI, empty frames, history fallbacks, the three-step choice of display, a crop that misses
 * every bitmap, skipped arguments and written status names.
 */
using System.Drawing;
using System.Windows.Forms;
using ScreenStepsCapture.Capture;
using ScreenStepsCapture.IPC;
using ScreenStepsCapture.Models;
using ScreenStepsCapture.UI;
using Xunit;

namespace ScreenStepsCapture.Tests;

/// <summary>
/// The rules, branches and error paths the jobs rest on.
/// </summary>
public class RuleTests
{
    // A 1920x1080 screen with a 1280x720 one to its right, leaving a gap below the second.
    private static readonly Rectangle Main = new(0, 0, 1920, 1080);
    private static readonly Rectangle Side = new(1920, 0, 1280, 720);

    [Fact]
    public void FramesAreKeptOffTheGapBetweenScreens()
    {
        var state = new SelectionState(new[] { Main, Side });

        // Below Side lies the gap, so a frame there moves up until its bottom meets Side's at 720:
        // y 800 becomes 620.
        Assert.Equal(new Rectangle(2000, 620, 100, 100), state.ClampToDisplayBounds(new Rectangle(2000, 800, 100, 100)));
        // A frame past Side's right edge at 3200 and above the top moves back to x 3100 and y 0.
        Assert.Equal(new Rectangle(3100, 0, 100, 100), state.ClampToDisplayBounds(new Rectangle(3150, -50, 100, 100)));

        // Drawing into the gap stops at the second screen's bottom edge.
        state.BeginDrag(new Point(1800, 500));
        state.UpdateDrag(new Point(2100, 900));
        // Width keeps the full 300 while height stops at 720 minus 500, which is 220.
        Assert.Equal(new Rectangle(1800, 500, 300, 220), state.DrawingRect);
    }

    [Fact]
    public void ResizingStopsAtTheMinimumSizeScaledByTheScreen()
    {
        // At scale 1.5 the expected results show a 30-pixel minimum, that is 20 points.
        var state = new SelectionState(new[] { new DisplayGeometry.DisplayFrameInfo(Main, 1.5) });
        state.SelectedRect = new Rectangle(100, 100, 200, 100);

        state.BeginDrag(new Point(100, 150));
        Assert.Equal(ResizeHandle.Left, state.CurrentResizeHandle);
        // Dragging the left edge past the right one stops when width reaches 30, so left is 300
        // minus 30, which is 270.
        state.UpdateResize(new Point(600, 150));
        state.EndDrag();
        Assert.Equal(new Rectangle(270, 100, 30, 100), state.SelectedRect);

        state.BeginDrag(new Point(270, 100));
        // From the top-left corner, x cannot move since width is already 30, and top stops at
        // bottom 200 minus 30, which is 170.
        state.UpdateResize(new Point(300, 300));
        state.EndDrag();
        Assert.Equal(new Rectangle(270, 170, 30, 30), state.SelectedRect);
    }

    [Fact]
    public void ValidationRejectsEmptyFramesAndShrinksOnesNoScreenHolds()
    {
        var state = new SelectionState(new[] { Main, Side });

        Assert.Null(state.ValidateAndClampRect(new Rectangle(10, 10, 0, 50)));
        Assert.Null(state.ValidateAndClampRect(new Rectangle(10, 10, 50, -1)));
        // Too large for either screen, the frame comes back as the whole of Main rather than
        // spanning into Side.
        Assert.Equal(new Rectangle(0, 0, 1920, 1080), state.ValidateAndClampRect(new Rectangle(500, 0, 3000, 1200)));

        // A history entry that fails validation keeps the current selection.
        state.SelectedRect = new Rectangle(5, 5, 50, 50);
        var empty = new FrameHistoryEntry { SelectionPoints = new RectDTO { Width = 0, Height = 40 } };
        // The entry's zero width fails validation, so CycleNext leaves the selection as it was.
        new FrameHistoryCycler(new List<FrameHistoryEntry> { empty }, state).CycleNext();
        Assert.Equal(new Rectangle(5, 5, 50, 50), state.SelectedRect);
    }

    [Fact]
    public void HistoryEntriesFallBackToThePrimaryScreenAndKeepThePadding()
    {
        var primary = Screen.PrimaryScreen!.Bounds;

        var gone = new FrameHistoryEntry
        {
            SelectionPoints = new RectDTO { X = 5000, Y = 5000, Width = 200, Height = 100 },
            DisplayInfo = new DisplayInfoDTO { Id = "no such display" }
        };
        // An unknown display id falls back to the primary screen, where the far-off origin gives
        // way to a centred frame of the same size.
        Assert.Equal(
            new Rectangle(primary.X + (primary.Width - 200) / 2, primary.Y + (primary.Height - 100) / 2, 200, 100),
            FrameHistoryCycler.ResolveEntry(gone));

        var oversize = new FrameHistoryEntry
        {
            SelectionPoints = new RectDTO { X = 0, Y = 0, Width = primary.Width, Height = 100 }
        };
        // A frame as wide as the screen is centred with 20 pixels kept free on each side, so its
        // width drops by 40.
        Assert.Equal(
            new Rectangle(primary.X + 20, primary.Y + (primary.Height - 100) / 2, primary.Width - 40, 100),
            FrameHistoryCycler.ResolveEntry(oversize));
    }

    [Fact]
    public void InitialRegionFallsBackFromIdToDisplayBoundsToTheDefault()
    {
        var frames = new List<DisplayGeometry.DisplayFrameInfo>
        {
            new(Main, 1.0),
            new(Side, 2.0)
        };
        var selection = new RectDTO { X = 10, Y = 20, Width = 30, Height = 40 };
        var fallback = new Rectangle(100, 200, 800, 600);
        // Every call passes an unmatched id and a lookup that finds nothing, so only the bounds
        // and the fallback decide.
        Rectangle? Resolve(RectDTO? rect, RectDTO? bounds) => DisplayGeometry.ResolveInitialGlobalSelectionRect(
            rect, "unknown", bounds, fallback, 1.5, frames, id => null, null);

        Assert.Null(Resolve(null, null));
        // Side's bounds in points at its scale of 2.0.
        var sideInPoints = new RectDTO { X = 960, Y = 0, Width = 640, Height = 360 };
        // Scaled by 2.0 the bounds equal Side, and the selection doubles to (20,40,60,80) and
        // shifts by 1920 to x 1940.
        Assert.Equal(new Rectangle(1940, 40, 60, 80), Resolve(selection, sideInPoints));
        // 1x1 matches no frame, so the fallback applies: (10,20,30,40) times 1.5 is (15,30,45,60),
        // plus (100,200).
        Assert.Equal(new Rectangle(115, 230, 45, 60), Resolve(selection, new RectDTO { Width = 1, Height = 1 }));
    }

    [Fact]
    public void CropThatCrossesNoDisplayGivesNull()
    {
        var screenshots = new Dictionary<Rectangle, Bitmap> { [new Rectangle(0, 0, 10, 10)] = new Bitmap(10, 10) };

        // The rectangle starts at x 10, where the 10-wide bitmap ends, so the intersection is
        // empty.
        Assert.Null(new ScreenCaptureService().CropScreenshots(screenshots, new Rectangle(10, 0, 5, 5)));
    }

    [Fact]
    public void UnknownArgumentsAreSkippedAndATrailingFlagHasNoValue()
    {
        // --verbose and extra are stepped over, and --output-file comes last with no value.
        var args = AppArgs.Parse(new[] { "--verbose", "--request-id", "7", "extra", "--out-dir", "C:\\captures", "--output-file" });

        Assert.Equal(AppMode.CheckPermission, args.Mode);
        Assert.Null(args.OutputFile);
        Assert.Equal("7", args.CaptureArgs.RequestId);
        Assert.Equal("C:\\captures", args.CaptureArgs.OutDir);
        Assert.Null(CaptureArgs.Parse(new[] { "--out-path" }).OutPath);
    }

    [Theory]
    [InlineData(ResultStatus.Error, "error")]
    [InlineData(ResultStatus.Cancelled, "cancelled")]
    public void ErrorAndCancelPayloadsNameTheirStatus(ResultStatus status, string written)
    {
        var resultFile = Path.GetTempFileName();
        OutputWriter.WriteJSON(new ResultPayload { Status = status, RequestId = "7" }, resultFile);

        var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(resultFile)).RootElement;
        Assert.Equal(written, json.GetProperty("status").GetString());
    }
}
