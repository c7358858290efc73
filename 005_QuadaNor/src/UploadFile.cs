/*
 * Declares a progress callback that takes three long byte counts.
 */
namespace QuadaNor
{
    public delegate void ProgressDelegate(long bytes, long totalBytes, long totalBytesExpected);
}
