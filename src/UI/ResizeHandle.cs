/*
 * Names a frame's eight edge and corner handles, plus None.
 */
namespace ScreenStepsCapture.UI
{
    public enum ResizeHandle
    {
        None,
        TopLeft,
        Top,
        TopRight,
        Right,
        BottomRight,
        Bottom,
        BottomLeft,
        Left
    }
}
