/*
 * Video capture states, from area selection through waiting and started to several end states.
 */
namespace QuadaNor
{
    public enum VideoState
    {
        None = 0,
        VideoAreaSelecting,
        VideoCaptureWaiting,
        VideoCaptureStarted,
        VideoCaptureFinished,
        VideoCaptureFinishedByTO,
        VideoCaptureCanceled,
        VideoCaptureError,
    }
}
