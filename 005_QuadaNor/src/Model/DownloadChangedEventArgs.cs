/*
 * Event data carrying a count of active downloads, and a token pairing an image with its kind and
 * queue priority.
 */
using System;

namespace QuadaNor.Model {
	public class DownloadChangedEventArgs : EventArgs {
		public DownloadChangedEventArgs(int numOfDownloadings) {
			this.NumOfDownloading = numOfDownloadings;
		}
		public int NumOfDownloading { get; private set; }
	}

    public class ImageDownloadToken
    {
        public ImageKind kind;
        /// <summary>
        /// Set to Background by MyBlockingQueue.Clear when the token is moved.
        /// </summary>
        public ImagePriority priority;
        public IxranexImage image;
        public ImageDownloadToken(ImageKind k, ImagePriority p, IxranexImage i)
        {
            kind = k;
            priority = p;
            image = i;
        }
    }
}
