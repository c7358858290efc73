/*
 * Turns upload progress callbacks into percentage reports on a MyBackgroundWorker, and tags every
 * report with the same sync item.
 */
using System;

namespace QuadaNor.Dialog
{
    public class ProgressReport
    {
        public Object syncItem;
        public MyBackgroundWorker worker;
        
        public ProgressReport(Object _syncItem, MyBackgroundWorker _worker)
        {
            syncItem = _syncItem;
            worker = _worker;
        }

        public void HandleUploadProgress(long bytes, long totalBytes, long totalBytesExpected)
        {
            var message = string.Format("Uploading {0}/{1}", totalBytes, totalBytesExpected);
            try { System.Diagnostics.Trace.TraceInformation(message); }
            catch { }

            if (worker != null)
            {
                // For example, 512 of 2048 bytes reports 51200 / 2048 = 25. A zero expected total
                // throws on the long division.
                worker.ReportProgress((int)(totalBytes * 100 / totalBytesExpected), syncItem);
            }
        }
    }
}
