using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ScreenStepsCapture.Models;

namespace ScreenStepsCapture.Capture
{
    /// <summary>
    /// Maps rectangles between points and physical pixels, and between display-relative and global
    /// coordinates, and finds the screens they belong to.
    /// </summary>
    public static class DisplayGeometry
    {
        /// <summary>
        /// A display's bounds in global physical pixels and its scale (1.5 at 150%).
        /// </summary>
        public class DisplayFrameInfo
        {
            public DisplayFrameInfo(Rectangle frame, double scale)
            {
                Frame = frame;
                Scale = scale;
            }

            public Rectangle Frame { get; }
            public double Scale { get; }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NativePoint
        {
            public int X;
            public int Y;
        }

        private const uint MonitorDefaultToNearest = 2;
        private const int MonitorDpiTypeEffective = 0;

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(NativePoint point, uint flags);

        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr monitor, int dpiType, out uint dpiX, out uint dpiY);

        /// <summary>
        /// The monitor's effective DPI divided by 96. Where that Windows call is unavailable or
        /// fails, the scale is 1.0.
        /// </summary>
        public static double GetDpiScale(Screen screen)
        {
            try
            {
                var center = new NativePoint
                {
                    X = screen.Bounds.Left + screen.Bounds.Width / 2,
                    Y = screen.Bounds.Top + screen.Bounds.Height / 2
                };
                var monitor = MonitorFromPoint(center, MonitorDefaultToNearest);
                if (monitor != IntPtr.Zero && GetDpiForMonitor(monitor, MonitorDpiTypeEffective, out var dpiX, out _) == 0 && dpiX > 0)
                {
                    return dpiX / 96.0;
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
            }

            return 1.0;
        }

        /// <summary>
        /// The identifier a result reports in displayInfo.id and a later request matches against.
        /// </summary>
        public static string StableDisplayIdentifier(Screen screen) => screen.DeviceName;

        public static Screen? ScreenMatchingDisplayId(string displayId)
        {
            return Screen.AllScreens.FirstOrDefault(screen => StableDisplayIdentifier(screen) == displayId);
        }

        /// <summary>
        /// The screen holding most of the rectangle, or null when it lies on none.
        /// </summary>
        public static Screen? PrimaryCapturingScreen(Rectangle rect, Screen[] screens)
        {
            Screen? best = null;
            long bestArea = 0;
            foreach (var screen in screens)
            {
                var overlap = Rectangle.Intersect(rect, screen.Bounds);
                var area = (long)overlap.Width * overlap.Height;
                if (area > bestArea)
                {
                    bestArea = area;
                    best = screen;
                }
            }

            return best;
        }

        public static Rectangle DisplayRelativeRectFromGlobal(Rectangle globalRect, Rectangle displayBounds)
        {
            return new Rectangle(globalRect.X - displayBounds.X, globalRect.Y - displayBounds.Y, globalRect.Width, globalRect.Height);
        }

        public static Rectangle GlobalRectFromDisplayRelative(Rectangle relativeRect, Rectangle displayBounds)
        {
            return new Rectangle(relativeRect.X + displayBounds.X, relativeRect.Y + displayBounds.Y, relativeRect.Width, relativeRect.Height);
        }

        /// <summary>
        /// Points to physical pixels, each value rounded. Example: (10,20,150,75) at 2.0 gives
        /// (20,40,300,150).
        /// </summary>
        public static Rectangle ScaleDipRectToPhysical(RectDTO rect, double scale)
        {
            return new Rectangle(
                (int)Math.Round(rect.X * scale),
                (int)Math.Round(rect.Y * scale),
                (int)Math.Round(rect.Width * scale),
                (int)Math.Round(rect.Height * scale));
        }

        public static Rectangle CenteredFallbackRect(Rectangle bounds, Size size)
        {
            return new Rectangle(
                bounds.X + (bounds.Width - size.Width) / 2,
                bounds.Y + (bounds.Height - size.Height) / 2,
                size.Width,
                size.Height);
        }

        /// <summary>
        /// Maps a region the host requested, in points relative to one display, to global pixels.
        /// The display is the one the lookup finds for the id, else the listed frame whose bounds
        /// (given in points) match the requested display bounds, else the fallback bounds and
        /// scale. No requested region gives null.
        /// </summary>
        public static Rectangle? ResolveInitialGlobalSelectionRect(
            RectDTO? selectionRect,
            string? displayId,
            RectDTO? displayBounds,
            Rectangle fallbackBounds,
            double fallbackScale,
            IEnumerable<DisplayFrameInfo> displayFrames,
            Func<string, DisplayFrameInfo?> displayLookup,
            Action<string>? log)
        {
            if (selectionRect is null) return null;

            var display = string.IsNullOrWhiteSpace(displayId) ? null : displayLookup(displayId!.Trim());
            if (display is null && displayBounds is not null)
            {
                display = displayFrames.FirstOrDefault(frame => ScaleDipRectToPhysical(displayBounds, frame.Scale) == frame.Frame);
            }
            display ??= new DisplayFrameInfo(fallbackBounds, fallbackScale);

            log?.Invoke($"Initial selection on display {display.Frame} at scale {display.Scale}");
            var physical = ScaleDipRectToPhysical(selectionRect, display.Scale);
            return GlobalRectFromDisplayRelative(physical, display.Frame);
        }
    }
}
