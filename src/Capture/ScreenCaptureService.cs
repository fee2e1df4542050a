using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace ScreenStepsCapture.Capture
{
    public class ScreenCaptureService
    {
        /// <summary>
        /// One bitmap per screen, keyed by the screen's bounds in global pixels. A screen that
        /// cannot be copied is left out, so with none the map is empty.
        /// </summary>
        public Dictionary<Rectangle, Bitmap> CaptureAllDisplays()
        {
            var frames = new Dictionary<Rectangle, Bitmap>();
            foreach (var screen in Screen.AllScreens)
            {
                var bounds = screen.Bounds;
                Bitmap? bitmap = null;
                try
                {
                    bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
                    using (var graphics = Graphics.FromImage(bitmap))
                    {
                        graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                    }
                    frames[bounds] = bitmap;
                }
                catch (Exception ex)
                {
                    bitmap?.Dispose();
                    Console.Error.WriteLine($"[ScreenCaptureService] Failed to capture {screen.DeviceName}: {ex.Message}");
                }
            }

            return frames;
        }

        /// <summary>
        /// Builds the bitmap of a global rectangle from every display bitmap it crosses. Returns
        /// null when it crosses none.
        /// </summary>
        public Bitmap? CropScreenshots(Dictionary<Rectangle, Bitmap> screenshots, Rectangle rect)
        {
            Bitmap? result = null;
            foreach (var pair in screenshots)
            {
                var piece = Rectangle.Intersect(pair.Key, rect);
                if (piece.Width <= 0 || piece.Height <= 0) continue;

                result ??= new Bitmap(rect.Width, rect.Height, PixelFormat.Format32bppArgb);
                using (var graphics = Graphics.FromImage(result))
                {
                    var target = new Rectangle(piece.X - rect.X, piece.Y - rect.Y, piece.Width, piece.Height);
                    var source = new Rectangle(piece.X - pair.Key.X, piece.Y - pair.Key.Y, piece.Width, piece.Height);
                    graphics.DrawImage(pair.Value, target, source, GraphicsUnit.Pixel);
                }
            }

            return result;
        }

        /// <summary>
        /// Saves the bitmap as PNG, creating the folder first, and returns the full saved path.
        /// </summary>
        public string WritePNG(Bitmap bitmap, string path)
        {
            var fullPath = Path.GetFullPath(path);
            var directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            bitmap.Save(fullPath, ImageFormat.Png);
            return fullPath;
        }
    }
}
