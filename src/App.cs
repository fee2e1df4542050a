/*
 * Starts the app in the mode parsed from the command line and writes a JSON result to the output
 * file. The two permission modes write a fixed success result and shut down with exit code 0.
 * Capture mode grabs every display first and ends with an error payload and exit code 1 if none
 * came back. Otherwise it seeds one SelectionState with an optional initial rectangle, wraps that
 * state in a FrameHistoryCycler, and opens one overlay per screen that shares the frames, state
 * and cycler.
 */
using Microsoft.Win32;
using ScreenStepsCapture.Capture;
using ScreenStepsCapture.IPC;
using ScreenStepsCapture.Models;
using ScreenStepsCapture.UI;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;

namespace ScreenStepsCapture
{
    public partial class App : Application
    {
        public static string OutputFile { get; set; }

        private List<CaptureOverlayWindow> _overlayWindows;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var args = AppArgs.Parse(e.Args);
            // Stored before the switch because the permission writers read OutputFile instead of
            // taking a parameter.
            OutputFile = args.OutputFile;

            // Each case handles one mode; any other mode value does nothing here.
            switch (args.Mode)
            {
                case AppMode.CheckPermission:
                    // The result is built with PermissionGranted set to true.
                    OutputPermissionStatus(true);
                    break;

                case AppMode.BootstrapPermission:
                    OutputBootstrapPermission();
                    break;

                case AppMode.Capture:
                    StartCapture(args.CaptureArgs, args.OutputFile);
                    break;
            }
        }

        private void OutputPermissionStatus(bool granted)
        {
            var result = new PermissionCheckResult
            {
                Status = "success",
                PermissionGranted = granted
            };
            OutputWriter.WriteJSON(result, OutputFile);
            // Shutdown comes after the write, so the JSON is written before the process exits with
            // code 0.
            Shutdown(0);
        }

        private void OutputBootstrapPermission()
        {
            var result = new PermissionBootstrapResult
            {
                Status = "success",
                Action = "no_prompt"
            };
            OutputWriter.WriteJSON(result, OutputFile);
            Shutdown(0);
        }

        private void StartCapture(CaptureArgs captureArgs, string outputFile)
        {
            var captureService = new ScreenCaptureService();
            var displayFrames = captureService.CaptureAllDisplays();
            // No frames means there is nothing to show, so no overlay is opened and the error goes
            // out with exit code 1.
            if (displayFrames.Count == 0)
            {
                var errorResult = new ResultPayload
                {
                    Status = ResultStatus.Error,
                    ErrorMessage = "Failed to capture displays",
                    RequestId = captureArgs.RequestId,
                    Timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                };
                Output.Finish(ResultStatus.Error, errorResult, 1, outputFile);
                return;
            }

            var state = new SelectionState();

            var initialRect = ResolveInitialGlobalSelectionRect(captureArgs);
            // A null result leaves SelectedRect unset, so the overlays start with no selection.
            if (initialRect != null)
            {
                state.SelectedRect = state.ValidateAndClampRect(initialRect.Value);
            }

            // The cycler gets the same state instance, so stepping through frame history changes
            // the selection that every overlay reads.
            var cycler = new FrameHistoryCycler(captureArgs.FrameHistory, state);

            _overlayWindows = new List<CaptureOverlayWindow>();
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                // Every window receives the full frame list but only its own screen bounds.
                var window = new CaptureOverlayWindow(
                    displayFrames,
                    captureArgs,
                    outputFile,
                    screen.Bounds,
                    state,
                    cycler);
                window.Show();
                _overlayWindows.Add(window);
            }
        }

        /// <summary>
        /// Uses the same resolution as <see cref="DisplayGeometry.ResolveInitialGlobalSelectionRect"/> for real displays using all-screen frames for DPI/bounds mapping.
        /// </summary>
        internal static Rectangle? ResolveInitialGlobalSelectionRect(CaptureArgs captureArgs)
        {
            var primaryScreen = System.Windows.Forms.Screen.PrimaryScreen
                ?? System.Windows.Forms.Screen.AllScreens.FirstOrDefault();
            // These bounds and a scale of 1.0 apply only when no screen is reported at all.
            var fallbackBounds = primaryScreen?.Bounds ?? new Rectangle(0, 0, 1920, 1080);
            var fallbackScale = primaryScreen is not null
                ? DisplayGeometry.GetDpiScale(primaryScreen)
                : 1.0;

            // Lists the bounds and DPI scale of every screen in global coordinates so the
            // selection can be mapped across displays.
            var displayFrames = System.Windows.Forms.Screen.AllScreens
                .Select(screen =>
                {
                    return new DisplayGeometry.DisplayFrameInfo(
                        screen.Bounds,
                        DisplayGeometry.GetDpiScale(screen));
                }).ToList();

            return DisplayGeometry.ResolveInitialGlobalSelectionRect(
                captureArgs.SelectionRect,
                captureArgs.DisplayId,
                captureArgs.DisplayBounds,
                fallbackBounds,
                fallbackScale,
                displayFrames,
                id =>
                {
                    var screen = DisplayGeometry.ScreenMatchingDisplayId(id);
                    if (screen is null) return null;
                    return new DisplayGeometry.DisplayFrameInfo(
                        screen.Bounds,
                        DisplayGeometry.GetDpiScale(screen));
                },
                null);
        }
    }
}
