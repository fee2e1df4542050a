/*
 * Shows one full-screen overlay per monitor over a frozen screenshot, where the user draws,
 * resizes or nudges a selection that lives in a SelectionState shared by every overlay. Mouse and
 * key handlers turn this window's device-independent positions into global physical-pixel points
 * and push them into that shared state. A 16 ms DispatcherTimer in each overlay pulls the state
 * back through UpdateUI to redraw the scrim, selection, crosshair and cursor, which keeps all
 * monitors in step. Every conversion depends on _dpiX/_dpiY, which OnSourceInitialized sets and
 * DpiChanged refreshes. Capture crops the stored screenshots, writes a PNG and reports a
 * ResultPayload through Output.Finish, and cancel reports through it too.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using ScreenStepsCapture.IPC;
using ScreenStepsCapture.Models;
using ScreenStepsCapture.Capture;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;
using Path = System.IO.Path;

namespace ScreenStepsCapture.UI;

public partial class CaptureOverlayWindow : Window
{
    /// <summary>
    /// Keyed by monitor bounds in physical pixels; OnSourceInitialized finds this monitor's image
    /// by exact Rectangle equality, and capture passes the whole dictionary to CropScreenshots with
    /// the global selection.
    /// </summary>
    private readonly Dictionary<Rectangle, Bitmap> _screenshots;
    private readonly CaptureArgs _captureArgs;
    private readonly string _outputFile;
    /// <summary>
    /// The same instance is passed to every overlay, and all coordinates written to it are global
    /// physical pixels.
    /// </summary>
    private readonly SelectionState _selectionState;
    private readonly ScreenCaptureService _captureService;
    private readonly FrameHistoryCycler _frameHistoryCycler;
    /// <summary>
    /// True only between a mouse-down and mouse-up on this window; it gates drag/resize updates and
    /// suppresses toolbar hover while dragging.
    /// </summary>
    private bool _isDragging;
    private Point _lastMousePosition;

    // Transparent cursor. Without it, the cursor falls back to None and
    // trackpad ballistics under macOS/Parallels don't match inside vs.
    // outside the selection.
    // Static so the loader runs once per process, not once per overlay
    // (one overlay per monitor).
    private static readonly Lazy<Cursor> InvisibleCursorLazy = new(LoadInvisibleCursor, true);
    private static Cursor InvisibleCursor => InvisibleCursorLazy.Value;

    /// <summary>
    /// A null result from GetResourceStream turns into a null stream through the ?. operator, so a
    /// missing resource takes the logging path instead of throwing. The using block disposes the
    /// stream once the Cursor has been built from it.
    /// </summary>
    private static Cursor LoadInvisibleCursor()
    {
        try
        {
            var uri = new Uri("pack://application:,,,/Resources/transparent.cur", UriKind.Absolute);
            using (var stream = System.Windows.Application.GetResourceStream(uri)?.Stream)
            {
                if (stream != null)
                {
                    return new Cursor(stream);
                }

                Console.Error.WriteLine("[CaptureOverlayWindow] transparent.cur resource missing; falling back to None. macOS/Parallels trackpad ballistics will not match inside vs. outside the selection.");
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[CaptureOverlayWindow] Failed to load transparent.cur ({ex.GetType().Name}: {ex.Message}); falling back to None. macOS/Parallels trackpad ballistics will not match inside vs. outside the selection.");
        }

        return Cursors.None;
    }

    // Bounds for this specific monitor.
    private Rectangle _screenBounds;
    /// <summary>
    /// Ratio of device pixels to DIPs, left at 1.0 until OnSourceInitialized reads it; 150% scaling
    /// gives 1.5.
    /// </summary>
    private double _dpiX = 1.0;
    private double _dpiY = 1.0;

    /// <summary>
    /// Only stores arguments and wires handlers; position and size wait for OnSourceInitialized,
    /// because DPI is not known until the window has a presentation source.
    /// </summary>
    public CaptureOverlayWindow(
        Dictionary<Rectangle, Bitmap> screenshots,
        CaptureArgs captureArgs,
        string outputFile,
        Rectangle screenBounds,
        SelectionState sharedSelectionState,
        FrameHistoryCycler frameHistoryCycler)
    {
        _screenshots = screenshots;
        _captureArgs = captureArgs;
        _outputFile = outputFile;
        _selectionState = sharedSelectionState;
        _captureService = new ScreenCaptureService();
        _frameHistoryCycler = frameHistoryCycler;
        _screenBounds = screenBounds;

        // Must run before the MainGrid subscriptions, since the XAML-generated elements do not
        // exist until it does.
        InitializeComponent();

        Loaded += OnLoaded;
        KeyDown += OnKeyDown;
        MainGrid.MouseMove += OnMouseMove;
        MainGrid.MouseDown += OnMouseDown;
        MainGrid.MouseUp += OnMouseUp;
        MainGrid.MouseLeave += OnMouseLeave;
        DpiChanged += OnDpiChanged;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // TransformToDevice M11/M22 are the horizontal and vertical device scales; without a
        // source or composition target both stay 1.0.
        var src = PresentationSource.FromVisual(this);
        _dpiX = src?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        _dpiY = src?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;
        ApplyScreenLayout();

        // Set the screenshot background for this screen
        if (_screenshots.TryGetValue(_screenBounds, out var screenshot))
        {
            BackgroundImage.Source = ConvertBitmap(screenshot);
        }

        // Show the global dock on the primary monitor only
        var primaryScreen = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(s => s.Primary);
        // Exact bounds equality with the primary screen decides which single overlay shows the
        // toolbar.
        if (primaryScreen != null && _screenBounds == primaryScreen.Bounds)
        {
            ToolbarPanel.Visibility = Visibility.Visible;
        }

        // Poll the shared SelectionState on a 60fps timer so all monitor overlays
        // stay in sync.
        var timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16) // ~60 FPS
        };
        // Each tick redraws from the shared state whether or not this window got input, so a
        // selection dragged on one monitor also updates the overlays on the others.
        timer.Tick += (s, args) => UpdateUI();
        timer.Start();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Keep the native cursor hidden and draw the in-app crosshair instead.
        Cursor = InvisibleCursor;

        // Focus and activation let Escape, Enter, R and arrow keys reach this window's KeyDown.
        Focus();
        Activate();
    }

    private void OnDpiChanged(object sender, DpiChangedEventArgs e)
    {
        _dpiX = e.NewDpi.DpiScaleX;
        _dpiY = e.NewDpi.DpiScaleY;
        ApplyScreenLayout();
    }

    /// <summary>
    /// Screen bounds are physical pixels while Left/Top/Width/Height are DIPs, so each is divided
    /// by the scale; bounds (1920, 0, 2560, 1440) at 1.25 give Left 1536, Top 0, Width 2048, Height
    /// 1152.
    /// </summary>
    private void ApplyScreenLayout()
    {
        Left = _screenBounds.Left / _dpiX;
        Top = _screenBounds.Top / _dpiY;
        Width = _screenBounds.Width / _dpiX;
        Height = _screenBounds.Height / _dpiY;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        // Local DIPs are scaled to pixels and offset by the monitor origin, and the int cast
        // truncates; localPos (100.4, 50) at 1.5 on a monitor at (1920, 0) gives (2070, 75).
        var localPos = e.GetPosition(MainGrid);
        var screenPos = new System.Drawing.Point(
            (int)(_screenBounds.Left + (localPos.X * _dpiX)),
            (int)(_screenBounds.Top + (localPos.Y * _dpiY)));

        _lastMousePosition = localPos;

        // Detect mouse over toolbar
        if (ToolbarPanel.Visibility == Visibility.Visible)
        {
            // Only the overlay that shows the toolbar writes this flag, so overlays on other
            // monitors never clear it. It is forced false during a drag so passing over the
            // toolbar does not count as hovering it.
            _selectionState.IsOverToolbar = !_isDragging && ToolbarPanel.IsMouseOver;
        }

        // The pointer position is stored before the drag update, so the state always holds the
        // latest point.
        _selectionState.UpdateMousePosition(screenPos);

        // Whether this drag resizes or moves is read from the shared state rather than decided
        // here.
        if (_isDragging)
        {
            if (_selectionState.IsResizing)
            {
                _selectionState.UpdateResize(screenPos);
            }
            else
            {
                _selectionState.UpdateDrag(screenPos);
            }
        }
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        var localPos = e.GetPosition(MainGrid);
        var screenPos = new System.Drawing.Point(
            (int)(_screenBounds.Left + (localPos.X * _dpiX)),
            (int)(_screenBounds.Top + (localPos.Y * _dpiY)));

        // A left double-click inside the current selection captures at once and marks the event
        // handled; a double-click anywhere else falls through and starts a new drag.
        if (e.ClickCount == 2 && e.ChangedButton == MouseButton.Left)
        {
            if (_selectionState.SelectedRect is { } rect && rect.Contains(screenPos))
            {
                e.Handled = true;
                OnCapture();
                return;
            }
        }

        _isDragging = true;
        _selectionState.BeginDrag(screenPos);
        // Capturing the mouse keeps MouseMove and MouseUp arriving at this grid even after the
        // pointer leaves it, so the drag is always ended.
        MainGrid.CaptureMouse();
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Only the overlay that began the drag ends it and releases its capture.
        if (_isDragging)
        {
            _isDragging = false;
            _selectionState.EndDrag();
            MainGrid.ReleaseMouseCapture();
        }
    }

    private void OnMouseLeave(object sender, MouseEventArgs e)
    {
        // Clearing IsMouseActive hides the crosshair, and the immediate UpdateUI avoids waiting
        // for the next timer tick.
        _selectionState.IsMouseActive = false;
        if (ToolbarPanel.Visibility == Visibility.Visible)
        {
            _selectionState.IsOverToolbar = false;
        }
        UpdateUI();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            OnCancel();
        }
        else if (e.Key == Key.Enter)
        {
            if (_selectionState.SelectedRect != null)
            {
                OnCapture();
            }
        }
        else if (e.Key == Key.R && Keyboard.Modifiers == ModifierKeys.None)
        {
            _frameHistoryCycler.CycleNext();
            UpdateUI();
        }
        else if (e.Key == Key.R && Keyboard.Modifiers == ModifierKeys.Shift)
        {
            _frameHistoryCycler.CyclePrevious();
            UpdateUI();
        }
        else if (_selectionState.SelectedRect != null &&
                 !_selectionState.IsDraggingSelection &&
                 !_selectionState.IsResizing)
        {
            // Arrow nudge
            var step = ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift) ? 10 : 1;
            // The step is 1, or 10 when Shift is held, so Shift+Left gives dx = -10. Nudging only
            // runs when a selection exists and no drag or resize is under way.
            int dx = 0, dy = 0;
            switch (e.Key)
            {
                case Key.Left: dx = -step; break;
                case Key.Right: dx = step; break;
                case Key.Down: dy = step; break;
                case Key.Up: dy = -step; break;
                // Any other key returns without calling MoveSelection or redrawing.
                default: return;
            }

            _selectionState.MoveSelection(dx, dy);
            UpdateUI();
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        OnCancel();
    }

    private void OnCaptureClick(object sender, RoutedEventArgs e)
    {
        OnCapture();
    }

    private void OnCancel()
    {
        var payload = new ResultPayload
        {
            Status = ResultStatus.Cancelled,
            RequestId = _captureArgs.RequestId,
            Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
        };
        // Reports Cancelled with the code 2; capture uses 0 for success and 1 for errors.
        Output.Finish(ResultStatus.Cancelled, payload, 2, _outputFile);
    }

    private void OnCapture()
    {
        // Enter already checks for a selection, but the button click and double-click paths reach
        // here without one, so the guard is needed.
        if (_selectionState.SelectedRect == null) return;

        var finalRect = _selectionState.SelectedRect.Value;
        var croppedBitmap = _captureService.CropScreenshots(_screenshots, finalRect);

        // A null crop is reported as an error with code 1 and no file is written.
        if (croppedBitmap == null)
        {
            var errorPayload = new ResultPayload
            {
                Status = ResultStatus.Error,
                ErrorMessage = "Failed to crop screenshots",
                RequestId = _captureArgs.RequestId,
                Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
            };
            Output.Finish(ResultStatus.Error, errorPayload, 1, _outputFile);
            return;
        }

        try
        {
            var outputPath = ResolveOutputPath();
            var savedPath = _captureService.WritePNG(croppedBitmap, outputPath);

            // When DisplayGeometry finds no screen, the scale falls back to 1.0, the selection's
            // own bounds stand in as display bounds, and DisplayInfo stays null.
            var selectionScreen = DisplayGeometry.PrimaryCapturingScreen(finalRect, System.Windows.Forms.Screen.AllScreens);
            var dpiScale = selectionScreen is null
                ? 1.0
                : DisplayGeometry.GetDpiScale(selectionScreen);
            var displayBounds = selectionScreen?.Bounds ?? finalRect;
            var displayRelativeRect = DisplayGeometry.DisplayRelativeRectFromGlobal(finalRect, displayBounds);
            // Points are the display-relative pixels divided by the scale; pixels (300, 150, 600,
            // 400) at 1.5 give points (200, 100, 400, 266.67).
            var selectionPoints = new RectDTO
            {
                X = displayRelativeRect.X / dpiScale,
                Y = displayRelativeRect.Y / dpiScale,
                Width = displayRelativeRect.Width / dpiScale,
                Height = displayRelativeRect.Height / dpiScale
            };

            var payload = new ResultPayload
            {
                Status = ResultStatus.Ok,
                RequestId = _captureArgs.RequestId,
                ImagePath = savedPath,
                SelectionPoints = selectionPoints,
                SelectionPixels = new RectDTO
                {
                    X = displayRelativeRect.X,
                    Y = displayRelativeRect.Y,
                    Width = displayRelativeRect.Width,
                    Height = displayRelativeRect.Height
                },
                DisplayScale = dpiScale,
                DisplayInfo = selectionScreen is null ? null : new DisplayInfoDTO
                {
                    Id = DisplayGeometry.StableDisplayIdentifier(selectionScreen),
                    Platform = "windows"
                },
                Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
            };

            // The cropped bitmap is disposed on both the success path and the failure path before
            // the result is reported.
            croppedBitmap.Dispose();
            Output.Finish(ResultStatus.Ok, payload, 0, _outputFile);
        }
        catch (Exception ex)
        {
            // The catch covers path resolution, the PNG write and the geometry calls, and it puts
            // the exception message into the error text.
            croppedBitmap.Dispose();
            var errorPayload = new ResultPayload
            {
                Status = ResultStatus.Error,
                ErrorMessage = "Failed to save image: " + ex.Message,
                RequestId = _captureArgs.RequestId,
                Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
            };
            Output.Finish(ResultStatus.Error, errorPayload, 1, _outputFile);
        }
    }

    /// <summary>
    /// OutPath wins when it is non-empty; otherwise a generated name goes into OutDir, or into the
    /// temp directory when OutDir is empty. A null RequestId produces a fresh GUID, so the name
    /// changes on each call.
    /// </summary>
    private string ResolveOutputPath()
    {
        if (!string.IsNullOrEmpty(_captureArgs.OutPath))
            return _captureArgs.OutPath;

        var baseName = $"screensteps-capture-{_captureArgs.RequestId ?? Guid.NewGuid().ToString()}.png";
        if (!string.IsNullOrEmpty(_captureArgs.OutDir))
            return Path.Combine(_captureArgs.OutDir, baseName);

        return Path.Combine(Path.GetTempPath(), baseName);
    }

    private void UpdateUI()
    {
        // Every redraw uses ActiveRect, and the scrim, selection outline and capture button all
        // treat a zero-width or zero-height rect as no selection.
        var activeRect = _selectionState.ActiveRect;

        // Update Scrim mask
        UpdateScrim(activeRect);

        // Update Selection Rect and Labels
        if (activeRect is { } rectVal && rectVal.Width > 0 && rectVal.Height > 0)
        {
            var localRect = ScreenRectToLocal(rectVal);

            SelectionRect.Width = localRect.Width;
            SelectionRect.Height = localRect.Height;
            Canvas.SetLeft(SelectionRect, localRect.Left);
            Canvas.SetTop(SelectionRect, localRect.Top);
            SelectionRect.Visibility = Visibility.Visible;

            // The size thresholds are in physical pixels. The label text shows the pixel size, and
            // its origin is placed at the rectangle's centre in local DIPs.
            if (rectVal.Width > 60 && rectVal.Height > 30)
            {
                DimensionsLabel.Text = $"{rectVal.Width} × {rectVal.Height}";
                Canvas.SetLeft(DimensionsLabel, localRect.Left + localRect.Width / 2);
                Canvas.SetTop(DimensionsLabel, localRect.Top + localRect.Height / 2);
                DimensionsLabel.Visibility = Visibility.Visible;
            }
            else
            {
                DimensionsLabel.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            SelectionRect.Visibility = Visibility.Collapsed;
            DimensionsLabel.Visibility = Visibility.Collapsed;
        }

        // Update crosshair and coordinate label when the pointer is active on this overlay.
        if (!_selectionState.IsOverToolbar && !_selectionState.IsOverSelection && _selectionState.IsMouseActive)
        {
            var localMouse = ScreenPointToLocal(_selectionState.MouseScreenPosition);

            CrosshairVertical.X1 = localMouse.X;
            CrosshairVertical.Y1 = 0;
            CrosshairVertical.X2 = localMouse.X;
            CrosshairVertical.Y2 = ActualHeight;
            CrosshairVertical.Visibility = Visibility.Visible;

            CrosshairHorizontal.X1 = 0;
            CrosshairHorizontal.Y1 = localMouse.Y;
            CrosshairHorizontal.X2 = ActualWidth;
            CrosshairHorizontal.Y2 = localMouse.Y;
            CrosshairHorizontal.Visibility = Visibility.Visible;

            CoordinateLabel.Text = $"x: {_selectionState.MouseScreenPosition.X}, y: {_selectionState.MouseScreenPosition.Y}";

            // The pill is assumed to be 120×24 and is offset 20 from the pointer, flipping left or
            // up near an edge; at width 1920 and mouse X 1800, 1820 + 120 exceeds 1920, so pillX
            // becomes 1660.
            var pillX = localMouse.X + 20;
            if (pillX + 120 > ActualWidth) pillX = localMouse.X - 120 - 20;
            var pillY = localMouse.Y + 20;
            if (pillY + 24 > ActualHeight) pillY = localMouse.Y - 24 - 20;

            Canvas.SetLeft(CoordinateLabel, pillX);
            Canvas.SetTop(CoordinateLabel, pillY);
            CoordinateLabel.Visibility = Visibility.Visible;
        }
        else
        {
            CrosshairVertical.Visibility = Visibility.Collapsed;
            CrosshairHorizontal.Visibility = Visibility.Collapsed;
            CoordinateLabel.Visibility = Visibility.Collapsed;
        }

        // Cursor state
        Cursor = ResolveCursor();

        // Enable copy/capture only if selection has valid area
        CaptureButton.IsEnabled = activeRect is { } r && r.Width > 0 && r.Height > 0;
    }

    /// <summary>
    /// Checks run in priority order: toolbar, moving the selection, resizing or hovering a handle,
    /// hovering the selection, and otherwise the invisible cursor with the drawn crosshair.
    /// </summary>
    private Cursor ResolveCursor()
    {
        if (_selectionState.IsOverToolbar)
            return Cursors.Arrow;
        if (_selectionState.IsDraggingSelection)
            return Cursors.SizeAll;
        if (_selectionState.IsResizing || _selectionState.CurrentResizeHandle != ResizeHandle.None)
            return CursorForHandle(_selectionState.CurrentResizeHandle);
        if (_selectionState.IsOverSelection)
            return Cursors.Hand;
        return InvisibleCursor;
    }

    /// <summary>
    /// The None → SizeAll arm is only reached while resizing with no handle recorded.
    /// </summary>
    private static Cursor CursorForHandle(ResizeHandle handle) => handle switch
    {
        ResizeHandle.TopLeft or ResizeHandle.BottomRight => Cursors.SizeNWSE,
        ResizeHandle.TopRight or ResizeHandle.BottomLeft => Cursors.SizeNESW,
        ResizeHandle.Top or ResizeHandle.Bottom => Cursors.SizeNS,
        ResizeHandle.Right or ResizeHandle.Left => Cursors.SizeWE,
        ResizeHandle.None => Cursors.SizeAll,
        _ => Cursors.Arrow
    };

    private void UpdateScrim(Rectangle? cutoutRect)
    {
        // With EvenOdd fill, the full-window figure plus the inner figure leave the selection as
        // an unfilled hole in the dim layer. A new geometry is built on every call.
        var geometry = new PathGeometry { FillRule = FillRule.EvenOdd };

        // Add entire screen rect
        var outerFigure = new PathFigure { StartPoint = new Point(0, 0), IsClosed = true };
        outerFigure.Segments.Add(new LineSegment(new Point(ActualWidth, 0), true));
        outerFigure.Segments.Add(new LineSegment(new Point(ActualWidth, ActualHeight), true));
        outerFigure.Segments.Add(new LineSegment(new Point(0, ActualHeight), true));
        geometry.Figures.Add(outerFigure);

        if (cutoutRect is { } rectVal && rectVal.Width > 0 && rectVal.Height > 0)
        {
            var localRect = ScreenRectToLocal(rectVal);

            var innerFigure = new PathFigure
            {
                StartPoint = new Point(localRect.Left, localRect.Top),
                IsClosed = true
            };
            innerFigure.Segments.Add(new LineSegment(new Point(localRect.Right, localRect.Top), true));
            innerFigure.Segments.Add(new LineSegment(new Point(localRect.Right, localRect.Bottom), true));
            innerFigure.Segments.Add(new LineSegment(new Point(localRect.Left, localRect.Bottom), true));
            geometry.Figures.Add(innerFigure);
        }

        ScrimPath.Data = geometry;
        ScrimPath.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Reverses the mouse conversion; the global rect (2070, 75, 300, 150) on a monitor at (1920,
    /// 0) at 1.5 gives local (100, 50, 200, 100).
    /// </summary>
    private Rect ScreenRectToLocal(Rectangle screenRect)
    {
        return new Rect(
            (screenRect.Left - _screenBounds.Left) / _dpiX,
            (screenRect.Top - _screenBounds.Top) / _dpiY,
            screenRect.Width / _dpiX,
            screenRect.Height / _dpiY
        );
    }

    private Point ScreenPointToLocal(System.Drawing.Point screenPoint)
    {
        return new Point(
            (screenPoint.X - _screenBounds.Left) / _dpiX,
            (screenPoint.Y - _screenBounds.Top) / _dpiY
        );
    }

    /// <summary>
    /// Re-encodes the GDI+ bitmap as PNG in memory. OnLoad decodes it during EndInit, so the stream
    /// can be disposed on return, and Freeze makes the image immutable so it can cross threads.
    /// </summary>
    private BitmapImage ConvertBitmap(Bitmap bitmap)
    {
        using (var ms = new MemoryStream())
        {
            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            ms.Position = 0;
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = ms;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
    }
}
