/*
 * Names the three modes a parsed argument list can select.
 */
namespace ScreenStepsCapture.IPC;

public enum AppMode
{
    CheckPermission,
    BootstrapPermission,
    Capture
}
