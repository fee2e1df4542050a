/*
 * Holds the capture frame and the pointer state used to draw, move and resize it, and keeps each
 * computed rectangle on the monitors. Screen frames and their scales are fixed at construction in
 * two parallel lists, and DisplayBounds is the box around all of them. A gesture runs as
 * BeginDrag, then UpdateDrag (plus UpdateResize while resizing) on each move, then EndDrag.
 * BeginDrag chooses resize, move or new drawing from where the press lands, and DrawingRect,
 * MovingRect, ResizingRect and ActiveRect expose the rectangle in progress. Rectangles computed
 * here pass through ClampToDisplayBounds, which shifts them, without resizing, into that box and
 * onto a single screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ScreenStepsCapture.Capture;

namespace ScreenStepsCapture.UI
{
    public class SelectionState
    {
        /// <summary>
        /// Both sizes are in DIPs and are converted to pixels on each use by DipsToPhysical, with
        /// the scale of the screen under the relevant point. At scale 1.5 the hit band is 15 px and
        /// the minimum side is 30 px.
        /// </summary>
        private const int ResizeHitAreaDips = 10;
        private const int MinSelectionSizeDips = 20;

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
        public ResizeHandle CurrentResizeHandle { get; set; } = ResizeHandle.None;
        /// <summary>
        /// Copy of SelectedRect taken when a resize begins. UpdateResize measures every move
        /// against it, so deltas never accumulate across calls.
        /// </summary>
        private Rectangle? ResizeStartRect { get; set; }

        public List<Rectangle> ScreenFrames { get; }
        /// <summary>
        /// Matches ScreenFrames index for index; DipsToPhysical depends on the two lists staying
        /// aligned.
        /// </summary>
        private readonly List<double> _screenScales;

        public Rectangle DisplayBounds { get; }

        /// <summary>
        /// Uses every connected monitor with its own DPI scale.
        /// </summary>
        public SelectionState() : this(Screen.AllScreens.Select(screen => new DisplayGeometry.DisplayFrameInfo(screen.Bounds, DisplayGeometry.GetDpiScale(screen))))
        {
        }

        /// <summary>
        /// Plain rectangles get scale 1.0. A null sequence yields no screens, so coverage checks
        /// pass and DisplayBounds takes its default.
        /// </summary>
        public SelectionState(IEnumerable<Rectangle> screenFrames) : this(screenFrames?.Select(frame => new DisplayGeometry.DisplayFrameInfo(frame, 1.0)) ?? Enumerable.Empty<DisplayGeometry.DisplayFrameInfo>())
        {
        }

        public SelectionState(IEnumerable<DisplayGeometry.DisplayFrameInfo> screens)
        {
            // The source sequence is enumerated once, and both lists are built from that single
            // snapshot.
            var displayInfos = screens.ToList();
            ScreenFrames = displayInfos.Select(display => display.Frame).ToList();
            _screenScales = displayInfos.Select(display => display.Scale).ToList();
            DisplayBounds = CalculateDisplayBounds();
        }

        private int DipsToPhysical(int dips, Point point)
        {
            // Takes the first screen whose frame contains the point, with right and bottom edges
            // excluded by Rectangle.Contains. A point on no screen uses scale 1.0.
            var hitIndex = ScreenFrames.FindIndex(frame => frame.Contains(point));
            var scale = hitIndex >= 0 ? _screenScales[hitIndex] : 1.0;
            return (int)Math.Round(dips * scale);
        }

        private Rectangle CalculateDisplayBounds()
        {
            // With no screens, the bounds default to a 1920x1080 box at the origin.
            if (ScreenFrames.Count == 0)
            {
                return new Rectangle(0, 0, 1920, 1080);
            }

            // Example: frames (0,0,1920,1080) and (1920,-200,1280,1024) give the box
            // (0,-200,3200,1280).
            var minX = ScreenFrames.Min(s => s.Left);
            var minY = ScreenFrames.Min(s => s.Top);
            var maxX = ScreenFrames.Max(s => s.Right);
            var maxY = ScreenFrames.Max(s => s.Bottom);

            return new Rectangle(minX, minY, maxX - minX, maxY - minY);
        }

        public Rectangle? DrawingRect
        {
            get
            {
                // Only the plain drawing gesture has a drawing rectangle; moving and resizing
                // return null here.
                if (IsDraggingSelection || IsResizing) return null;
                if (!DragStart.HasValue || !DragCurrent.HasValue) return null;

                var start = DragStart.Value;
                var current = DragCurrent.Value;

                // The rectangle is normalized, so dragging up or left still gives positive size.
                // For example, a drag from (300,200) to (100,50) gives (100,50,200,150).
                var rect = new Rectangle(
                    Math.Min(start.X, current.X),
                    Math.Min(start.Y, current.Y),
                    Math.Abs(current.X - start.X),
                    Math.Abs(current.Y - start.Y)
                );

                return ClampToDisplayBounds(rect);
            }
        }

        public Rectangle? MovingRect
        {
            get
            {
                if (!IsDraggingSelection || !SelectedRect.HasValue || !DragCurrent.HasValue) return null;

                var selected = SelectedRect.Value;
                var pointer = DragCurrent.Value;

                // Subtracting the grab offset keeps the grabbed point under the cursor, instead of
                // snapping the frame's corner to it.
                var newLeft = pointer.X - DragOffset.Width;
                var newTop = pointer.Y - DragOffset.Height;

                var rect = new Rectangle(
                    newLeft,
                    newTop,
                    selected.Width,
                    selected.Height
                );

                return ClampToDisplayBounds(rect);
            }
        }

        public Rectangle? ResizingRect
        {
            get
            {
                // UpdateResize writes SelectedRect directly, so the live resize rectangle is
                // simply the selection.
                if (!IsResizing) return null;
                return SelectedRect;
            }
        }

        /// <summary>
        /// Order of precedence: resize, then move, then drawing, then the committed selection. Each
        /// earlier property is null outside its own gesture.
        /// </summary>
        public Rectangle? ActiveRect => ResizingRect ?? MovingRect ?? DrawingRect ?? SelectedRect;

        public Rectangle? ValidateAndClampRect(Rectangle rect)
        {
            // Zero or negative size returns null, which FrameHistoryCycler treats as "keep the
            // current selection".
            if (rect.Width <= 0 || rect.Height <= 0)
                return null;

            var validated = rect;
            if (ScreenFrames.Count > 0)
            {
                // Size is cut only when no single screen can hold it, and then each axis is capped
                // by the largest screen by area. For example, 3000x1200 against screens of
                // 1920x1080 and 1280x1024 becomes 1920x1080.
                var fitsAnyScreen = ScreenFrames.Any(screen => validated.Width <= screen.Width && validated.Height <= screen.Height);
                if (!fitsAnyScreen)
                {
                    var largestScreen = ScreenFrames.OrderByDescending(screen => (long)screen.Width * screen.Height).First();
                    validated.Width = Math.Min(validated.Width, largestScreen.Width);
                    validated.Height = Math.Min(validated.Height, largestScreen.Height);
                }
            }

            return ClampToDisplayBounds(validated);
        }

        public Rectangle ClampToDisplayBounds(Rectangle rect)
        {
            var clamped = rect;

            // These lines shift the rectangle and never resize it: any edge outside the box moves
            // the rectangle back in.
            if (clamped.Left < DisplayBounds.Left) clamped.X = DisplayBounds.Left;
            if (clamped.Right > DisplayBounds.Right) clamped.X = DisplayBounds.Right - clamped.Width;
            if (clamped.Top < DisplayBounds.Top) clamped.Y = DisplayBounds.Top;
            if (clamped.Bottom > DisplayBounds.Bottom) clamped.Y = DisplayBounds.Bottom - clamped.Height;

            // The box around all screens can include gaps where monitors differ in size or offset.
            // A rectangle inside the box may still lie partly on no screen, and such a rectangle
            // is moved onto one screen.
            if (!IsFullyCoveredByScreens(clamped))
            {
                clamped = ClampToValidPosition(clamped);
            }

            return clamped;
        }

        private bool IsFullyCoveredByScreens(Rectangle rect)
        {
            // With no screens there is nothing to test against, so everything counts as covered.
            if (ScreenFrames.Count == 0) return true;

            // Zero-size rectangles have no area, so they are tested as points or 1-pixel strips,
            // with edges counting as inside. A zero-width line is also tried one pixel to the
            // left, so a line on a screen's right edge still passes; zero height is handled the
            // same way upward.
            if (rect.Width == 0 && rect.Height == 0)
            {
                return ScreenFrames.Any(screen =>
                    rect.X >= screen.Left && rect.X <= screen.Right &&
                    rect.Y >= screen.Top && rect.Y <= screen.Bottom
                );
            }

            if (rect.Width == 0)
            {
                return IsAreaFullyCoveredByScreens(new Rectangle(rect.X, rect.Top, 1, rect.Height)) ||
                       IsAreaFullyCoveredByScreens(new Rectangle(rect.X - 1, rect.Top, 1, rect.Height));
            }

            if (rect.Height == 0)
            {
                return IsAreaFullyCoveredByScreens(new Rectangle(rect.Left, rect.Y, rect.Width, 1)) ||
                       IsAreaFullyCoveredByScreens(new Rectangle(rect.Left, rect.Y - 1, rect.Width, 1));
            }

            return IsAreaFullyCoveredByScreens(rect);
        }

        private bool IsAreaFullyCoveredByScreens(Rectangle rect)
        {
            // Coverage compares the summed overlap area with the rectangle's own area, so a
            // rectangle spanning adjacent screens passes. This depends on screens not overlapping
            // each other. Example: a 100x100 rectangle over two side-by-side screens, with 60- and
            // 40-pixel-wide overlaps, sums to 10000 and passes. Long arithmetic avoids int
            // overflow on large areas.
            long totalOverlap = 0;

            foreach (var screen in ScreenFrames)
            {
                var intersection = Rectangle.Intersect(rect, screen);
                if (!intersection.IsEmpty)
                {
                    totalOverlap += (long)intersection.Width * intersection.Height;
                }
            }

            var rectArea = (long)rect.Width * rect.Height;
            return totalOverlap >= rectArea;
        }

        private Rectangle ClampToValidPosition(Rectangle rect)
        {
            // Picks the screen that shares the most area with the rectangle. On a tie the earlier
            // screen in ScreenFrames wins, because the comparison is strict.
            Rectangle? bestScreen = null;
            double bestScore = 0;

            foreach (var screen in ScreenFrames)
            {
                var intersection = Rectangle.Intersect(rect, screen);
                if (!intersection.IsEmpty)
                {
                    var area = intersection.Width * intersection.Height;
                    if (area > bestScore)
                    {
                        bestScore = area;
                        bestScreen = screen;
                    }
                }
            }

            // If the rectangle overlaps no screen, the screen whose center is closest is used
            // instead.
            if (!bestScreen.HasValue)
            {
                bestScreen = FindNearestScreen(rect);
            }

            if (!bestScreen.HasValue) return rect;

            // Same shift-only clamp as against the display box, now against the chosen screen, so
            // a rectangle that fits ends up within one monitor.
            var clamped = rect;
            if (clamped.Left < bestScreen.Value.Left) clamped.X = bestScreen.Value.Left;
            if (clamped.Right > bestScreen.Value.Right) clamped.X = bestScreen.Value.Right - clamped.Width;
            if (clamped.Top < bestScreen.Value.Top) clamped.Y = bestScreen.Value.Top;
            if (clamped.Bottom > bestScreen.Value.Bottom) clamped.Y = bestScreen.Value.Bottom - clamped.Height;

            return clamped;
        }

        private Rectangle? FindNearestScreen(Rectangle rect)
        {
            Rectangle? nearestScreen = null;
            var minDistance = double.MaxValue;

            // Distance is measured between centers, not between edges.
            var center = new Point(
                rect.Left + rect.Width / 2,
                rect.Top + rect.Height / 2
            );

            foreach (var screen in ScreenFrames)
            {
                var screenCenter = new Point(
                    screen.Left + screen.Width / 2,
                    screen.Top + screen.Height / 2
                );

                var dx = center.X - screenCenter.X;
                var dy = center.Y - screenCenter.Y;
                var distance = Math.Sqrt(dx * dx + dy * dy);

                if (distance < minDistance)
                {
                    minDistance = distance;
                    nearestScreen = screen;
                }
            }

            return nearestScreen;
        }

        public ResizeHandle DetectResizeHandle(Point point, Rectangle rect)
        {
            // The band is sized in DIPs at the scale of the screen under the pointer, so handles
            // cover the same DIP width on every monitor.
            var hitArea = DipsToPhysical(ResizeHitAreaDips, point);

            var onLeft = Math.Abs(point.X - rect.Left) <= hitArea;
            var onRight = Math.Abs(point.X - rect.Right) <= hitArea;
            var onTop = Math.Abs(point.Y - rect.Top) <= hitArea;
            var onBottom = Math.Abs(point.Y - rect.Bottom) <= hitArea;

            // These require the point to lie within the rectangle widened by the band on the other
            // axis. Without them, an edge handle would be reported anywhere along that edge's
            // extended line.
            var withinVerticalBounds = point.X >= rect.Left - hitArea && point.X <= rect.Right + hitArea;
            var withinHorizontalBounds = point.Y >= rect.Top - hitArea && point.Y <= rect.Bottom + hitArea;

            // Corners are tested before edges, so a point near two edges gets the diagonal handle.
            // Example: for rect (100,100,200,100) and band 10, (105,150) is only onLeft and
            // returns Left, while (295,205) is onRight and onBottom and returns BottomRight.
            if (onTop && onLeft && withinHorizontalBounds && withinVerticalBounds) return ResizeHandle.TopLeft;
            if (onTop && onRight && withinHorizontalBounds && withinVerticalBounds) return ResizeHandle.TopRight;
            if (onBottom && onLeft && withinHorizontalBounds && withinVerticalBounds) return ResizeHandle.BottomLeft;
            if (onBottom && onRight && withinHorizontalBounds && withinVerticalBounds) return ResizeHandle.BottomRight;

            if (onTop && withinVerticalBounds) return ResizeHandle.Top;
            if (onBottom && withinVerticalBounds) return ResizeHandle.Bottom;
            if (onLeft && withinHorizontalBounds) return ResizeHandle.Left;
            if (onRight && withinHorizontalBounds) return ResizeHandle.Right;

            return ResizeHandle.None;
        }

        public void BeginDrag(Point screenPoint)
        {
            // Handles are checked before containment, so a press just inside or just outside an
            // edge starts a resize rather than a move.
            if (SelectedRect.HasValue)
            {
                var resizeHandle = DetectResizeHandle(screenPoint, SelectedRect.Value);
                if (resizeHandle != ResizeHandle.None)
                {
                    IsResizing = true;
                    CurrentResizeHandle = resizeHandle;
                    ResizeStartRect = SelectedRect;
                    DragStart = screenPoint;
                    return;
                }
                else if (SelectedRect.Value.Contains(screenPoint))
                {
                    IsDraggingSelection = true;
                    // Offset from the frame's top-left corner to the press point; MovingRect
                    // subtracts it on every update.
                    DragOffset = new Size(
                        screenPoint.X - SelectedRect.Value.Left,
                        screenPoint.Y - SelectedRect.Value.Top
                    );
                    DragStart = screenPoint;
                    return;
                }
            }

            // A press anywhere else discards the current selection and starts drawing a new one
            // from this point.
            IsDraggingSelection = false;
            IsResizing = false;
            SelectedRect = null;
            DragStart = screenPoint;
        }

        public void UpdateDrag(Point screenPoint)
        {
            if (!IsDraggingSelection && !IsResizing)
            {
                // While drawing, the new corner is limited so the drawn rectangle stays on the
                // screens. The search starts from the last accepted corner, or from the start
                // point on the first move.
                DragCurrent = DragStart.HasValue
                    ? ConstrainedDrawingPoint(DragStart.Value, screenPoint, DragCurrent ?? DragStart.Value)
                    : screenPoint;
            }
            else
            {
                // While moving or resizing, the raw point is stored; during a resize, SelectedRect
                // changes only through UpdateResize.
                DragCurrent = screenPoint;
            }
            MouseScreenPosition = screenPoint;
            IsMouseActive = true;
        }

        private Point ConstrainedDrawingPoint(Point start, Point proposed, Point lastValid)
        {
            if (ScreenFrames.Count == 0) return proposed;

            bool IsCovered(Point candidate)
            {
                var candidateRect = new Rectangle(
                    Math.Min(start.X, candidate.X),
                    Math.Min(start.Y, candidate.Y),
                    Math.Abs(candidate.X - start.X),
                    Math.Abs(candidate.Y - start.Y));
                return IsFullyCoveredByScreens(candidateRect);
            }

            // X is searched first with the last accepted Y, then Y with the X just found. Example:
            // start (100,100) on a single 1920-wide screen, last corner (1900,500), pointer
            // (2500,600). X settles at 1920, the farthest right edge still on the screen, and Y is
            // 600.
            if (IsCovered(proposed)) return proposed;

            var x = FarthestCoveredValue(lastValid.X, proposed.X, candidateX => IsCovered(new Point(candidateX, lastValid.Y)));
            var y = FarthestCoveredValue(lastValid.Y, proposed.Y, candidateY => IsCovered(new Point(x, candidateY)));
            return new Point(x, y);
        }

        /// Binary-search the farthest coordinate along a single axis that the candidate rect fully covers.
        /// `valid` is known-good; `target` may or may not be covered. Returns the max coverage-valid coordinate on the segment.
        private static int FarthestCoveredValue(int valid, int target, Func<int, bool> isCovered)
        {
            if (isCovered(target)) return target;
            int lo = valid, hi = target;
            // Throughout the loop, lo is covered and hi is not. It works in either direction
            // because only the gap size is tested, and it assumes coverage changes only once along
            // the segment.
            while (Math.Abs(hi - lo) > 1)
            {
                int mid = lo + (hi - lo) / 2;
                if (isCovered(mid)) lo = mid; else hi = mid;
            }
            return lo;
        }

        public void UpdateResize(Point screenPoint)
        {
            if (!ResizeStartRect.HasValue || !DragStart.HasValue) return;

            var startRect = ResizeStartRect.Value;
            // DragStart can lie up to the hit band outside the frame, so it is pulled inside
            // first. That inside point picks the screen whose scale sets the minimum size.
            var clampedStart = new Point(
                Math.Clamp(DragStart.Value.X, startRect.Left, startRect.Right - 1),
                Math.Clamp(DragStart.Value.Y, startRect.Top, startRect.Bottom - 1)
            );
            var minSizePx = DipsToPhysical(MinSelectionSizeDips, clampedStart);

            // The deltas are the total movement since the press, applied to the starting
            // rectangle.
            var deltaX = screenPoint.X - DragStart.Value.X;
            var deltaY = screenPoint.Y - DragStart.Value.Y;

            var newRect = ResizeStartRect.Value;

            switch (CurrentResizeHandle)
            {
                case ResizeHandle.TopLeft:
                    // Moving edges (left and top) are capped at the opposite edge minus the
                    // minimum, so the opposite edge stays fixed. Example: start (100,100,200,100),
                    // minimum 20, Left handle dragged +250: X = min(280,350) = 280 and Width =
                    // max(20,-50) = 20, so the right edge stays at 300 and the frame never flips.
                    newRect.X = Math.Min(ResizeStartRect.Value.Right - minSizePx, ResizeStartRect.Value.Left + deltaX);
                    newRect.Y = Math.Min(ResizeStartRect.Value.Bottom - minSizePx, ResizeStartRect.Value.Top + deltaY);
                    newRect.Width = Math.Max(minSizePx, ResizeStartRect.Value.Width - deltaX);
                    newRect.Height = Math.Max(minSizePx, ResizeStartRect.Value.Height - deltaY);
                    break;

                case ResizeHandle.Top:
                    newRect.Y = Math.Min(ResizeStartRect.Value.Bottom - minSizePx, ResizeStartRect.Value.Top + deltaY);
                    newRect.Height = Math.Max(minSizePx, ResizeStartRect.Value.Height - deltaY);
                    break;

                case ResizeHandle.TopRight:
                    newRect.Y = Math.Min(ResizeStartRect.Value.Bottom - minSizePx, ResizeStartRect.Value.Top + deltaY);
                    newRect.Width = Math.Max(minSizePx, ResizeStartRect.Value.Width + deltaX);
                    newRect.Height = Math.Max(minSizePx, ResizeStartRect.Value.Height - deltaY);
                    break;

                case ResizeHandle.Right:
                    newRect.Width = Math.Max(minSizePx, ResizeStartRect.Value.Width + deltaX);
                    break;

                case ResizeHandle.BottomRight:
                    newRect.Width = Math.Max(minSizePx, ResizeStartRect.Value.Width + deltaX);
                    newRect.Height = Math.Max(minSizePx, ResizeStartRect.Value.Height + deltaY);
                    break;

                case ResizeHandle.Bottom:
                    newRect.Height = Math.Max(minSizePx, ResizeStartRect.Value.Height + deltaY);
                    break;

                case ResizeHandle.BottomLeft:
                    newRect.X = Math.Min(ResizeStartRect.Value.Right - minSizePx, ResizeStartRect.Value.Left + deltaX);
                    newRect.Width = Math.Max(minSizePx, ResizeStartRect.Value.Width - deltaX);
                    newRect.Height = Math.Max(minSizePx, ResizeStartRect.Value.Height + deltaY);
                    break;

                case ResizeHandle.Left:
                    newRect.X = Math.Min(ResizeStartRect.Value.Right - minSizePx, ResizeStartRect.Value.Left + deltaX);
                    newRect.Width = Math.Max(minSizePx, ResizeStartRect.Value.Width - deltaX);
                    break;
            }

            // Clamping shifts but does not shrink, so a frame resized past a display edge is moved
            // back as a whole.
            SelectedRect = ClampToDisplayBounds(newRect);
        }

        public void EndDrag()
        {
            if (IsResizing)
            {
                IsResizing = false;
                CurrentResizeHandle = ResizeHandle.None;
                ResizeStartRect = null;
            }
            else if (IsDraggingSelection)
            {
                // This must run before IsDraggingSelection is cleared below, because MovingRect
                // returns null once that flag is off.
                if (MovingRect.HasValue)
                    SelectedRect = MovingRect;
            }
            else if (DrawingRect.HasValue && DrawingRect.Value.Width > 0 && DrawingRect.Value.Height > 0)
            {
                // A click without movement gives a zero-size DrawingRect and leaves no selection,
                // since BeginDrag already cleared it.
                SelectedRect = DrawingRect;
            }

            // Resetting these ends every gesture kind; IsResizing was cleared in its own branch.
            DragStart = null;
            DragCurrent = null;
            IsDraggingSelection = false;
            DragOffset = Size.Empty;
        }

        public void UpdateMousePosition(Point screenPoint)
        {
            MouseScreenPosition = screenPoint;
            IsMouseActive = true;

            if (SelectedRect.HasValue)
            {
                if (IsResizing)
                {
                    // During a resize, the handle chosen at the press is kept; only the hover flag
                    // follows the pointer.
                    if (DetectResizeHandle(screenPoint, SelectedRect.Value) != ResizeHandle.None || SelectedRect.Value.Contains(screenPoint))
                    {
                        IsOverSelection = true;
                    }
                    else
                    {
                        IsOverSelection = false;
                    }
                }
                else if (IsDraggingSelection)
                {
                    // During a move, the pointer counts as over the selection and no handle is
                    // reported.
                    IsOverSelection = true;
                    if (CurrentResizeHandle != ResizeHandle.None)
                    {
                        CurrentResizeHandle = ResizeHandle.None;
                    }
                }
                else
                {
                    // When idle, the handle under the pointer is recorded so callers can read it
                    // before the next BeginDrag.
                    var resizeHandle = DetectResizeHandle(screenPoint, SelectedRect.Value);
                    CurrentResizeHandle = resizeHandle;

                    if (resizeHandle != ResizeHandle.None || SelectedRect.Value.Contains(screenPoint))
                    {
                        IsOverSelection = true;
                    }
                    else
                    {
                        IsOverSelection = false;
                    }
                }
            }
            else
            {
                IsOverSelection = false;
                CurrentResizeHandle = ResizeHandle.None;
            }
        }

        public void MoveSelection(int dx, int dy)
        {
            // Ignored while a pointer gesture is in progress. The shifted frame is clamped, so
            // repeated nudges against an edge stop there.
            if (!SelectedRect.HasValue || IsDraggingSelection || IsResizing) return;

            var rect = SelectedRect.Value;
            rect.X += dx;
            rect.Y += dy;

            SelectedRect = ClampToDisplayBounds(rect);
        }

    }
}
