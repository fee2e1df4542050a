/*
 * Turns the command-line array into a mode, an optional output path and capture options, which
 * CaptureArgs.Parse reads from the same full array. With no mode flag the mode is CheckPermission,
 * and if several mode flags appear the last one wins.
 */
namespace ScreenStepsCapture.IPC;

public class AppArgs
{
    public AppMode Mode { get; set; }
    public CaptureArgs CaptureArgs { get; set; } = new();
    public string? OutputFile { get; set; }

    public static AppArgs Parse(string[] arguments)
    {
        var mode = AppMode.CheckPermission;
        string? outputFile = null;

        for (int i = 0; i < arguments.Length; i++)
        {
            switch (arguments[i])
            {
                case "--capture":
                    mode = AppMode.Capture;
                    break;
                case "--bootstrap-permission":
                    mode = AppMode.BootstrapPermission;
                    break;
                case "--output-file":
                    if (i + 1 < arguments.Length)
                    {
                        // Takes the next argument as the path and skips it; a trailing flag with
                        // no value leaves the path null.
                        outputFile = arguments[++i];
                    }
                    break;
            }
        }

        var captureArgs = CaptureArgs.Parse(arguments);

        return new AppArgs
        {
            Mode = mode,
            CaptureArgs = captureArgs,
            OutputFile = outputFile
        };
    }
}
