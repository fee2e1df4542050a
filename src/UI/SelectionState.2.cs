/*
 * Holds the selection rectangle and the mouse state for drawing, moving and resizing it, in screen
 * coordinates spanning every screen frame. The host calls BeginDrag on press, then UpdateDrag (and
 * UpdateResize while IsResizing) on move, and EndDrag on release, which commits the drawn or moved
 * rect into SelectedRect. UpdateMousePosition tracks hover and the handle under the cursor.
 * DrawingRect, MovingRect and ResizingRect report the rect in progress, and ActiveRect takes the
 * first non-null of them before SelectedRect. Each rect the methods here store in SelectedRect
 * comes from ClampToDisplayBounds, which keeps it inside the union bounds and then on one screen
 * where the screens leave gaps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace ScreenStepsCapture.UI;

/// <summary>
/// Tracks the selection rectangle and the mouse interaction (drawing,
/// moving and resizing) across the union of all screens.
/// </summary>
public class SelectionState
{
    /// <summary>
    /// Distance in pixels from an edge within which DetectResizeHandle reports a handle, so each
    /// handle zone is 21 pixels wide and centred on the edge.
    /// </summary>
    private const int HandleTolerance = 10;
    /// <summary>
    /// Smallest width and height UpdateResize lets a rect reach; drawn rects and rects passed to
    /// ValidateAndClampRect are not held to it.
    /// </summary>
    private const int MinimumSize = 20;

    public Rectangle? SelectedRect { get; set; }
    public Point? DragStart { get; set; }
    public Point? DragCurrent { get; set; }
    public bool IsDraggingSelection { get; set; }
    public Size DragOffset { get; set; }
    public Point MouseScreenPosition { get; set; }
    public bool IsMouseActive { get; set; }
    public bool IsOverToolbar { get; set; }
    public bool IsOverSelection { get; set; }
    public bool IsResizing { get; set; }
    /// <summary>
    /// Rect as it was when the resize began. UpdateResize recomputes from it and DragStart on every
    /// move, so a step clamped at MinimumSize does not affect later steps.
    /// </summary>
    private Rectangle? ResizeStartRect { get; set; }
    public List<Rectangle> ScreenFrames { get; }
    /// <summary>
    /// Bounding box of all screen frames, computed once in the constructor; it can include areas
    /// that no screen covers.
    /// </summary>
    public Rectangle DisplayBounds { get; }
    public ResizeHandle CurrentResizeHandle { get; set; } = ResizeHandle.None;

    public SelectionState()
        : this(WinFormsScreen.AllScreens.Select(screen => screen.Bounds).ToList())
    {
    }

    public SelectionState(IEnumerable<Rectangle> screenFrames)
    {
        // A null sequence gives an empty list, and ToList gives this object its own list of
        // frames.
        ScreenFrames = screenFrames?.ToList() ?? new List<Rectangle>();
        DisplayBounds = CalculateDisplayBounds();
    }

    private Rectangle CalculateDisplayBounds()
    {
        if (ScreenFrames.Count == 0)
        {
            // With no screens, the bounds fall back to 1920 by 1080 at the origin.
            return new Rectangle(0, 0, 1920, 1080);
        }

        // Screens (0,0,1920,1080) and (1920,-200,1280,1024) give left 0, top -200, right 3200 and
        // bottom 1080, so the bounds are (0,-200,3200,1280).
        int left = ScreenFrames.Min(s => s.Left);
        int top = ScreenFrames.Min(s => s.Top);
        int right = ScreenFrames.Max(s => s.Right);
        int bottom = ScreenFrames.Max(s => s.Bottom);
        return new Rectangle(left, top, right - left, bottom - top);
    }

    /// <summary>The rect being drawn by a fresh drag, if any.</summary>
    public Rectangle? DrawingRect
    {
        get
        {
            // Returns null while a move or resize is in progress, so only a fresh drag draws a new
            // rect.
            if (IsDraggingSelection || IsResizing) return null;
            if (!DragStart.HasValue || !DragCurrent.HasValue) return null;

            var start = DragStart.Value;
            var current = DragCurrent.Value;
            // Normalises the corners so a drag up or to the left still gives a positive size:
            // start (300,200) and current (100,250) give (100,200,200,50).
            var rect = new Rectangle(
                Math.Min(start.X, current.X),
                Math.Min(start.Y, current.Y),
                Math.Abs(current.X - start.X),
                Math.Abs(current.Y - start.Y));
            return ClampToDisplayBounds(rect);
        }
    }

    /// <summary>The selection rect while it is being moved, if any.</summary>
    public Rectangle? MovingRect
    {
        get
        {
            // Keeps the selection's size and puts its top-left at the cursor minus the grab
            // offset, so the point first grabbed stays under the cursor.
            if (!IsDraggingSelection || !SelectedRect.HasValue || !DragCurrent.HasValue) return null;

            var selected = SelectedRect.Value;
            var current = DragCurrent.Value;
            var rect = new Rectangle(
                current.X - DragOffset.Width,
                current.Y - DragOffset.Height,
                selected.Width,
                selected.Height);
            return ClampToDisplayBounds(rect);
        }
    }

    /// <summary>The selection rect while it is being resized, if any.</summary>
    public Rectangle? ResizingRect => IsResizing ? SelectedRect : null;

    /// <summary>The rect that should currently be shown.</summary>
    public Rectangle? ActiveRect => ResizingRect ?? MovingRect ?? DrawingRect ?? SelectedRect;

    /// <summary>
    /// Rejects empty rects, shrinks rects that fit on no screen to the
    /// largest screen, and clamps the result into the display bounds.
    /// </summary>
    public Rectangle? ValidateAndClampRect(Rectangle rect)
    {
        // Rects with zero or negative width or height are rejected rather than clamped.
        if (rect.Width <= 0 || rect.Height <= 0) return null;

        var validated = rect;
        // Shrinks only when no single screen is both wide and tall enough. With screens of
        // 1920x1080 and 2560x1440, a 3000x1000 rect fits neither, so it is cut to the largest
        // screen by area and becomes 2560x1000.
        if (ScreenFrames.Count > 0
            && !ScreenFrames.Any(screen => validated.Width <= screen.Width && validated.Height <= screen.Height))
        {
            var largest = ScreenFrames
                .OrderByDescending(screen => (long)screen.Width * screen.Height)
                .First();
            validated.Width = Math.Min(validated.Width, largest.Width);
            validated.Height = Math.Min(validated.Height, largest.Height);
        }

        return ClampToDisplayBounds(validated);
    }

    public Rectangle ClampToDisplayBounds(Rectangle rect)
    {
        var clamped = rect;
        // Only moves the rect and never resizes it. The right check runs after the left, so a rect
        // wider than the bounds ends with its right edge aligned: bounds 0..3200 and a 3300-wide
        // rect at -50 end at X -100.
        if (clamped.Left < DisplayBounds.Left) clamped.X = DisplayBounds.Left;
        if (clamped.Right > DisplayBounds.Right) clamped.X = DisplayBounds.Right - clamped.Width;
        if (clamped.Top < DisplayBounds.Top) clamped.Y = DisplayBounds.Top;
        if (clamped.Bottom > DisplayBounds.Bottom) clamped.Y = DisplayBounds.Bottom - clamped.Height;

        // A rect inside the bounding box can still lie partly over a gap between screens of
        // different sizes; then it is moved onto the single screen chosen below.
        if (!IsFullyCoveredByScreens(clamped))
        {
            clamped = ClampToValidPosition(clamped);
        }

        return clamped;
    }

    private bool IsFullyCoveredByScreens(Rectangle rect)
    {
        // Adds up the overlap with each screen and compares it with the rect's area, allowing one
        // pixel short.
        double coveredArea = 0;
        foreach (var screen in ScreenFrames)
        {
            var intersection = Rectangle.Intersect(rect, screen);
            if (!intersection.IsEmpty)
            {
                coveredArea += intersection.Width * intersection.Height;
            }
        }

        int totalArea = rect.Width * rect.Height;
        return coveredArea >= totalArea - 1;
    }

    private Rectangle ClampToValidPosition(Rectangle rect)
    {
        // Picks the screen with the largest overlap; because the test is strictly greater, ties
        // keep the first screen in the list.
        Rectangle? bestScreen = null;
        double bestArea = 0;
        foreach (var screen in ScreenFrames)
        {
            var intersection = Rectangle.Intersect(rect, screen);
            if (!intersection.IsEmpty)
            {
                int area = intersection.Width * intersection.Height;
                if (area > bestArea)
                {
                    bestArea = area;
                    bestScreen = screen;
                }
            }
        }

        // With no overlap at all, the screen whose centre is nearest the rect's centre is used
        // instead; with no screens the rect is returned unchanged.
        bestScreen ??= FindNearestScreen(rect);
        if (!bestScreen.HasValue) return rect;

        var target = bestScreen.Value;
        var clamped = rect;
        // Same left-then-right and top-then-bottom order as ClampToDisplayBounds, so a rect larger
        // than the chosen screen still spills past its left or top edge.
        if (clamped.Left < target.Left) clamped.X = target.Left;
        if (clamped.Right > target.Right) clamped.X = target.Right - clamped.Width;
        if (clamped.Top < target.Top) clamped.Y = target.Top;
        if (clamped.Bottom > target.Bottom) clamped.Y = target.Bottom - clamped.Height;
        return clamped;
    }

    private Rectangle? FindNearestScreen(Rectangle rect)
    {
        Rectangle? nearest = null;
        double nearestDistance = double.MaxValue;
        // Centres use integer division, so odd sizes round toward the left or top.
        var center = new Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);
        foreach (var screen in ScreenFrames)
        {
            var screenCenter = new Point(screen.Left + screen.Width / 2, screen.Top + screen.Height / 2);
            int dx = center.X - screenCenter.X;
            int dy = center.Y - screenCenter.Y;
            double distance = Math.Sqrt(dx * dx + dy * dy);
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearest = screen;
            }
        }

        return nearest;
    }

    /// <summary>
    /// Corners are checked before edges, and left and top before right and bottom. For rect
    /// (100,100,200,100), point (105,150) gives Left and point (105,195) gives BottomLeft, because
    /// Bottom is 200. An edge handle also needs the point within the tolerance-widened span of that
    /// edge.
    /// </summary>
    public ResizeHandle DetectResizeHandle(Point point, Rectangle rect)
    {
        bool nearLeft = Math.Abs(point.X - rect.Left) <= HandleTolerance;
        bool nearRight = Math.Abs(point.X - rect.Right) <= HandleTolerance;
        bool nearTop = Math.Abs(point.Y - rect.Top) <= HandleTolerance;
        bool nearBottom = Math.Abs(point.Y - rect.Bottom) <= HandleTolerance;
        bool withinX = point.X >= rect.Left - HandleTolerance && point.X <= rect.Right + HandleTolerance;
        bool withinY = point.Y >= rect.Top - HandleTolerance && point.Y <= rect.Bottom + HandleTolerance;

        if (nearTop && nearLeft && withinX && withinY) return ResizeHandle.TopLeft;
        if (nearTop && nearRight && withinX && withinY) return ResizeHandle.TopRight;
        if (nearBottom && nearLeft && withinX && withinY) return ResizeHandle.BottomLeft;
        if (nearBottom && nearRight && withinX && withinY) return ResizeHandle.BottomRight;
        if (nearTop && withinX) return ResizeHandle.Top;
        if (nearBottom && withinX) return ResizeHandle.Bottom;
        if (nearLeft && withinY) return ResizeHandle.Left;
        if (nearRight && withinY) return ResizeHandle.Right;
        return ResizeHandle.None;
    }

    /// <summary>
    /// A handle wins over the interior, so a press near an edge inside the rect starts a resize and
    /// not a move. A press anywhere else clears the selection and starts a new draw. DragCurrent is
    /// not set here, so DrawingRect stays null until UpdateDrag runs.
    /// </summary>
    public void BeginDrag(Point screenPoint)
    {
        if (SelectedRect.HasValue)
        {
            var handle = DetectResizeHandle(screenPoint, SelectedRect.Value);
            if (handle != ResizeHandle.None)
            {
                IsResizing = true;
                CurrentResizeHandle = handle;
                ResizeStartRect = SelectedRect;
                DragStart = screenPoint;
                return;
            }

            if (SelectedRect.Value.Contains(screenPoint))
            {
                IsDraggingSelection = true;
                DragOffset = new Size(
                    screenPoint.X - SelectedRect.Value.Left,
                    screenPoint.Y - SelectedRect.Value.Top);
                DragStart = screenPoint;
                return;
            }
        }

        IsDraggingSelection = false;
        IsResizing = false;
        SelectedRect = null;
        DragStart = screenPoint;
    }

    /// <summary>
    /// Only records the point; the in-progress rects are computed when their properties are read.
    /// </summary>
    public void UpdateDrag(Point screenPoint)
    {
        DragCurrent = screenPoint;
        MouseScreenPosition = screenPoint;
        IsMouseActive = true;
    }

    public void UpdateResize(Point screenPoint)
    {
        if (!ResizeStartRect.HasValue || !DragStart.HasValue) return;

        // Deltas are measured from the press point, not from the previous move.
        int dx = screenPoint.X - DragStart.Value.X;
        int dy = screenPoint.Y - DragStart.Value.Y;
        var start = ResizeStartRect.Value;
        var rect = start;

        switch (CurrentResizeHandle)
        {
            case ResizeHandle.TopLeft:
                // Caps X so the opposite edge stays fixed once the width reaches its minimum. For
                // start (100,100,200,100) and dx 250, X becomes min(280, 350) = 280 and Width
                // becomes max(20, -50) = 20, so the right edge stays at 300.
                rect.X = Math.Min(start.Right - MinimumSize, start.Left + dx);
                rect.Y = Math.Min(start.Bottom - MinimumSize, start.Top + dy);
                rect.Width = Math.Max(MinimumSize, start.Width - dx);
                rect.Height = Math.Max(MinimumSize, start.Height - dy);
                break;
            case ResizeHandle.Top:
                rect.Y = Math.Min(start.Bottom - MinimumSize, start.Top + dy);
                rect.Height = Math.Max(MinimumSize, start.Height - dy);
                break;
            case ResizeHandle.TopRight:
                rect.Y = Math.Min(start.Bottom - MinimumSize, start.Top + dy);
                rect.Width = Math.Max(MinimumSize, start.Width + dx);
                rect.Height = Math.Max(MinimumSize, start.Height - dy);
                break;
            case ResizeHandle.Right:
                rect.Width = Math.Max(MinimumSize, start.Width + dx);
                break;
            case ResizeHandle.BottomRight:
                rect.Width = Math.Max(MinimumSize, start.Width + dx);
                rect.Height = Math.Max(MinimumSize, start.Height + dy);
                break;
            case ResizeHandle.Bottom:
                rect.Height = Math.Max(MinimumSize, start.Height + dy);
                break;
            case ResizeHandle.BottomLeft:
                rect.X = Math.Min(start.Right - MinimumSize, start.Left + dx);
                rect.Width = Math.Max(MinimumSize, start.Width - dx);
                rect.Height = Math.Max(MinimumSize, start.Height + dy);
                break;
            case ResizeHandle.Left:
                rect.X = Math.Min(start.Right - MinimumSize, start.Left + dx);
                rect.Width = Math.Max(MinimumSize, start.Width - dx);
                break;
        }

        SelectedRect = ClampToDisplayBounds(rect);
    }

    public void EndDrag()
    {
        // A resize has already written SelectedRect on every move, so ending it only clears the
        // resize state.
        if (IsResizing)
        {
            IsResizing = false;
            CurrentResizeHandle = ResizeHandle.None;
            ResizeStartRect = null;
        }
        else if (IsDraggingSelection)
        {
            // MovingRect is read here, before DragCurrent and IsDraggingSelection are cleared
            // below; after that reset it would be null.
            if (MovingRect.HasValue)
            {
                SelectedRect = MovingRect;
            }
        }
        else
        {
            var drawing = DrawingRect;
            // A click with no movement has no DragCurrent, so nothing is committed and the
            // selection cleared by BeginDrag stays null.
            if (drawing.HasValue && drawing.Value.Width > 0 && drawing.Value.Height > 0)
            {
                SelectedRect = drawing;
            }
        }

        // This reset runs for all three paths; CurrentResizeHandle is left as it is outside the
        // resize path.
        DragStart = null;
        DragCurrent = null;
        IsDraggingSelection = false;
        DragOffset = Size.Empty;
    }

    public void UpdateMousePosition(Point screenPoint)
    {
        MouseScreenPosition = screenPoint;
        IsMouseActive = true;

        if (!SelectedRect.HasValue)
        {
            IsOverSelection = false;
            CurrentResizeHandle = ResizeHandle.None;
            return;
        }

        var selected = SelectedRect.Value;
        // While resizing, the current handle is left alone, so it keeps showing the handle being
        // dragged even when the pointer leaves the edge.
        if (IsResizing)
        {
            IsOverSelection = DetectResizeHandle(screenPoint, selected) != ResizeHandle.None
                || selected.Contains(screenPoint);
            return;
        }

        if (IsDraggingSelection)
        {
            IsOverSelection = true;
            if (CurrentResizeHandle != ResizeHandle.None)
            {
                CurrentResizeHandle = ResizeHandle.None;
            }
            return;
        }

        // When idle, the hover handle is refreshed on every move, and being over a handle counts
        // as being over the selection.
        var handle = DetectResizeHandle(screenPoint, selected);
        CurrentResizeHandle = handle;
        IsOverSelection = handle != ResizeHandle.None || selected.Contains(screenPoint);
    }

    /// <summary>
    /// Ignored during a mouse move or resize. The shifted rect is clamped, so a nudge past an edge
    /// stops at it instead of leaving the screens.
    /// </summary>
    public void MoveSelection(int dx, int dy)
    {
        if (!SelectedRect.HasValue || IsDraggingSelection || IsResizing) return;

        var rect = SelectedRect.Value;
        rect.X += dx;
        rect.Y += dy;
        SelectedRect = ClampToDisplayBounds(rect);
    }
}
