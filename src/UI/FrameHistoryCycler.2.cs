using System;
using System.Collections.Generic;
using System.Drawing;
using ScreenStepsCapture.Capture;
using ScreenStepsCapture.Models;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace ScreenStepsCapture.UI;

/// <summary>
/// Cycles through recent selection frame history entries, rotating which
/// region is highlighted.
///
/// Each entry holds a <see cref="RectDTO"/> relative to the display it was
/// captured on, plus <see cref="DisplayInfoDTO"/> metadata.
/// The cycler resolves the target display (falling back to primary screen on
/// mismatch), scales the rect to physical pixels via
/// <see cref="DisplayGeometry.ScaleDipRectToPhysical{T}"/>, and positions the
/// rect relative to the current session's display bounds via
/// <see cref="DisplayGeometry.GlobalRectFromDisplayRelative{T}"/>.
/// </summary>
public class FrameHistoryCycler
{
    /// <summary>
    /// Minimum distance from screen edges used when constraining
    /// cycled rects so they don't hug the very edge.
    /// </summary>
    private const int EdgePadding = 20;

    private readonly List<FrameHistoryEntry> _entries;
    private readonly SelectionState _selectionState;
    private int _index = -1;

    public FrameHistoryCycler(
        List<FrameHistoryEntry> entries,
        SelectionState selectionState)
    {
        // A null list becomes empty, so both cycle methods simply do nothing.
        _entries = entries ?? new List<FrameHistoryEntry>();
        _selectionState = selectionState;
    }

    /// <summary>
    /// Advance to the next entry (wrap-around at the end),
    /// resolve its rect, and apply it to the selection state.
    /// </summary>
    public void CycleNext()
    {
        if (_entries.Count == 0) return;

        // Starts at -1 so the first CycleNext lands on entry 0; the modulo wraps the last entry
        // back to 0.
        _index = (_index + 1) % _entries.Count;
        var resolved = ResolveEntry(_entries[_index]);
        if (resolved.HasValue)
        {
            // A resolved rect that validation rejects (zero or negative size) leaves the current
            // selection untouched.
            var validated = _selectionState.ValidateAndClampRect(resolved.Value);
            if (validated.HasValue)
            {
                _selectionState.SelectedRect = validated;
            }
        }
    }

    /// <summary>
    /// Go to the previous entry (wrap-around at the beginning),
    /// resolve its rect, and apply it to the selection state.
    /// </summary>
    public void CyclePrevious()
    {
        if (_entries.Count == 0) return;

        // Before any cycling (-1) or at entry 0, stepping back wraps to the last entry, so the
        // first CyclePrevious shows the newest end of the list.
        _index = _index <= 0 ? _entries.Count - 1 : _index - 1;
        var resolved = ResolveEntry(_entries[_index]);
        if (resolved.HasValue)
        {
            var validated = _selectionState.ValidateAndClampRect(resolved.Value);
            if (validated.HasValue)
            {
                _selectionState.SelectedRect = validated;
            }
        }
    }

    /// <summary>
    /// Resolve a <see cref="FrameHistoryEntry"/> into a valid
    /// <see cref="Rectangle"/> in global screen coordinates.
    ///
    /// Steps:
    /// 1. Look up the target display by ID (fallback to primary screen).
    /// 2. Scale the stored rect to physical pixels for that display.
    /// 3. Position the display-relative rect relative to the current
    ///    session's display bounds (cross-display positioning).
    /// 4. Clamp dimensions so they fit within the current display bounds
    ///    with edge padding.
    /// </summary>
    public static Rectangle? ResolveEntry(FrameHistoryEntry entry)
    {
        // Falls back to the first screen when no primary screen is reported.
        var currentPrimaryScreen = WinFormsScreen.PrimaryScreen
            ?? WinFormsScreen.AllScreens[0];
        var currentDisplayBounds = currentPrimaryScreen.Bounds;
        double currentScale = DisplayGeometry.GetDpiScale(currentPrimaryScreen);
        // A missing or blank display ID takes the current-primary branch below instead of a
        // display lookup.
        string requestedDisplayId = (entry.DisplayInfo?.Id ?? string.Empty).Trim();
        var rawDip = entry.SelectionPoints;
        var dipRect = new Rectangle(
            (int)Math.Round(rawDip.X),
            (int)Math.Round(rawDip.Y),
            (int)Math.Round(rawDip.Width),
            (int)Math.Round(rawDip.Height));

        Rectangle targetBounds;
        Rectangle positionRect;
        if (requestedDisplayId.Length > 0)
        {
            var targetScreen = DisplayGeometry.ScreenMatchingDisplayId(requestedDisplayId);
            if (targetScreen != null)
            {
                targetBounds = targetScreen.Bounds;
                double targetScale = DisplayGeometry.GetDpiScale(targetScreen);
                var displayRelative = DisplayGeometry.ScaleDipRectToPhysical(dipRect, targetScale);
                positionRect = DisplayGeometry.GlobalRectFromDisplayRelative(displayRelative, targetBounds);
            }
            else
            {
                // The stored display is not present now, so only the size is kept, scaled by the
                // primary screen's DPI, and the rect is centred there.
                targetBounds = currentDisplayBounds;
                var fallbackSize = new Size(
                    (int)Math.Round(rawDip.Width * currentScale),
                    (int)Math.Round(rawDip.Height * currentScale));
                positionRect = DisplayGeometry.CenteredFallbackRect(targetBounds, fallbackSize);
            }
        }
        else
        {
            targetBounds = currentDisplayBounds;
            var displayRelative = DisplayGeometry.ScaleDipRectToPhysical(dipRect, currentScale);
            positionRect = DisplayGeometry.GlobalRectFromDisplayRelative(displayRelative, targetBounds);
        }

        // Leaves EdgePadding on each side; e.g. a 1920-wide display allows at most 1880 wide.
        int maxWidth = targetBounds.Width - (EdgePadding * 2);
        int maxHeight = targetBounds.Height - (EdgePadding * 2);
        // Only an oversized rect is re-centred; one that already fits keeps its position.
        if (positionRect.Width > maxWidth || positionRect.Height > maxHeight)
        {
            int width = Math.Min(positionRect.Width, maxWidth);
            int height = Math.Min(positionRect.Height, maxHeight);
            positionRect = new Rectangle(
                targetBounds.X + (targetBounds.Width - width) / 2,
                targetBounds.Y + (targetBounds.Height - height) / 2,
                width,
                height);
        }

        return positionRect;
    }
}
