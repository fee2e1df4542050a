/*
 * Steps forward and backward through saved frames and makes each one the current selection. Each
 * step moves a wrap-around cursor and turns the entry into a global pixel rectangle with
 * ResolveEntry. The rectangle then goes through SelectionState.ValidateAndClampRect before
 * SelectedRect is written. An entry that fails validation leaves the previous selection in place,
 * but the cursor still advances. The cursor is the only state kept here; the list is held by
 * reference, and the selection is shared with anything else driving the same SelectionState.
 */
using System;
using System.Collections.Generic;
using ScreenStepsCapture.Capture;
using ScreenStepsCapture.Models;

namespace ScreenStepsCapture.UI
{
    public class FrameHistoryCycler
    {
        /// <summary>
        /// Pixels kept free on each side of the source screen. A resolved frame wider than the
        /// screen width minus 40, or taller than its height minus 40, is shrunk and centered.
        /// </summary>
        private const int EdgePadding = 20;
        private readonly List<FrameHistoryEntry> _entries;
        private readonly SelectionState _selectionState;
        /// <summary>
        /// -1 means no entry has been shown yet, so the first CycleNext lands on index 0 and the
        /// first CyclePrevious on the last entry.
        /// </summary>
        private int _index = -1;

        public FrameHistoryCycler(List<FrameHistoryEntry> entries, SelectionState selectionState)
        {
            // A null list becomes an empty one, so both cycle methods return at once.
            _entries = entries ?? new List<FrameHistoryEntry>();
            _selectionState = selectionState;
        }

        public void CycleNext()
        {
            if (_entries.Count == 0) return;
            _index = (_index + 1) % _entries.Count;
            var selected = ResolveEntry(_entries[_index]);
            if (selected is null) return;
            var validated = _selectionState.ValidateAndClampRect(selected.Value);
            if (validated is not null) _selectionState.SelectedRect = validated;
        }

        public void CyclePrevious()
        {
            if (_entries.Count == 0) return;
            _index = _index <= 0 ? _entries.Count - 1 : _index - 1;
            var selected = ResolveEntry(_entries[_index]);
            if (selected is null) return;
            var validated = _selectionState.ValidateAndClampRect(selected.Value);
            if (validated is not null) _selectionState.SelectedRect = validated;
        }

        /// <summary>
        /// Three cases: a recorded display id that matches a screen, an id with no matching screen,
        /// and a blank id. Only the first uses the recorded screen's own scale and bounds; the
        /// other two use the primary screen.
        /// </summary>
        public static System.Drawing.Rectangle? ResolveEntry(FrameHistoryEntry entry)
        {
            // If PrimaryScreen is null, the first monitor in AllScreens stands in for it.
            var primaryScreen = System.Windows.Forms.Screen.PrimaryScreen ?? System.Windows.Forms.Screen.AllScreens[0];
            var primaryBounds = primaryScreen.Bounds;
            var primaryScale = DisplayGeometry.GetDpiScale(primaryScreen);

            var recordedDisplayId = (entry.DisplayInfo?.Id ?? string.Empty).Trim();
            var selectionPoints = entry.SelectionPoints;

            System.Drawing.Rectangle sourceBounds;
            System.Drawing.Rectangle selectionPx;

            if (recordedDisplayId.Length > 0)
            {
                var sourceScreen = DisplayGeometry.ScreenMatchingDisplayId(recordedDisplayId);
                if (sourceScreen is not null)
                {
                    sourceBounds = sourceScreen.Bounds;
                    var sourceScale = DisplayGeometry.GetDpiScale(sourceScreen);
                    var sourcePhysical = DisplayGeometry.ScaleDipRectToPhysical(selectionPoints, sourceScale);
                    selectionPx = DisplayGeometry.GlobalRectFromDisplayRelative(sourcePhysical, sourceBounds);
                }
                else
                {
                    // Recorded display not found: only the size is kept, scaled by the primary
                    // screen's scale, and the frame is placed by CenteredFallbackRect on the
                    // primary screen.
                    sourceBounds = primaryBounds;
                    var fallbackSize = new System.Drawing.Size(
                        (int)Math.Round(selectionPoints.Width * primaryScale),
                        (int)Math.Round(selectionPoints.Height * primaryScale));
                    selectionPx = DisplayGeometry.CenteredFallbackRect(sourceBounds, fallbackSize);
                }
            }
            else
            {
                sourceBounds = primaryBounds;
                var sourcePhysical = DisplayGeometry.ScaleDipRectToPhysical(selectionPoints, primaryScale);
                selectionPx = DisplayGeometry.GlobalRectFromDisplayRelative(sourcePhysical, sourceBounds);
            }

            var maxW = sourceBounds.Width - EdgePadding * 2;
            var maxH = sourceBounds.Height - EdgePadding * 2;
            if (selectionPx.Width > maxW || selectionPx.Height > maxH)
            {
                var clampedW = Math.Min(selectionPx.Width, maxW);
                var clampedH = Math.Min(selectionPx.Height, maxH);
                // Example: a source of 1920x1080 at (0,0) and a frame of 1900x500 give maxW 1880,
                // and the result is 1880x500 at (20,290). The whole frame is recentered, even
                // along the axis that already fit.
                selectionPx = new System.Drawing.Rectangle(
                    sourceBounds.X + (sourceBounds.Width - clampedW) / 2,
                    sourceBounds.Y + (sourceBounds.Height - clampedH) / 2,
                    clampedW, clampedH);
            }

            return selectionPx;
        }
    }
}
