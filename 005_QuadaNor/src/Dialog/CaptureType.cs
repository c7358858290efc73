/*
 * Capture targets: four screens, an area, a window, the last setting, or none.
 */
namespace QuadaNor.Dialog
{
    public enum CaptureType
    {
        Screen1 = 0,
        Screen2,
        Screen3,
        Screen4,
        Area,
        Window,
        LastSetting,
        None
    }
}
