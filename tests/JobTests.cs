/*
 * Covers each job through the classes the process uses: both permission results written to the
 * file AppArgs names, grabbing every screen, placing a requested region, drawing and editing a
 * frame, stepping through frame history, and cropping, saving and reporting a capture. Each test
 * calls the classes directly and checks what they wrote to disk or the state they hold. Expected
 * rectangles are built from Screen.PrimaryScreen's bounds, so they follow whatever screen the host
 * provides.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using ScreenStepsCapture.Capture;
using ScreenStepsCapture.IPC;
using ScreenStepsCapture.Models;
using ScreenStepsCapture.UI;
using Xunit;

namespace ScreenStepsCapture.Tests;

/// <summary>
/// One test per job, through the program's own classes joined as App and the overlay join them.
/// Runs under Mono with Xvfb, whose single screen has scale 1.0.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Gives a path inside a fresh, uniquely named temp folder that is not created here, so
    /// WritePNG has to create it.
    /// </summary>
    private static string TempPath(string name) =>
        Path.Combine(Path.GetTempPath(), "screensteps-tests-" + Guid.NewGuid().ToString("N"), name);

    private static JsonElement ReadJson(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;

    [Fact]
    public void PermissionCheckWritesGrantedToTheOutputFile()
    {
        var resultFile = Path.GetTempFileName();
        // No mode flag is given, and the next assertion expects the parse to yield
        // CheckPermission.
        var args = AppArgs.Parse(new[] { "--output-file", resultFile });

        Assert.Equal(AppMode.CheckPermission, args.Mode);
        OutputWriter.WriteJSON(new PermissionCheckResult { Status = "success", PermissionGranted = true }, args.OutputFile);

        var json = ReadJson(resultFile);
        Assert.Equal("success", json.GetProperty("status").GetString());
        Assert.True(json.GetProperty("permissionGranted").GetBoolean());
    }

    [Fact]
    public void PermissionBootstrapWritesNoPrompt()
    {
        var resultFile = Path.GetTempFileName();
        var args = AppArgs.Parse(new[] { "--bootstrap-permission", "--output-file", resultFile });

        Assert.Equal(AppMode.BootstrapPermission, args.Mode);
        OutputWriter.WriteJSON(new PermissionBootstrapResult { Status = "success", Action = "no_prompt" }, args.OutputFile);

        var json = ReadJson(resultFile);
        Assert.Equal("success", json.GetProperty("status").GetString());
        Assert.Equal("no_prompt", json.GetProperty("action").GetString());
    }

    [Fact]
    public void CaptureGrabsOneBitmapPerScreenKeyedByItsBounds()
    {
        Assert.Equal(AppMode.Capture, AppArgs.Parse(new[] { "--capture" }).Mode);

        var frames = new ScreenCaptureService().CaptureAllDisplays();

        // Compared as sequences, so every screen must be present and the keys must come back in
        // Screen.AllScreens order.
        Assert.Equal(Screen.AllScreens.Select(screen => screen.Bounds), frames.Keys);
        foreach (var pair in frames)
        {
            // Each bitmap is the screen's pixel size, with no DPI scaling applied.
            Assert.Equal(pair.Key.Size, pair.Value.Size);
        }
    }

    [Fact]
    public void InitialRegionIsMappedOntoTheRequestedDisplay()
    {
        var screen = Screen.PrimaryScreen!;
        // The id is padded with spaces to check that it is trimmed, and the 1x1 display bounds
        // match no frame.
        var args = AppArgs.Parse(new[]
        {
            "--capture",
            "--selection-rect", "{\"x\":10.4,\"y\":20,\"width\":300,\"height\":200}",
            "--display-id", " " + DisplayGeometry.StableDisplayIdentifier(screen) + " ",
            "--display-bounds", "{\"x\":0,\"y\":0,\"width\":1,\"height\":1}"
        }).CaptureArgs;

        // With an empty frame list and a fallback of Rectangle.Empty at 3.0, a missed id would
        // give (31,60) sized 900x600, so the assertion can only pass through the id lookup.
        var initial = DisplayGeometry.ResolveInitialGlobalSelectionRect(
            args.SelectionRect, args.DisplayId, args.DisplayBounds,
            Rectangle.Empty, 3.0,
            new List<DisplayGeometry.DisplayFrameInfo>(),
            id => DisplayGeometry.ScreenMatchingDisplayId(id) is { } match
                ? new DisplayGeometry.DisplayFrameInfo(match.Bounds, DisplayGeometry.GetDpiScale(match))
                : null,
            null);

        var state = new SelectionState();
        state.SelectedRect = state.ValidateAndClampRect(initial!.Value);
        // At scale 1.0, x of 10.4 rounds to 10, giving the screen's origin plus (10,20) at
        // 300x200, which validation leaves as it is.
        Assert.Equal(new Rectangle(screen.Bounds.X + 10, screen.Bounds.Y + 20, 300, 200), state.SelectedRect);
    }

    [Fact]
    public void SelectingDrawsMovesResizesAndNudgesTheFrame()
    {
        var state = new SelectionState();

        // Drawing up and left from (300,250) to (100,100) still yields a rectangle with positive
        // size.
        state.BeginDrag(new Point(300, 250));
        state.UpdateDrag(new Point(100, 100));
        state.EndDrag();
        Assert.Equal(new Rectangle(100, 100, 200, 150), state.SelectedRect);

        // Pressing inside the selection moves it: the 50,30 drag shifts (100,100) to (150,130),
        // and ActiveRect shows that before release.
        state.BeginDrag(new Point(150, 150));
        state.UpdateDrag(new Point(200, 180));
        Assert.Equal(new Rectangle(150, 130, 200, 150), state.ActiveRect);
        state.EndDrag();
        Assert.Equal(new Rectangle(150, 130, 200, 150), state.SelectedRect);

        // (352,282) is two pixels beyond the bottom-right corner at (350,280) and still counts as
        // that handle.
        state.UpdateMousePosition(new Point(352, 282));
        Assert.Equal(ResizeHandle.BottomRight, state.CurrentResizeHandle);
        state.BeginDrag(new Point(352, 282));
        // A drag of +50,-20 from the handle widens 200 to 250 and shortens 150 to 130, leaving the
        // origin in place.
        state.UpdateResize(new Point(402, 262));
        state.EndDrag();
        Assert.Equal(new Rectangle(150, 130, 250, 130), state.SelectedRect);

        // Nudges accumulate: (150,130) moved by -10,0 and then 0,+1 gives (140,131).
        state.MoveSelection(-10, 0);
        state.MoveSelection(0, 1);
        Assert.Equal(new Rectangle(140, 131, 250, 130), state.SelectedRect);
    }

    [Fact]
    public void FrameHistoryStepsForwardAndBackWrappingAround()
    {
        var screen = Screen.PrimaryScreen!;
        // The second entry has an empty id, and the expected rectangle shows it resolving against
        // the primary screen as well.
        var history = JsonSerializer.Serialize(new[]
        {
            new { selectionPoints = new { x = 10, y = 20, width = 100, height = 50 }, displayInfo = new { id = DisplayGeometry.StableDisplayIdentifier(screen), platform = "windows" }, displayScale = 1.0 },
            new { selectionPoints = new { x = 30, y = 40, width = 60, height = 70 }, displayInfo = new { id = "", platform = "" }, displayScale = 1.0 }
        });
        var args = AppArgs.Parse(new[] { "--capture", "--frame-history", history }).CaptureArgs;
        var first = new Rectangle(screen.Bounds.X + 10, screen.Bounds.Y + 20, 100, 50);
        var second = new Rectangle(screen.Bounds.X + 30, screen.Bounds.Y + 40, 60, 70);

        var state = new SelectionState();
        var cycler = new FrameHistoryCycler(args.FrameHistory, state);
        // Stepping back first lands on the last entry, and stepping forward from the last wraps to
        // the first.
        cycler.CyclePrevious();
        Assert.Equal(second, state.SelectedRect);
        cycler.CycleNext();
        Assert.Equal(first, state.SelectedRect);
        cycler.CycleNext();
        Assert.Equal(second, state.SelectedRect);
        cycler.CycleNext();
        Assert.Equal(first, state.SelectedRect);
    }

    [Fact]
    public void SaveCropsAcrossDisplaysWritesThePngAndAnOkPayload()
    {
        var left = new Rectangle(0, 0, 100, 80);
        var right = new Rectangle(100, 0, 100, 80);
        var screenshots = new Dictionary<Rectangle, Bitmap>
        {
            [left] = Filled(left.Size, Color.Red),
            [right] = Filled(right.Size, Color.Blue)
        };
        var service = new ScreenCaptureService();
        var finalRect = new Rectangle(60, 10, 80, 40);

        // The crop spans global x 60 to 140. The span from 60 to 100 comes from the red bitmap and
        // lands at x 0 to 40 of the result, and the span from 100 to 140 comes from the blue one
        // and lands at 40 to 80.
        using (var cropped = service.CropScreenshots(screenshots, finalRect)!)
        {
            var savedPath = service.WritePNG(cropped, TempPath("shot.png"));
            using (var saved = new Bitmap(savedPath))
            {
                Assert.Equal(new Size(80, 40), saved.Size);
                // Columns 39 and 40 sit on either side of the seam at global x 100.
                Assert.Equal(Color.Red.ToArgb(), saved.GetPixel(39, 20).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), saved.GetPixel(40, 20).ToArgb());
            }

            // The payload as the overlay builds it.
            var selectionScreen = DisplayGeometry.PrimaryCapturingScreen(finalRect, Screen.AllScreens)!;
            // At the host's scale of 1.0, the points and pixels below are the same numbers.
            var scale = DisplayGeometry.GetDpiScale(selectionScreen);
            var relative = DisplayGeometry.DisplayRelativeRectFromGlobal(finalRect, selectionScreen.Bounds);
            var payload = new ResultPayload
            {
                Status = ResultStatus.Ok,
                RequestId = "7",
                ImagePath = savedPath,
                SelectionPoints = new RectDTO { X = relative.X / scale, Y = relative.Y / scale, Width = relative.Width / scale, Height = relative.Height / scale },
                SelectionPixels = new RectDTO { X = relative.X, Y = relative.Y, Width = relative.Width, Height = relative.Height },
                DisplayScale = scale,
                DisplayInfo = new DisplayInfoDTO { Id = DisplayGeometry.StableDisplayIdentifier(selectionScreen), Platform = "windows" }
            };
            var resultFile = Path.GetTempFileName();
            OutputWriter.WriteJSON(payload, resultFile);

            var json = ReadJson(resultFile);
            Assert.Equal("ok", json.GetProperty("status").GetString());
            Assert.Equal(savedPath, json.GetProperty("imagePath").GetString());
            // selectionPixels comes from the display-relative rectangle, so its width is the
            // crop's 80.
            Assert.Equal(80, json.GetProperty("selectionPixels").GetProperty("width").GetDouble());

            // A saved result comes back as frame history and lands on the same frame.
            var entry = JsonSerializer.Deserialize<FrameHistoryEntry>(File.ReadAllText(resultFile))!;
            // The id and scale written above let the entry resolve to the same screen and give
            // back finalRect unchanged.
            Assert.Equal(finalRect, FrameHistoryCycler.ResolveEntry(entry));
        }
    }

    /// <summary>
    /// A solid bitmap in the default 32bpp ARGB format, so pixels compare exactly through ToArgb.
    /// </summary>
    private static Bitmap Filled(Size size, Color color)
    {
        var bitmap = new Bitmap(size.Width, size.Height);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(color);
        }
        return bitmap;
    }
}
