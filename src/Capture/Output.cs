using System.Windows;
using ScreenStepsCapture.IPC;

namespace ScreenStepsCapture.Capture
{
    public static class Output
    {
        /// <summary>
        /// Writes the final payload, then ends the process with the exit code the host reads:
        /// 0 ok, 1 error, 2 cancelled.
        /// </summary>
        public static void Finish(ResultStatus status, ResultPayload payload, int exitCode, string? outputFile)
        {
            payload.Status = status;
            OutputWriter.WriteJSON(payload, outputFile);
            Application.Current.Shutdown(exitCode);
        }
    }
}
