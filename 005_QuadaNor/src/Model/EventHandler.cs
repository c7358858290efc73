/*
 * Declares the handler delegate for events carrying DownloadChangedEventArgs.
 */
namespace QuadaNor.Model
{
    public delegate void DownloadChangedEventHandler(object sender, DownloadChangedEventArgs e);
}
